/*
 * Tests the receipt printer path against the file that the printer queue writes to. It covers
 * finding the Munbyn printer at start, the rules on printer names, and the drawer kick bytes. It
 * also covers a cash sale that kicks the drawer and prints a PDF sized for 58 mm paper, and the
 * messages shown when a page is not a receipt or the printer is missing. Printed PDFs are read
 * back with the Poppler tools.
 */
using PosShell;

namespace PosShell.Tests;

[Collection("till")]
public sealed class PrinterTests(Till till)
{
    /// <summary>
    /// The exact bytes the queue must receive to open the drawer; a cash sale's job begins with
    /// them too.
    /// </summary>
    private static readonly byte[] Kick = { 0x1B, 0x70, 0x00, 0x19, 0xFA };
    /// <summary>
    /// Everything the queue has written so far; a test clears it by writing an empty file.
    /// </summary>
    private static byte[] Printed => File.ReadAllBytes(Till.PrinterOut);
    private static (double width, double height) PageSize(byte[] pdf)
    {
        // Takes the width and height in points from pdfinfo's "Page size:" line; the invariant
        // culture keeps the decimal point parsing the same in any locale.
        var size = System.Text.RegularExpressions.Regex.Match(Till.Poppler("pdfinfo", pdf), @"Page size:\s+([\d.]+) x ([\d.]+)").Groups;
        return (double.Parse(size[1].Value, System.Globalization.CultureInfo.InvariantCulture), double.Parse(size[2].Value, System.Globalization.CultureInfo.InvariantCulture));
    }
    /// <summary>A print job's bytes, once the queue has written all of it.</summary>
    private static byte[] Job()
    {
        // More than 1000 bytes means a PDF has started. The half-second pause lets the rest of the
        // job land before the bytes are read.
        Assert.True(Till.Until(() => Printed.Length > 1000));
        Thread.Sleep(500);
        return Printed;
    }
    private static void Click(PosForm f, string id) => Till.Eval(Till.Page(f), $"document.getElementById('{id}').click(); 1");

    [Fact]
    public void AtStart_TheMunbynIsFoundAnnouncedAndSaved()
    {
        till.Fresh();
        var form = till.Open();
        Assert.True(Till.Until(() => Till.Shows(form, "Receipt printer found: " + Till.Munbyn)));
        Assert.Equal(Till.Munbyn, Store.LoadPrefs().ReceiptPrinter);
    }

    [Fact]
    public void ReceiptRules_NeverBeforeLikely_MunbynPreferred()
    {
        // "Receipt PDF" is refused despite the word receipt, so the rules that rule a name out win
        // over the hints that make it likely.
        Assert.False(ReceiptPrinter.LooksLikeReceipt("Receipt PDF"));
        Assert.False(ReceiptPrinter.LooksLikeReceipt("Office_Laser"));
        Assert.True(ReceiptPrinter.LooksLikeReceipt("POS-80 Series"));
        Assert.Equal(Till.Munbyn, ReceiptPrinter.Guess());
    }

    [Fact]
    public void PagesOpenDrawer_KicksThroughTheReceiptQueue()
    {
        var form = till.OpenSignedIn(p => p.ReceiptPrinter = Till.Munbyn);
        Click(form, "drawer");
        Assert.True(Till.Until(() => Printed.Length > 0 && Till.Shows(form, "Drawer opened")));
        Assert.Equal(Kick, Printed);
    }

    [Fact]
    public void CashSaleWithAutoPrint_OpensTheDrawerAndPrintsTheReceiptAt58mm()
    {
        var form = till.OpenSignedIn(p => { p.ReceiptPrinter = Till.Munbyn; p.AutoPrint = true; p.ReceiptPaper = 58; });
        // Before any sale the page prints the portal's test receipt, which has more lines.
        Click(form, "print");
        var testReceipt = PageSize(Job());
        // Clears the capture, so the sale's job is read on its own.
        File.WriteAllBytes(Till.PrinterOut, []);

        Click(form, "cashSale");
        var job = Job();
        // The drawer kick and the receipt go out as one job, the kick first and the PDF straight
        // after it.
        Assert.Equal(Kick, job.Take(5));
        var pdf = job.Skip(5).ToArray();
        // 58 mm is 164 points: Chromium rounds the page to its own pixel grid.
        var (width, height) = PageSize(pdf);
        Assert.InRange(width, 163, 167);
        // The page is as tall as the receipt: a short one is well under 9 in, a longer one taller.
        Assert.InRange(height, 144, 6 * 72);
        // The test receipt must come out taller, which shows that the page height follows the
        // content rather than a fixed size.
        Assert.True(testReceipt.height > height, $"{testReceipt.height} > {height}");
        var text = Till.Poppler("pdftotext", pdf);
        Assert.Contains("Salon Aurora", text);
        Assert.Contains("Blow-dry", text);
    }

    [Fact]
    public void NotAReceipt_OrAMissingPrinter_IsFlashedAndNothingPrints()
    {
        var form = till.OpenSignedIn(p => p.ReceiptPrinter = Till.Munbyn);
        // Sends a print request for a page that is not a receipt straight through the WebView
        // message bridge, as the page's print button does.
        Till.Eval(Till.Page(form), $"chrome.webview.postMessage('pos:print:' + JSON.stringify({{ url: '{till.BaseUrl}/forgot-password' }})); 1");
        Assert.True(Till.Until(() => Till.Shows(form, ReceiptPrint.NotAReceipt)));

        // The page is refused before anything reaches the queue.
        Assert.Empty(Printed);

        form = till.OpenSignedIn(p => p.ReceiptPrinter = "Gone_Printer");
        Click(form, "drawer");
        // With a printer name that no longer exists, the drawer and the print each flash their own
        // message, and nothing is written.
        Assert.True(Till.Until(() => Till.Shows(form, "Windows cannot open \"Gone_Printer\".")));
        Click(form, "print");
        Assert.True(Till.Until(() => Till.Shows(form, "\"Gone_Printer\" is not connected to this PC.")));
        Assert.Empty(Printed);
    }
}
