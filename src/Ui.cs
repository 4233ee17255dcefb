using System;
using System.Windows.Forms;

namespace PosShell;

static internal class Ui
{
    private const double DesignDpi = 96d;

    // Scale a value designed at 96 dpi to the control's own DPI.
    public static int Dp(this Control c, int design) => (int)Math.Round(design * c.DeviceDpi / DesignDpi);

    public static System.Drawing.Size DpSize(this Control c, int w, int h) => new System.Drawing.Size(Dp(c, w), Dp(c, h));

    /// <summary>
    /// The gap is not DPI-scaled, so pass a value already run through Dp.
    /// </summary>
    public static int Below(this Control c, int gap) => c.Bottom + gap;

    // A button that fits its caption: TextRenderer measures in the control's own
    // DPI, so the padding scales with the rest of the UI.
    public static void SizeToText(this Button b, int padX, int padY)
    {
        int textW = TextRenderer.MeasureText(b.Text, b.Font).Width;
        // AutoSize is off so the explicit size below is not replaced. padX is the total width
        // added, not per side.
        b.AutoSize = false;
        b.Size = new System.Drawing.Size(textW + Dp(b, padX),
                                         b.Font.Height + Dp(b, padY));
    }
}
