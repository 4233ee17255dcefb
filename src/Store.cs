using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PosShell;

/// <summary>
/// Local state. Preferences are plain JSON; the sign-in lives behind
/// DPAPI so a copied profile folder can't be taken to another Windows account.
/// </summary>
public static class Store
{
    /// <summary>
    /// Whitespace-only counts as unset. The override also moves the WebView2 profile, since
    /// WebViewDir sits under Dir.
    /// </summary>
    public static string? Override { get; } = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ALMEREX_DATA_DIR")) ? null : Environment.GetEnvironmentVariable("ALMEREX_DATA_DIR");
    // A second copy of the till on the same machine. Separate LOCALAPPDATA
    // folder - its own WebView2 profile, its own signin.dat - so two logins
    // to different racks don't trample each other's state.
    public static string Dir { get; } = Init();
    public static string WebViewDir { get; } = Path.Combine(Dir, "WebView2");

    private static string Init()
    {
        var dir = Override ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelmeLio");
        // This runs on first use of Store. If it throws, Store stays unusable for the rest of the
        // process.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string PrefsPath => Path.Combine(Dir, "prefs.json");
    private static string SignInPath => Path.Combine(Dir, "signin.dat");

    // DPAPI with optional entropy keeps the password out of reach of other Windows accounts.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MelmeLio/signin/v1");

    // ------------------------------------------------------------------ prefs

    public sealed class Prefs
    {
        public bool FullScreen { get; set; }
        public bool Configured { get; set; }
        public bool AutoPrint { get; set; }             // hand every sale to the receipt printer
        /// <summary>
        /// These defaults also apply when prefs.json lacks the property, because only properties
        /// present in the JSON are set.
        /// </summary>
        public bool AutoSignIn { get; set; } = true;   // use the saved sign-in at launch
        public bool Kiosk { get; set; } = true;        // inert register chrome
        public int Zoom { get; set; } = 100;           // UI scale as a percentage
        public string ReceiptPrinter { get; set; } = ""; // "" = use the default device
        public int ReceiptPaper { get; set; } = 80;     // 80mm or 58mm thermal roll
        public bool DrawerOnCash { get; set; } = true;   // only cash moves cash
    }

    public static Prefs LoadPrefs()
    {
        // A file containing JSON null also falls back to defaults.
        try { if (File.Exists(PrefsPath)) return JsonSerializer.Deserialize<Prefs>(File.ReadAllText(PrefsPath)) ?? new Prefs(); }
        catch { /* corrupt prefs file - start fresh */ }
        return new Prefs();
    }

    public static void SavePrefs(Prefs p)
    {
        try { File.WriteAllText(PrefsPath, JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true })); }
        catch { /* prefs are best-effort; losing them is not fatal */ }
    }

    // ---------------------------------------------------------------- sign-in

    public sealed class SignIn
    {
        public string Method { get; set; } = "username";
        public string Identifier { get; set; } = "";
        public string Password { get; set; } = "";
    }

    public static void SaveSignIn(SignIn s)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(s);
        var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        Array.Clear(plain);
        // Unlike SavePrefs, failures here propagate to the caller.
        File.WriteAllBytes(SignInPath, cipher);
    }

    public static SignIn? LoadSignIn()
    {
        try
        {
            if (!File.Exists(SignInPath)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(SignInPath), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SignIn>(plain);
        }
        catch { /* corrupt or another machine's sign-in: treat as signed out */ }
        return null;
    }

    /// <summary>
    /// True even when the file can't be decrypted, so LoadSignIn may still return null.
    /// </summary>
    public static bool HasSignIn => File.Exists(SignInPath);

    public static void ForgetSignIn() { try { if (File.Exists(SignInPath)) File.Delete(SignInPath); } catch { } }

    /// <summary>
    /// Wipe the WebView2 profile - the browser's copy of the session.
    /// </summary>
    public static void ForgetSession()
    {
        // Any failure, such as files still held by a running browser, is ignored and leaves the
        // profile in place.
        try { if (Directory.Exists(WebViewDir)) Directory.Delete(WebViewDir, recursive: true); } catch { }
    }
}
