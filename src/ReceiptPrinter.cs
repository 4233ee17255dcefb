/*
 * Lists the printers Windows has installed, picks a likely receipt printer by its name, and sends
 * raw bytes straight to a printer's spooler queue, which is how the cash drawer gets opened. Guess
 * relies on Installed and the name tests. OpenDrawer goes through SendRaw, which opens a handle,
 * starts a document and a page, writes, and then closes them in reverse order.
 */
using System.Runtime.InteropServices;

namespace PosShell;

/// <summary>
/// Finds the receipt printer.
///
/// This is a short, known list and nothing else: the Munbyn package, or a name that is plainly a receipt
/// printer. Whatever this says, Settings still shows the list and the shop decides.
/// </summary>
public static class ReceiptPrinter
{
    static readonly string[] Likely = { "munbyn", "pos-80", "pos80", "pos-58", "pos58", "pos 80", "pos 58", "receipt",
        "thermal", "xprinter", "epson tm", "tm-t", "tm-m", "star tsp", "star mc", "rongta", "hoin", "80mm", "58mm" };

    /// <summary>
    /// These are checked before Likely, so a name matching both lists is rejected. For example,
    /// "Thermal PDF" contains "pdf".
    /// </summary>
    static readonly string[] Never = { "pdf", "onenote", "fax", "xps", "send to", "document writer", "microsoft print" };

    /// <summary>
    /// OpenDrawer sends these bytes unchanged as a document named "Cash drawer".
    /// </summary>
    static readonly byte[] DrawerKick = { 0x1B, 0x70, 0x00, 0x19, 0xFA };

    public static List<string> Installed()
    {
        var names = new List<string>();
        try
        {
            foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) names.Add(p);
        }
        catch { /* printing unavailable - the list is simply empty */ }
        return names;
    }

    public static bool IsMunbyn(string name) => name.Contains("munbyn", StringComparison.OrdinalIgnoreCase);

    public static bool LooksLikeReceipt(string name)
    {
        var lower = name.ToLowerInvariant();
        // Every entry in both lists is lowercase, so comparing against the lowered name ignores
        // case.
        if (Never.Any(lower.Contains)) return false;
        return Likely.Any(lower.Contains);
    }

    public static string? Guess()
    {
        var all = Installed();
        // A Munbyn printer wins over a receipt-like printer listed before it. The result is null
        // when nothing matches.
        return all.FirstOrDefault(IsMunbyn) ?? all.FirstOrDefault(LooksLikeReceipt);
    }

    public static string? OpenDrawer(string printer) => SendRaw(printer, DrawerKick, "Cash drawer");

    /// <summary>Sends raw bytes to the printer queue. Null on success, otherwise the reason.</summary>
    public static string? SendRaw(string printer, byte[] bytes, string docName)
    {
        if (string.IsNullOrWhiteSpace(printer)) return "No receipt printer is chosen.";
        // When the open fails, the method returns before the try, so ClosePrinter only ever gets a
        // handle that opened.
        if (!OpenPrinter(printer, out var handle, IntPtr.Zero)) return $"Windows cannot open \"{printer}\".";
        try
        {
            // Level 1 takes a DocInfo whose "RAW" data type passes the bytes to the printer
            // without the driver formatting them.
            if (StartDocPrinter(handle, 1, new DocInfo { pDocName = docName }) == 0) return "The printer would not start.";
            try
            {
                if (!StartPagePrinter(handle)) return "The printer would not start.";
                bool wrote = WritePrinter(handle, bytes, bytes.Length, out int written);
                // The page is ended even after a failed write, before the result is reported.
                EndPagePrinter(handle);
                // A partial write counts as failure. For example, 3 of 5 bytes written gives the
                // error.
                return wrote && written == bytes.Length ? null : "The printer did not take it.";
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
    }

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, nint pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern int StartDocPrinter(nint hPrinter, int level, [In] DocInfo di);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndDocPrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool StartPagePrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndPagePrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool WritePrinter(nint hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

    /// <summary>
    /// Field order and Unicode strings must match the native structure that StartDocPrinter level 1
    /// reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    sealed class DocInfo
    {
        public string pDocName = "Receipt";
        public string? pOutputFile;
        public string pDataType = "RAW";
    }
}
