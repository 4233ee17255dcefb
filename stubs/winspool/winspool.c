/* Stand-in for the Windows spooler (winspool.drv) on CUPS: the seven calls ReceiptPrinter.cs makes.
   Each document goes to the named queue as one raw job, bytes unchanged. Built by winspool.targets
   as libwinspool.drv.so, which Mono finds beside the exe. BOOL returns are 4-byte ints. */
#include <cups/cups.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct { char *name; http_t *http; int job, ok; } Printer;
typedef struct { const uint16_t *doc, *out, *type; } DocInfo1; /* DOC_INFO_1W; only RAW is done */

static char *utf8(const uint16_t *s) /* UTF-16LE to a new UTF-8 string; NULL gives "" */
{
  size_t n = 0;
  while (s && s[n]) n++;
  unsigned char *o = malloc(3 * n + 1), *p = o;
  for (size_t i = 0; i < n; i++) {
    uint32_t c = s[i];
    if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
    else if (c >= 0xD800 && c < 0xE000) c = 0xFFFD;
    if (c < 0x80) *p++ = c;
    else {
      if (c < 0x800) *p++ = 0xC0 | c >> 6;
      else {
        if (c < 0x10000) *p++ = 0xE0 | c >> 12;
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); }
        *p++ = 0x80 | (c >> 6 & 63);
      }
      *p++ = 0x80 | (c & 63);
    }
  }
  *p = 0;
  return (char *)o;
}

int OpenPrinterW(const uint16_t *name, Printer **handle, void *defaults)
{
  (void)defaults;
  if (!handle) return 0;
  *handle = NULL;
  char *n = utf8(name);
  cups_dest_t *d = *n ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, n, NULL) : NULL;
  http_t *h = d ? httpConnect2(cupsServer(), ippPort(), NULL, AF_UNSPEC, cupsEncryption(), 1, 30000, NULL) : NULL;
  cupsFreeDests(d ? 1 : 0, d);
  if (!h) { free(n); return 0; }
  Printer *p = calloc(1, sizeof *p);
  p->name = n; p->http = h;
  *handle = p;
  return 1;
}

int StartDocPrinterW(Printer *p, int level, const DocInfo1 *di)
{
  if (!p || p->job || level != 1 || !di) return 0;
  char *title = utf8(di->doc);
  p->job = cupsCreateJob(p->http, p->name, *title ? title : NULL, 0, NULL);
  if (p->job && cupsStartDocument(p->http, p->name, p->job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE) {
    cupsCancelJob2(p->http, p->name, p->job, 0);
    p->job = 0;
  }
  free(title);
  p->ok = 1;
  return p->job;
}

int StartPagePrinter(Printer *p) { return p && p->job; }
int EndPagePrinter(Printer *p) { return p && p->job; }

int WritePrinter(Printer *p, const void *bytes, int count, int *written)
{
  if (written) *written = 0;
  if (!p || !p->job || count < 0 || (count && !bytes)) return 0;
  if (count && cupsWriteRequestData(p->http, bytes, count) != HTTP_STATUS_CONTINUE) return p->ok = 0;
  if (written) *written = count;
  return 1;
}

int EndDocPrinter(Printer *p) /* a failed write cancels the job rather than print part of it */
{
  if (!p || !p->job) return 0;
  int ok = cupsFinishDocument(p->http, p->name) <= IPP_STATUS_OK_EVENTS_COMPLETE && p->ok;
  if (!ok) cupsCancelJob2(p->http, p->name, p->job, 0);
  p->job = 0;
  return ok;
}

int ClosePrinter(Printer *p)
{
  if (!p) return 0;
  if (p->job) { p->ok = 0; EndDocPrinter(p); }
  httpClose(p->http);
  free(p->name);
  free(p);
  return 1;
}
