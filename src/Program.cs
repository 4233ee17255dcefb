using System.Runtime.InteropServices;

namespace PosShell;

static class Program
{
    static Mutex? _only;

    [STAThread]
    static void Main(string[] args)
    {
        // One POS at a time - tapping the shortcut again shows the one already open. A test run with its own
        // store gets its own mutex, so it still works while the till is open.
        _only = new Mutex(true, Store.Override == null ? @"Local\MelmeLio" : @"Local\MelmeLio-test-" + (uint)Store.Override.ToLowerInvariant().GetHashCode(), out var first);
        // When the mutex already exists, this launch only raises the running copy and exits
        // without opening a window.
        if (!first) { Native.BringExistingToFront(); return; }
        ApplicationConfiguration.Initialize();
        // Must run before any window is created, or the DPI mode cannot take effect.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);

        var cfg = PosConfig.Load(out var broken);
        // A bad setting must not keep the till shut - open with the defaults and say so.
        if (broken != null) MessageBox.Show(broken + "\r\n\r\nOpening with the built-in defaults.", "MelmeLio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // Opened at Windows start-up, not by someone on the till.
        var starting = args.Any(a => a.Equals("--startup", StringComparison.OrdinalIgnoreCase));

        Application.Run(new PosForm(cfg, starting));
        // Holds the mutex until the form closes, so its name stays taken while this copy runs.
        GC.KeepAlive(_only);
    }
}

static class Native
{
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hWnd);
    const int SW_RESTORE = 9;

    public static void BringExistingToFront()
    {
        var current = System.Diagnostics.Process.GetCurrentProcess();
        foreach (var p in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
        {
            // Skips this process, and any copy with no main window yet (handle 0). Only the first
            // match is raised.
            if (p.Id == current.Id || p.MainWindowHandle == 0) continue;
            ShowWindow(p.MainWindowHandle, SW_RESTORE);
            SetForegroundWindow(p.MainWindowHandle);
            return;
        }
    }
}
