namespace PosShell;

/// <summary>
/// The net48 form of what .NET 6 and later generate for a WinForms app.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>The DPI modes of .NET Core's WinForms; net48 sets them in app.config instead.</summary>
enum HighDpiMode { PerMonitorV2 }

/// <summary>
/// Members the sources call that net48 on Mono lacks. Where a framework has the real member, it wins.
/// </summary>
static class Compat
{
    extension(Application)
    {
        // net48 takes its DPI mode from app.config and Mono's WinForms does not scale by DPI: nothing to set.
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(Control c)
    {
        // Mono's WinForms does not scale by DPI: it draws everything at the design 96.
        public int DeviceDpi => 96;
    }

    extension(TextBox box)
    {
        // Mono's TextBox draws no placeholder: the hint shows as the field's tooltip instead.
        public string PlaceholderText { set => new ToolTip().SetToolTip(box, value); }
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(IntPtr)
    {
        // Numeric IntPtr comparisons came with .NET 7.
        public static bool operator ==(IntPtr handle, int value) => (nint)handle == value;
        public static bool operator !=(IntPtr handle, int value) => (nint)handle != value;
    }
}
