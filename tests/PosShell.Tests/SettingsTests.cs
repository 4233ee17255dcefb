/*
 * Drives the settings dialog and the first-run flow through their Windows Forms controls under
 * Mono. It opens the dialog from the bar and prints the test receipt: the portal's own, or the
 * till's sample when offline. It saves the sign-in, start-up and screen choices and checks that a
 * missing password keeps the dialog open. It also covers the one-time question about starting with
 * Windows, which a start by Windows skips. Tests that touch AutoStart write the current user's Run
 * key, so each one turns it off in a finally block.
 */
using Microsoft.Win32;
using PosShell;

namespace PosShell.Tests;

[Collection("till")]
public sealed class SettingsTests(Till till)
{
    /// <summary>
    /// The click is queued with BeginInvoke rather than run in place, so a button that opens a
    /// modal box does not hold the test inside Till.On.
    /// </summary>
    private static void Click(Form f, string text) => Till.On(f, () => { var b = Till.Find<Button>(f, text); f.BeginInvoke(new Action(b.PerformClick)); return 0; });

    /// <summary>
    /// Returns the first open form of type T that passes the filter, or any form of that type when
    /// no filter is given, and fails the test if none turns up.
    /// </summary>
    private T Wait<T>(Func<T, bool>? which = null) where T : Form
    {
        T? found = null;
        Assert.True(Till.Until(() => (found = till.Forms<T>().FirstOrDefault(f => which?.Invoke(f) ?? true)) != null));
        return found!;
    }

    // A message box is a form of its own under Mono: the one holding the button.
    private Form Message(string button) => Wait<Form>(f => Till.On(f, () => Till.All(f).OfType<Button>().Any(b => b.Text == button)) && f is not SettingsForm);

    // Mono's message box draws its text itself, so it is read from the box.
    private static string Says(Form box) => (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(box)!;

    /// <summary>
    /// Picks a control by its place among the controls of type T in the dialog, so these lookups
    /// rely on the dialog's layout order.
    /// </summary>
    private static T Field<T>(SettingsForm s, int index) where T : Control => Till.On(s, () => Till.All(s).OfType<T>().ElementAt(index));

    [Fact]
    public void FromTheBar_ShowsEverySection_AndSaveAppliesAndReloads()
    {
        var form = till.OpenSignedIn();
        Click(form, "Settings");
        var s = Wait<SettingsForm>();
        foreach (var heading in new[] { "SIGN IN", "START-UP", "SCREEN", "RECEIPT PRINTER", "MUNBYN found: " + Till.Munbyn + "." })
            Assert.True(Till.Shows(s, heading), heading);
        // The first combo box lists the detected printer second, marked with a star.
        Assert.Equal("★ " + Till.Munbyn, Till.On(s, () => Field<ComboBox>(s, 0).Items[1]));

        Click(s, "Print a test receipt");
        Assert.True(Till.Until(() => Till.Shows(s, "Sent to " + Till.Munbyn + ".")));
        // The portal's test receipt printed, not the till's own sample.
        Assert.Contains("*** TEST RECEIPT ***", Till.Poppler("pdftotext", File.ReadAllBytes(Till.PrinterOut)));

        var loads = till.Requests("GET /artist/pos ");
        Till.On(s, () =>
        {
            Field<TextBox>(s, 0).Text = "desk@salon.test";                // the password stays blank: the saved one is kept
            Till.Find<CheckBox>(s, "Open this till when Windows starts").Checked = true;
            Till.All(s).OfType<CheckBox>().First(c => c.Text.StartsWith("Keep the till on")).Checked = false;
            // Screen zoom is set to 120; the first NumericUpDown is taken to be the zoom field.
            Field<NumericUpDown>(s, 0).Value = 120;
            return 0;
        });
        Click(s, "Save");
        // Save closes the dialog.
        Assert.True(Till.Until(() => till.Forms<SettingsForm>().Count == 0));
        try
        {
            Assert.True(AutoStart.Enabled && AutoStart.PointsHere);
            var saved = Store.LoadSignIn()!;
            // The new identifier is stored with the method email. The blank password field kept
            // the saved one, till-1234.
            Assert.Equal(("desk@salon.test", "email", "till-1234"), (saved.Identifier, saved.Method, saved.Password));
            // The till saves the dialog's choices once the dialog has closed.
            Assert.True(Till.Until(() => Store.LoadPrefs() is { Kiosk: false, Zoom: 120 }));
            // A save reloads the till page, seen as a new GET of /artist/pos.
            Assert.True(Till.Until(() => till.Requests("GET /artist/pos ") > loads));
        }
        finally { AutoStart.Set(false); }
    }

    [Fact]
    public void Offline_TheTestReceiptIsTheTillsOwn_AnIdentifierWithoutAPasswordKeepsTheDialogOpen_ForgetRemovesTheSignIn()
    {
        till.Fresh(portal: false);
        var form = till.Open();
        // With the portal off, the till page shows No connection before the dialog is opened.
        Assert.True(Till.Until(() => Till.Shows(form, "No connection")));
        Click(form, "Settings");
        var s = Wait<SettingsForm>();
        // The portal's test receipt cannot load, so the till's own sample prints.
        Click(s, "Print a test receipt");
        Assert.True(Till.Until(() => Till.Shows(s, "Sent to " + Till.Munbyn + ".")));
        Assert.Contains("If you can read this, receipts will print here.", Till.Poppler("pdftotext", File.ReadAllBytes(Till.PrinterOut)));

        // An identifier with no password makes Save show a message box, and the dialog stays open
        // after OK.
        Till.On(s, () => Field<TextBox>(s, 0).Text = "frontdesk");
        Click(s, "Save");
        var box = Message("OK");
        Assert.StartsWith("Enter the password as well", Says(box));
        Click(box, "OK");
        Assert.True(Till.On(s, () => s.Visible));

        // A good sign-in is saved first, so that Forget and Save have a stored sign-in to delete;
        // the dialog then closes.
        Till.SaveGoodSignIn();
        Click(s, "Forget the saved sign-in");
        Click(s, "Save");
        Assert.True(Till.Until(() => !Store.HasSignIn && till.Forms<SettingsForm>().Count == 0));
    }

    [Fact]
    public void FirstRun_OpensSetUp_AndTheFirstGoodSignInAsksOnceAboutStartingWithWindows()
    {
        // Configured set to false makes Open show the set-up dialog even though a good sign-in is
        // saved.
        till.Fresh();
        Till.SavePrefs(p => p.Configured = false);
        Till.SaveGoodSignIn();
        var form = till.Open();
        var setUp = Wait<SettingsForm>();
        Assert.Equal("Set up this till", Till.On(setUp, () => setUp.Text));
        Click(setUp, "Cancel");

        // Cancelling set-up does not skip the question. Answering it sets Configured, so it is
        // asked only once.
        var ask = Message("Yes");
        Assert.StartsWith("Open this till automatically when Windows starts?", Says(ask));
        Click(ask, "Yes");
        try
        {
            Assert.True(Till.Until(() => AutoStart.Enabled));
            Assert.True(till.AtTill(form));
            Assert.True(Store.LoadPrefs().Configured);
        }
        finally { AutoStart.Set(false); }
    }

    [Fact]
    public void AStartByWindows_NeverAsksAboutStartingWithWindows()
    {
        till.Fresh();
        Till.SavePrefs(p => p.Configured = false);
        Till.SaveGoodSignIn();
        var form = till.Open(startedByWindows: true);
        Click(Wait<SettingsForm>(), "Cancel");
        Assert.True(till.AtTill(form));
        // The pause gives any question time to appear before the check that only the till window
        // is open.
        Thread.Sleep(1000);
        Assert.DoesNotContain(till.Forms<Form>(), f => f is not PosForm);
        // Configured stays false after a start by Windows, since the question was never asked.
        Assert.False(Store.LoadPrefs().Configured);
    }

    [Fact]
    public void AutoStart_WritesThisExeWithStartup_SpotsAnotherCopy_AndRemoves()
    {
        // The current user's Run key, where AutoStart keeps its entry under the value name
        // MelmeLio.
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // Set returns null when it succeeds; the value written quotes this assembly's path and
        // adds --startup.
        Assert.Null(AutoStart.Set(true));
        using (var key = Registry.CurrentUser.OpenSubKey(run, writable: true)!)
        {
            Assert.Equal("\"" + typeof(AutoStart).Assembly.Location + "\" --startup", key.GetValue("MelmeLio"));
            Assert.True(AutoStart.PointsHere);
            // Pointing the entry at another exe leaves Enabled true but makes PointsHere false, so
            // the pair tells an entry for any copy apart from one for this copy.
            key.SetValue("MelmeLio", "\"/elsewhere/PosShell.exe\" --startup");
            Assert.True(AutoStart.Enabled);
            Assert.False(AutoStart.PointsHere);
        }
        Assert.Null(AutoStart.Set(false));
        Assert.False(AutoStart.Enabled);
        // Removing an entry that is already gone also returns null.
        Assert.Null(AutoStart.Set(false));
    }
}
