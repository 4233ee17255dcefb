// Stand-in for Microsoft's WebView2 on Debian's headless Chromium over the DevTools protocol:
// the WinForms control paints the page's screencast frames and passes mouse and keys to the page.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    Task? _init;
    Bitmap? _shot;
    double _zoom = 1;
    Color _back = Color.White;
    MouseButtons _down;

    // No double buffer: on Mono a double-buffered control's later paints did not reach the screen.
    public WebView2() =>
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque | ControlStyles.Selectable, true);

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public double ZoomFactor
    {
        get => _zoom;
        set { _zoom = value > 0 ? value : 1; Fit(); }
    }

    public Color DefaultBackgroundColor
    {
        get => _back;
        set { _back = value; Invalidate(); }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment env) => _init ??= Init(env);

    async Task Init(CoreWebView2Environment env)
    {
        // Called on the UI thread: every event of the view is posted back to it.
        var ui = SynchronizationContext.Current ?? new SynchronizationContext();
        var core = new CoreWebView2(env, ui, (png, ack) => OnFrame(ui, png, ack));
        core.SetMetrics(ClientSize.Width, ClientSize.Height, _zoom);
        await env.Open(core);
        CoreWebView2 = core;
        if (IsDisposed) core.Close();
    }

    // Decoded off the UI thread; swapped in and acked on it, so Chromium sends frames no faster than they are shown.
    void OnFrame(SynchronizationContext ui, string png, Action ack)
    {
        var bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(png)));
        ui.Post(_ =>
        {
            var old = _shot;
            _shot = bmp;
            old?.Dispose();
            Invalidate();
            ack();
        }, null);
    }

    void Fit() => CoreWebView2?.SetMetrics(ClientSize.Width, ClientSize.Height, _zoom);

    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Fit(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Frames come in the control's own pixels; a gap (before the first frame, or while resizing) is background.
        if (_shot is null || _shot.Width < ClientSize.Width || _shot.Height < ClientSize.Height)
            using (var b = new SolidBrush(_back)) e.Graphics.FillRectangle(b, ClientRectangle);
        if (_shot is not null) e.Graphics.DrawImage(_shot, 0, 0, _shot.Width, _shot.Height);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { CoreWebView2?.Close(); _shot?.Dispose(); _shot = null; }
        base.Dispose(disposing);
    }

    // Input is in the control's pixels, which Chromium maps through the emulated zoom.

    static int Mods(Keys m) => ((m & Keys.Alt) != 0 ? 1 : 0) | ((m & Keys.Control) != 0 ? 2 : 0) | ((m & Keys.Shift) != 0 ? 8 : 0);

    static string Button(MouseButtons b) =>
        (b & MouseButtons.Left) != 0 ? "left" : (b & MouseButtons.Right) != 0 ? "right" : (b & MouseButtons.Middle) != 0 ? "middle" : "none";

    void Mouse(string type, MouseEventArgs e, MouseButtons button, int clicks = 0, int wheel = 0) =>
        CoreWebView2?.Input("Input.dispatchMouseEvent", new
        {
            type, x = e.X, y = e.Y, button = Button(button), clickCount = clicks, modifiers = Mods(ModifierKeys), deltaX = 0, deltaY = -wheel,
            buttons = ((_down & MouseButtons.Left) != 0 ? 1 : 0) | ((_down & MouseButtons.Right) != 0 ? 2 : 0) | ((_down & MouseButtons.Middle) != 0 ? 4 : 0),
        });

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        _down |= e.Button;
        Mouse("mousePressed", e, e.Button, Math.Max(1, e.Clicks));
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _down &= ~e.Button;
        Mouse("mouseReleased", e, e.Button, Math.Max(1, e.Clicks));
        base.OnMouseUp(e);
    }

    // A drag reports the held button, as Chromium expects.
    protected override void OnMouseMove(MouseEventArgs e) { Mouse("mouseMoved", e, _down); base.OnMouseMove(e); }

    // WinForms counts a wheel turn up as positive, the DOM counts down.
    protected override void OnMouseWheel(MouseEventArgs e) { Mouse("mouseWheel", e, MouseButtons.None, 0, e.Delta); base.OnMouseWheel(e); }

    // Arrows, Tab, Esc and Enter belong to the page, not to the form's dialog keys.
    protected override bool IsInputKey(Keys keyData) => true;
    protected override bool IsInputChar(char charCode) => true;

    protected override void OnKeyDown(KeyEventArgs e) { Key("rawKeyDown", e); base.OnKeyDown(e); }
    protected override void OnKeyUp(KeyEventArgs e) { Key("keyUp", e); base.OnKeyUp(e); }

    void Key(string type, KeyEventArgs e)
    {
        // Chromium acts on these before the page sees them (new window or tab, close, quit), so they are not sent.
        if (e.Control && e.KeyCode is Keys.N or Keys.T or Keys.W or Keys.Q or Keys.F4 || e.Alt && e.KeyCode == Keys.F4) return;
        var (key, code) = Dom(e.KeyCode, e.Shift);
        CoreWebView2?.Input("Input.dispatchKeyEvent", new
        {
            type, key, code, windowsVirtualKeyCode = (int)e.KeyCode, nativeVirtualKeyCode = (int)e.KeyCode, modifiers = Mods(e.Modifiers),
        });
    }

    // The typed character: printable ones and Enter (which submits forms on its keypress); Ctrl+letter is a shortcut, not text.
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        var c = e.KeyChar;
        if (c >= ' ' && c != '\x7f' && (ModifierKeys & (Keys.Control | Keys.Alt)) != Keys.Control || c == '\r')
            CoreWebView2?.Input("Input.dispatchKeyEvent", new
            {
                type = "char", text = c.ToString(), unmodifiedText = c.ToString(), key = c == '\r' ? "Enter" : c.ToString(), modifiers = Mods(ModifierKeys),
            });
        base.OnKeyPress(e);
    }

    // DOM key and code for a Windows key code, on a US layout.
    const string Plain = "`-=[]\\;',./", Shifted = "~_+{}|:\"<>?", Digits = ")!@#$%^&*(";
    static readonly Keys[] Oem = [Keys.Oemtilde, Keys.OemMinus, Keys.Oemplus, Keys.OemOpenBrackets, Keys.OemCloseBrackets,
        Keys.OemPipe, Keys.OemSemicolon, Keys.OemQuotes, Keys.Oemcomma, Keys.OemPeriod, Keys.OemQuestion];
    static readonly string[] OemCodes = ["Backquote", "Minus", "Equal", "BracketLeft", "BracketRight", "Backslash", "Semicolon",
        "Quote", "Comma", "Period", "Slash"];
    static readonly Dictionary<Keys, string> Named = new()
    {
        [Keys.Enter] = "Enter", [Keys.Escape] = "Escape", [Keys.Tab] = "Tab", [Keys.Back] = "Backspace", [Keys.Delete] = "Delete",
        [Keys.Insert] = "Insert", [Keys.Home] = "Home", [Keys.End] = "End", [Keys.PageUp] = "PageUp", [Keys.PageDown] = "PageDown",
        [Keys.Left] = "ArrowLeft", [Keys.Right] = "ArrowRight", [Keys.Up] = "ArrowUp", [Keys.Down] = "ArrowDown", [Keys.Space] = " Space",
        [Keys.ShiftKey] = "Shift ShiftLeft", [Keys.ControlKey] = "Control ControlLeft", [Keys.Menu] = "Alt AltLeft", [Keys.LWin] = "Meta MetaLeft",
        [Keys.Apps] = "ContextMenu", [Keys.CapsLock] = "CapsLock", [Keys.Pause] = "Pause", [Keys.Add] = "+ NumpadAdd",
        [Keys.Subtract] = "- NumpadSubtract", [Keys.Multiply] = "* NumpadMultiply", [Keys.Divide] = "/ NumpadDivide", [Keys.Decimal] = ". NumpadDecimal",
    }; // "key code", or one name for both

    static (string Key, string Code) Dom(Keys k, bool shift)
    {
        if (k is >= Keys.A and <= Keys.Z)
        {
            var ch = k.ToString();
            return (shift ^ IsKeyLocked(Keys.CapsLock) ? ch : ch.ToLowerInvariant(), "Key" + ch);
        }
        if (k is >= Keys.D0 and <= Keys.D9) { int d = k - Keys.D0; return (shift ? Digits[d].ToString() : d.ToString(), "Digit" + d); }
        if (k is >= Keys.NumPad0 and <= Keys.NumPad9) { int d = k - Keys.NumPad0; return (d.ToString(), "Numpad" + d); }
        if (k is >= Keys.F1 and <= Keys.F24) return (k.ToString(), k.ToString());
        var i = Array.IndexOf(Oem, k);
        if (i >= 0) return ((shift ? Shifted[i] : Plain[i]).ToString(), OemCodes[i]);
        if (!Named.TryGetValue(k, out var n)) return ("Unidentified", "");
        var sp = n.LastIndexOf(' ');
        return sp < 0 ? (n, n) : (sp == 0 ? " " : n.Substring(0, sp), n.Substring(sp + 1));
    }
}
