using PosShell;

namespace PosShell.Tests;

[Collection("till")]
public sealed class StartTests(Till till)
{
    // Main is private, as an entry point is.
    private static void Launch() => typeof(Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [new string[0]]);

    [Fact]
    public void Main_OpensTheBarAndCurtain_ThenTheTill_AndASecondLaunchOpensNothing()
    {
        till.Fresh();
        var pos = Path.Combine(Store.Dir, "pos.json");
        File.WriteAllText(pos, File.ReadAllText(pos).Replace("Salon Aurora", "Studio Nord & Co"));
        Till.SaveGoodSignIn();
        var first = new Thread(Launch);
        first.SetApartmentState(ApartmentState.STA);
        first.Start();
        PosForm? form = null;
        Assert.True(Till.Until(() => (form = till.Forms<PosForm>().FirstOrDefault()) != null));
        // The curtain is up and in front of the page until the first page decides.
        var curtain = Till.On(form!, () => Till.Find<Label>(form!, "Opening the till…").Parent!);
        Assert.True(Till.On(form!, () => curtain.Visible && curtain.Parent!.Controls.GetChildIndex(curtain) == 0));
        foreach (var text in new[] { "STUDIO NORD & CO", "Settings", "Full screen", "Reload", "Till" })
            Assert.True(Till.Shows(form!, text), text);
        var title = Till.Find<Label>(form!, "STUDIO NORD & CO");
        Assert.Equal(Color.FromArgb(0x2E, 0x7D, 0x32).ToArgb(), Till.On(form!, () => title.ForeColor.ToArgb()));
        // The "&" is drawn: the title takes the room of a label that shows it.
        Assert.Equal(Till.On(form!, () => new Label { Font = title.Font, Text = "STUDIO NORD && CO" }.PreferredWidth), Till.On(form!, () => title.PreferredWidth));
        Assert.True(till.AtTill(form!));
        Assert.Equal("1", Till.Eval(Till.Page(form!), "window.MFA_POS_APP"));
        Assert.Contains(till.PortalLog.Split('\n'), l => l.StartsWith("GET /artist/pos ") && l.TrimEnd().EndsWith(" MelmeLio/1.0"));

        // The store's mutex is taken, so a second launch returns without a window of its own.
        var second = new Thread(Launch);
        second.Start();
        Assert.True(second.Join(10000));
        Assert.Single(till.Forms<PosForm>());

        Till.On(form!, () => { form!.Close(); return 0; });
        Assert.True(first.Join(10000));
    }

    [Fact]
    public void Offline_ShowsNoConnectionWithTryAgain_WhichGoesHome()
    {
        till.Fresh(portal: false);
        Till.SaveGoodSignIn();
        var form = till.Open();
        Assert.True(Till.Until(() => Till.Shows(form, "No connection to " + till.BaseUrl)));
        Thread.Sleep(2500);   // and it stays: the failed page is not retried behind the till's back
        Assert.True(Till.Shows(form, "No connection to " + till.BaseUrl));
        var retry = Till.Find<Button>(form, "Try again");
        Assert.True(Till.On(form, () => retry.Visible));

        till.StartPortal();
        Till.On(form, () => { retry.PerformClick(); return 0; });
        Assert.True(till.AtTill(form));
    }

    [Fact]
    public void EveryStart_WritesTheLayoutRecord()
    {
        till.Fresh();
        till.Open();
        var layout = Path.Combine(Store.Dir, "layout.txt");
        Assert.True(Till.Until(() => File.Exists(layout)));
        var lines = File.ReadAllLines(layout);
        Assert.Contains(lines, l => l.StartsWith("bar         top=0 height=") && l.EndsWith("shown=True"));
        Assert.Contains("zoom        100%", lines);
        Assert.Contains("reserved    yes", lines);
    }
}
