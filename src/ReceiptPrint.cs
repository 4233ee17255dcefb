using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PosShell;

/// <summary>
/// Prints one receipt: the page shows it, a print command sends it to a named printer, and the round
/// trip confirms it. Settings drives this too, with the page <see cref="TestPage"/> builds for a test.
/// </summary>
public sealed class ReceiptPrint
{
    public const string NotAReceipt = "That page was not a receipt (is the till still signed in?).";

    /// <summary>
    /// Only one print at a time, because every print navigates the same single view.
    /// </summary>
    readonly SemaphoreSlim _one = new(1, 1);
    readonly Form _host;
    readonly CoreWebView2Environment _env;
    WebView2? _wv;

    public ReceiptPrint(Form host, CoreWebView2Environment env) { _host = host; _env = env; }

    async Task<WebView2> View()
    {
        // Created once and reused. Callers hold _one, so two views are never made at once.
        if (_wv is not null) return _wv;
        var wv = new WebView2 { Size = new Size(420, 900), Location = new Point(-5000, -5000), TabStop = false };
        // Off screen and on the host's thread, so the view is part of the window without being seen.
        _host.Controls.Add(wv);
        await wv.EnsureCoreWebView2Async(_env);
        wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
        _wv = wv;
        return wv;
    }

    /// <summary>
    /// Null on success, otherwise a message for the shop. The html argument wins over url, and url
    /// must be set when html is null.
    /// </summary>
    public async Task<string?> PrintAsync(string printer, int paperMm, string? url = null, string? html = null)
    {
        if (string.IsNullOrWhiteSpace(printer)) return "No receipt printer is chosen.";
        // Checked before the wait, so a missing printer fails at once. The name must match an
        // installed name exactly.
        if (!ReceiptPrinter.Installed().Contains(printer)) return $"\"{printer}\" is not connected to this PC.";
        await _one.WaitAsync();
        try
        {
            var wv = await View();
            // Continuations run asynchronously, so the print does not resume inside the
            // NavigationCompleted handler.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Done(object? s, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e.IsSuccess);
            // Subscribed before navigating so a fast load is not missed. It is removed in the
            // finally so handlers never pile up across prints.
            wv.CoreWebView2.NavigationCompleted += Done;
            try
            {
                if (html is not null) wv.CoreWebView2.NavigateToString(html);
                else wv.CoreWebView2.Navigate(url!);
                if (await Task.WhenAny(done.Task, Task.Delay(20000)) != done.Task) return "The receipt took too long to load.";
                if (!done.Task.Result) return "The receipt would not load.";
            }
            finally { wv.CoreWebView2.NavigationCompleted -= Done; }

            // A sign-in page or 404 is a page with no receipt in it, and sending it to the
            // thermal printer cuts a blank slip out of the paper. Every receipt carries this marker.
            if (url != null && await wv.CoreWebView2.ExecuteScriptAsync("!!(document.body && document.body.hasAttribute('data-receipt'))") != "true")
                return NotAReceipt;

            // The page is the paper's width and the receipt's own height, so the receipt prints as one
            // continuous strip, exactly as tall as it is.
            double px = 600;
            // Without a usable measure, 600 px prints 600 / 96 + 0.25 = 6.5 in tall.
            try
            {
                // The script's result comes back as JSON text, so it is parsed with the invariant
                // culture. Zero or an unparseable result keeps 600. The document's own box is measured:
                // its scrollHeight is never less than the view's 900 px.
                if (double.TryParse(await wv.CoreWebView2.ExecuteScriptAsync("Math.ceil(Math.max(document.documentElement.getBoundingClientRect().height, document.body ? document.body.scrollHeight : 0))"),
                                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double measured)
                    && measured > 0) px = measured;
            }
            catch { /* a measure the page cannot give - the default height still prints */ }

            var settings = _env.CreatePrintSettings();
            settings.PrinterName = printer;
            settings.ShouldPrintHeaderAndFooter = false;
            settings.ShouldPrintBackgrounds = true;
            settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
            // For example, 80 mm / 25.4 = 3.15 in and 58 mm gives 2.28 in.
            settings.PageWidth = paperMm / 25.4;                       // inches, not millimetres
            // CSS uses 96 px per inch, plus a quarter inch of slack. For example, 1200 px gives
            // 12.75 in, always kept within 2 to 40 in.
            settings.PageHeight = Math.Clamp(px / 96.0 + 0.25, 2, 40); // the page is sized to the print
            settings.ScaleFactor = 1;                          // hard-set: never inherit a stale request
            settings.Orientation = CoreWebView2PrintOrientation.Portrait;

            return await wv.CoreWebView2.PrintAsync(settings) switch
            {
                CoreWebView2PrintStatus.Succeeded => null,
                CoreWebView2PrintStatus.PrinterUnavailable => "The receipt printer is off or unplugged.",
                var s => $"The receipt did not print ({s})."
            };
        }
        catch (Exception e) { return "The receipt did not print: " + e.Message; }
        finally { _one.Release(); }
    }

    /// <summary>
    /// Passed as html, so the data-receipt check does not apply to this page.
    /// </summary>
    public static string TestPage(string business, string printer, int paperMm)
    {
        // The names are encoded, so characters like < or & show as text.
        static string E(string s) => System.Net.WebUtility.HtmlEncode(s);
        // Only 58 gets 48 mm. Every other paper width gets 72 mm.
        int width = paperMm == 58 ? 48 : 72;                 // printable mm
        return "<!doctype html><meta charset=utf-8><style>@page{size:" + paperMm + "mm auto;margin:0}"
             + "body{width:" + width + "mm;margin:0 auto;padding:3mm 0 6mm;font:13px/1.4 Arial,sans-serif;color:#000}"
             + ".c{text-align:center}hr{border:0;border-top:1px dashed #000;margin:2mm 0}.b{font-weight:800;font-size:1.4em}</style>"
             + "<div class=c><div class=b>" + E(business) + "</div><div>Receipt printer test</div></div><hr>"
             + "<div>Printer: " + E(printer) + "</div><div>Paper: " + paperMm + " mm</div>"
             + "<div>" + DateTime.Now.ToString("MMM d, yyyy h:mm tt") + "</div><hr>"
             + "<div class=c>If you can read this, receipts will print here.</div>";
    }
}
