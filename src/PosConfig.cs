using System.IO;
using System.Text.Json;

namespace PosShell;

/// <summary>
/// Which portal the till wraps and how it looks: pos.json in the store folder, beside prefs.json,
/// so a run with its own ALMEREX_DATA_DIR has its own settings. No file means the defaults.
/// </summary>
public sealed class PosConfig
{
    public string BaseUrl { get; set; } = "https://evvovia.com";
    public string StartPath { get; set; } = "/artist/pos";
    public string LoginPath { get; set; } = "/login";
    /// <summary>The platform's own name by default; SignInPanel words its subtitle on that.</summary>
    public string BusinessName { get; set; } = "EvvoVia";
    public string Title { get; set; } = "MelmeLio";
    // #RRGGBB; unset keeps the till's own colours.
    public string? Accent { get; set; }
    public string? Background { get; set; }
    public string? Foreground { get; set; }

    public Uri StartUri => new(new Uri(BaseUrl), StartPath);

    public static PosConfig Load(out string? broken)
    {
        broken = null;
        var path = Path.Combine(Store.Dir, "pos.json");
        if (!File.Exists(path)) return new PosConfig();
        try
        {
            var cfg = JsonSerializer.Deserialize<PosConfig>(File.ReadAllText(path)) ?? throw new JsonException("It holds null.");
            // Every caller builds new Uri(BaseUrl), so a bad address is caught here, once.
            if (!Uri.TryCreate(cfg.BaseUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                throw new FormatException($"BaseUrl \"{cfg.BaseUrl}\" is not an http or https address.");
            return cfg;
        }
        catch (Exception ex)
        {
            broken = path + " could not be used. " + ex.Message;
            return new PosConfig();
        }
    }

    public Color Color(string? value, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        try { return ColorTranslator.FromHtml(value!.Trim()); }
        catch { return fallback; }
    }

    /// <summary>An http or https address on the portal's own host, in any letter case.</summary>
    public bool IsAllowed(Uri uri)
        => (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
        && uri.Host.Equals(new Uri(BaseUrl).Host, StringComparison.OrdinalIgnoreCase);
}
