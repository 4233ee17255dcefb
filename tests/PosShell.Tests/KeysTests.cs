/*
 * Drives the till's keyboard handling by dispatching keydown events on the page, as the injected
 * script would hear them. F11 and Escape toggle full screen and save it in the preferences. Full
 * screen asked for by the page takes the window too, but is not saved. F5 reloads the till page,
 * seen as a fresh request. Ctrl with =, - and 0 steps the zoom in tens, saves it and flashes the
 * percentage.
 */
using PosShell;

namespace PosShell.Tests;

[Collection("till")]
public sealed class KeysTests(Till till)
{
    // A key pressed on the page, as the injected script hears it.
    private static void Press(PosForm f, string key, bool ctrl = false)
        => Till.Eval(Till.Page(f), $"document.dispatchEvent(new KeyboardEvent('keydown', {{ key: '{key}', ctrlKey: {(ctrl ? "true" : "false")}, bubbles: true, cancelable: true }})); 1");

    /// <summary>
    /// Full screen is judged by the form having no border.
    /// </summary>
    private static bool Full(PosForm f) => Till.On(f, () => f.FormBorderStyle == FormBorderStyle.None);

    [Fact]
    public void F11AndEsc_ToggleSavedFullScreen_ThePagesFullScreenTakesTheWindow_F5Reloads()
    {
        var form = till.OpenSignedIn();
        Press(form, "F11");
        Assert.True(Till.Until(() => Full(form) && Store.LoadPrefs().FullScreen));
        // In full screen the bar holding the Settings button is hidden.
        Assert.False(Till.On(form, () => Till.Find<Button>(form, "Settings").Parent!.Visible));
        Press(form, "Escape");
        Assert.True(Till.Until(() => !Full(form) && !Store.LoadPrefs().FullScreen));

        Till.Eval(Till.Page(form), "document.documentElement.requestFullscreen(); 1");
        Assert.True(Till.Until(() => Full(form)));
        Till.Eval(Till.Page(form), "document.exitFullscreen(); 1");
        Assert.True(Till.Until(() => !Full(form)));
        // Full screen that the page asked for is never written to the saved preferences.
        Assert.False(Store.LoadPrefs().FullScreen);

        var loads = till.Requests("GET /artist/pos ");
        Press(form, "F5");
        Assert.True(Till.Until(() => till.Requests("GET /artist/pos ") > loads));
    }

    [Fact]
    public void CtrlPlusMinusZero_ZoomInStepsOfTen_SavedAndFlashed()
    {
        // Zoom starts at 200, and Ctrl+= leaves it at 200%, so 200 is the top. Ctrl+0 resets the
        // zoom and Ctrl+- takes 10 off. The result of 90 shows that the reset went to 100, and the
        // page's ZoomFactor is then 0.9.
        var form = till.OpenSignedIn(p => p.Zoom = 200);
        Press(form, "=", ctrl: true);
        Assert.True(Till.Until(() => Till.Shows(form, "200%")));
        Press(form, "0", ctrl: true);
        Press(form, "-", ctrl: true);
        Assert.True(Till.Until(() => Store.LoadPrefs().Zoom == 90 && Till.Shows(form, "90%")));
        Assert.Equal("0.9", Till.On(form, () => Till.Page(form).ZoomFactor.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }
}
