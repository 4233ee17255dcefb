using PosShell;

namespace PosShell.Tests;

[Collection("till")]
public sealed class PrinterTests(Till till)
{
    private static readonly byte[] Kick = { 0x1B, 0x70, 0x00, 0x19, 0xFA };
    private static byte[] Printed => File.ReadAllBytes(Till.PrinterOut);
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
        Click(form, "cashSale");
        Assert.True(Till.Until(() => Printed.Length > 1000));
        Thread.Sleep(500);
        Assert.Equal(Kick, Printed.Take(5));
        var pdf = Printed.Skip(5).ToArray();
        // 58 mm is 164 points: Chromium rounds the page to its own pixel grid.
        var width = System.Text.RegularExpressions.Regex.Match(Till.Poppler("pdfinfo", pdf), @"Page size:\s+([\d.]+) x").Groups[1].Value;
        Assert.InRange(double.Parse(width, System.Globalization.CultureInfo.InvariantCulture), 163, 167);
        var text = Till.Poppler("pdftotext", pdf);
        Assert.Contains("Salon Aurora", text);
        Assert.Contains("Blow-dry", text);
    }

    [Fact]
    public void NotAReceipt_OrAMissingPrinter_IsFlashedAndNothingPrints()
    {
        var form = till.OpenSignedIn(p => p.ReceiptPrinter = Till.Munbyn);
        Till.Eval(Till.Page(form), $"chrome.webview.postMessage('pos:print:' + JSON.stringify({{ url: '{till.BaseUrl}/forgot-password' }})); 1");
        Assert.True(Till.Until(() => Till.Shows(form, ReceiptPrint.NotAReceipt)));

        Assert.Empty(Printed);

        form = till.OpenSignedIn(p => p.ReceiptPrinter = "Gone_Printer");
        Click(form, "drawer");
        Assert.True(Till.Until(() => Till.Shows(form, "Windows cannot open \"Gone_Printer\".")));
        Click(form, "print");
        Assert.True(Till.Until(() => Till.Shows(form, "\"Gone_Printer\" is not connected to this PC.")));
        Assert.Empty(Printed);
    }
}
