using Microsoft.Win32;

namespace PosShell;

/// <summary>
/// This Windows account's start-up entry for the till: the Run key under HKEY_CURRENT_USER.
/// Mono keeps HKEY_CURRENT_USER in its own registry store, so it works there too.
/// </summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "MelmeLio";

    private static string Exe => typeof(AutoStart).Assembly.Location;

    private static string? Entry
    {
        get { using var key = Registry.CurrentUser.OpenSubKey(RunKey); return key?.GetValue(Name) as string; }
    }

    public static bool Enabled => Entry is not null;

    /// <summary>The entry starts this copy of the till, not one installed elsewhere.</summary>
    public static bool PointsHere => Entry?.StartsWith("\"" + Exe + "\"", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Null when it worked, otherwise the reason.</summary>
    public static string? Set(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // --startup tells Program that Windows started it, so nothing is asked.
            if (on) key.SetValue(Name, "\"" + Exe + "\" --startup");
            else key.DeleteValue(Name, throwOnMissingValue: false);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }
}
