/*
 * Tests PosConfig. Load reads pos.json from Store.Dir and reports through its out argument why the
 * file could not be used. Whenever it cannot read the file, it falls back to the evvovia.com
 * address. Colour parsing and the allowed-host check run on a config built in memory.
 */
using PosShell;

namespace PosShell.Tests;

[Collection("till")]
public sealed class ConfigTests(Till till)
{
    private static string PosJson => Path.Combine(Store.Dir, "pos.json");

    [Fact]
    public void Load_ReadsTheFile_AndFallsBackWithAReasonWhenItCannot()
    {
        till.Fresh(portal: false);
        var cfg = PosConfig.Load(out var broken);
        Assert.Null(broken);
        Assert.Equal(till.BaseUrl + "/artist/pos", cfg.StartUri.ToString());
        Assert.Equal("Salon Aurora", cfg.BusinessName);

        // A missing file is no fault: the default address is used and no reason is reported.
        File.Delete(PosJson);
        Assert.Equal("https://evvovia.com/artist/pos", PosConfig.Load(out broken).StartUri.ToString());
        Assert.Null(broken);

        // Truncated JSON, a value that is not a URL, a non-web scheme and a JSON null each yield a
        // reason naming pos.json, and the default BaseUrl.
        foreach (var bad in new[] { "{ \"BaseUrl\": ", "{ \"BaseUrl\": \"not a url\" }", "{ \"BaseUrl\": \"ftp://evvovia.com\" }", "null" })
        {
            File.WriteAllText(PosJson, bad);
            cfg = PosConfig.Load(out broken);
            Assert.Contains("pos.json", broken);
            Assert.Equal("https://evvovia.com", cfg.BaseUrl);
        }
    }

    [Fact]
    public void Colours_AndTheAllowedHost()
    {
        var cfg = new PosConfig { BaseUrl = "https://Shop.Example.com/app/" };
        // A #RRGGBB string gives that colour; text that does not parse, or null, gives the
        // fallback passed in.
        Assert.Equal(Color.FromArgb(0x2E, 0x7D, 0x32).ToArgb(), cfg.Color("#2E7D32", Color.Red).ToArgb());
        Assert.Equal(Color.Red, cfg.Color("not a colour", Color.Red));
        Assert.Equal(Color.Red, cfg.Color(null, Color.Red));

        // Hosts match without regard to case, and http is accepted for an https BaseUrl. A
        // different host, even the parent domain, is refused, and so is any scheme other than http
        // or https.
        Assert.True(cfg.IsAllowed(new Uri("http://shop.example.COM/login")));
        Assert.False(cfg.IsAllowed(new Uri("https://example.com/")));
        Assert.False(cfg.IsAllowed(new Uri("ftp://shop.example.com/")));
    }
}
