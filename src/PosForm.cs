using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PosShell;

public sealed class PosForm : Form
{
    private readonly WebView2 _web = new();
    private readonly Panel _bar = new();
    private readonly List<Button> _barButtons = new();
    private bool _barShown = true;
    private readonly PosConfig _cfg;
    private Store.Prefs _prefs;
    private CoreWebView2Environment? _env;
    private readonly Panel _body = new();

    private readonly Label _title = new();
    /// <summary>
    /// Visible from the start, so the till page stays covered until the first navigation decides
    /// what to show.
    /// </summary>
    private readonly Panel _curtain = new() { Visible = true };
    private readonly Label _curtainText = new();
    private readonly Button _retry = new();
    private readonly Color _accent;
    private readonly Color _back;
    private readonly Color _fore;
    private readonly SignInPanel _signIn;
    private int _barHeight;

    private int _loginTries;
    /// <summary>
    /// With one try, the saved sign-in is submitted once. If the login page comes back, the sign-in
    /// card is shown rather than the same details being resubmitted. The count is reset by GoHome,
    /// by a page past the login page, and by a manual sign-in.
    /// </summary>
    private const int MaxLoginTries = 1;
    private bool _manualAttempt;
    private Store.SignIn? _pendingSave;
    private bool _sentToTill;
    private bool _askAboutStartup;
    private ReceiptPrint? _receipts;
    private NotifyIcon? _tray;
    private readonly LinkLabel _appt = new()
    {
        AutoSize = true,
        Visible = false,
        AutoEllipsis = true,
        // A service such as "Cut & colour" shows its "&", not a mnemonic.
        UseMnemonic = false,
        Font = new("Segoe UI", 9.5f, FontStyle.Bold),
        LinkBehavior = LinkBehavior.AlwaysUnderline,
    };

    // New bookings (gold) and payments handed over (green). Each kind of
    // thing keeps its own line beside its own count, so a payment landing
    // a second after a booking can never hide it.
    private int _apptN, _payN;
    private string _apptLine = "";
    private string _payLine = "";

    private readonly Label _flash = new()
    {
        AutoSize = true,
        Visible = false,
        Font = new("Segoe UI", 9f, FontStyle.Bold),
    };

    private readonly System.Windows.Forms.Timer _flashOff = new() { Interval = 1500 };

    // Set when the page's own full screen (the calendar's full-screen
    // button) put the window full screen, so leaving it puts the window
    // back - and so Escape leaves the page's full screen to the page.
    private bool _pageFull;
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
    private FormWindowState _prevState = FormWindowState.Maximized;

    public PosForm(PosConfig cfg, bool startedByWindows)
    {
        _cfg = cfg;
        _prefs = Store.LoadPrefs();
        // Colours the configuration does not give fall back to the defaults shown here.
        _accent = cfg.Color(cfg.Accent, Color.FromArgb(0xC9, 0xA4, 0x5C));
        _back = cfg.Color(cfg.Background, Color.FromArgb(0x0B, 0x0B, 0x0B));
        _fore = cfg.Color(cfg.Foreground, Color.FromArgb(0xF5, 0xF1, 0xE8));

        Text = cfg.Title;
        BackColor = _back;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = Ui.DpSize(this, 900, 600);
        Size = Ui.DpSize(this, 1280, 860);
        WindowState = FormWindowState.Maximized;
        KeyPreview = true;

        BuildBar();
        BuildCurtain();

        _signIn = new SignInPanel(cfg) { Visible = false };
        _signIn.SignInRequested += OnSignInRequested;
        // The path is absolute, so it replaces any path in BaseUrl: a base path of "/app/" is
        // dropped.
        _signIn.ForgotPasswordRequested += () => OpenExternally(new Uri(new Uri(cfg.BaseUrl), "/forgot-password"));

        Controls.Add(_bar);
        Controls.Add(_body);
        _body.Controls.Add(_web);

        // Controls added later sit behind earlier ones in WinForms, so each overlay is raised with
        // BringToFront when it is shown.
        foreach (var overlay in new Control[] { _curtain, _signIn }) _body.Controls.Add(overlay);
        // The curtain starts raised, so the page stays covered until the first navigation decides.
        _curtain.BringToFront();

        Load += async (_, _) => await StartAsync(startedByWindows);
    }

    // Dark themes keep the dark bar; a light one gets a light bar.
    private bool Light => _back.GetBrightness() > 0.5f;
    private Color BarBack => Light ? Color.White : Color.FromArgb(20, 20, 20);
    private Color BarLine => Light ? Color.FromArgb(0xE1, 0xEC, 0xF8) : Color.FromArgb(60, 48, 28);
    private Color BarHover => Light ? Color.FromArgb(0xE3, 0xF1, 0xFF) : Color.FromArgb(38, 32, 20);

    private void BuildBar()
    {
        _bar.BackColor = BarBack;
        _bar.Paint += (_, e) => { using var line = new Pen(BarLine); e.Graphics.DrawLine(line,
            0, _bar.Height - 1, _bar.Width, _bar.Height - 1); };

        _title.Text = _cfg.BusinessName.ToUpperInvariant();
        _title.ForeColor = _accent;
        _title.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        _title.AutoSize = true;
        // A name such as "Studio Nord & Co" shows its "&", not a mnemonic.
        _title.UseMnemonic = false;
        _title.Location = new(14, 10);
        _bar.Controls.Add(_title);

        _flash.ForeColor = _accent;
        _flash.BackColor = BarBack;
        // On the BAR, not on the page: it reads as the till talking, and
        // it cannot cover, or be covered by, anything the page draws.
        _bar.Controls.Add(_flash);

        _appt.LinkColor = _appt.ActiveLinkColor = _appt.VisitedLinkColor =
            Light ? Color.FromArgb(160, 32, 64) : Color.FromArgb(240, 200, 120);
        _appt.BackColor = BarBack;
        _appt.Click += (_, _) => BringTillForward();
        new ToolTip().SetToolTip(_appt, "New online bookings and customers ready to pay. Deal with each card on the till.");
        _bar.Controls.Add(_appt);
        _flashOff.Tick += (_, _) => { _flashOff.Stop(); _flash.Visible = false; };

        var tools = new Font("Segoe UI", 8.5f);
        (string text, string how, Action act)[] items =
        {
            ("Settings",    "Sign-in, start-up and screen (Ctrl+Shift+S)", OpenSettings),
            ("Full screen", "Toggle full screen (F11)", ToggleFullScreen),
            ("Reload",      "Reload the page (F5)",     () => _web.CoreWebView2?.Reload()),
            ("Till",        "Back to the POS screen",   GoHome),
        };
        foreach (var (text, how, act) in items)
        {
            var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, ForeColor = _fore, BackColor = BarBack, Font = tools, Cursor = Cursors.Hand, TabStop = false };
            b.FlatAppearance.BorderColor = BarLine;
            b.FlatAppearance.MouseOverBackColor = BarHover;
            b.Click += (_, _) => act();
            new ToolTip().SetToolTip(b, how);
            _bar.Controls.Add(b);
            _barButtons.Add(b);
        }

        MeasureBar();
    }

    /// <summary>Sized from the labels, not a fixed height.</summary>
    private void MeasureBar()
    {
        var tallest = 0;
        foreach (var b in _barButtons)
        {
            Ui.SizeToText(b, 26, 12);
            tallest = Math.Max(tallest, b.Height);
        }
        // The bar is the tallest button plus 12 device-independent pixels, so larger text at any
        // scale still fits.
        _barHeight = tallest + Ui.Dp(this, 12);
    }

    /// <summary>Places the buttons and takes their width off the alert line.</summary>
    private void LayOutBar()
    {
        // Nothing is placed before the buttons exist.
        if (_barButtons.Count == 0) return;

        _title.Location = new(Ui.Dp(this, 14), (_barHeight - _title.PreferredHeight) / 2);
        _flash.Location = new(_title.Right + Ui.Dp(this, 24), (_barHeight - _flash.PreferredHeight) / 2);

        var inset = Ui.Dp(this, 8);
        foreach (var b in _barButtons)
        {
            // Buttons are placed right to left, so the first in the list ends up rightmost. With
            // an inset of 8, a 70px button and a 6px gap, the inset becomes 84 and that button's
            // left edge is the bar width minus 84.
            inset += b.Width + Ui.Dp(this, 6);
            b.Location = new(_bar.Width - inset, (_barHeight - b.Height) / 2);
        }
        var apptLeft = _title.Right + Ui.Dp(this, 24);

        var gap = Ui.Dp(this, 16);
        // The alert line is never given less than 80 device-independent pixels, however narrow the
        // bar is.
        var space = Math.Max(Ui.Dp(this, 80),
            _bar.Width - inset - gap - apptLeft);
        // AutoSize is switched off so the width set here holds; AutoEllipsis then cuts off text
        // that is too long.
        _appt.AutoSize = false;
        // The width is the measured text plus 8 of padding, capped at the space left between the
        // title and the buttons.
        _appt.Size = new(Math.Min(space, TextRenderer.MeasureText(_appt.Text, _appt.Font).Width + Ui.Dp(this, 8)),
                         _appt.Font.Height + Ui.Dp(this, 4));
        _appt.Location = new(apptLeft, (_barHeight - _appt.Height) / 2);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Layout can run from the constructor before the sign-in panel exists.
        if (_signIn is not null) LayOut();
    }

#if !MONO // Mono's Form has no OnDpiChanged to override, and never changes DPI.
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        // The buttons' widths and the curtain's placement are device
        // pixels measured then; re-measure at the new scale.
        MeasureBar();
        // The sign-in card may not exist yet if the DPI changes during construction.
        _signIn?.LayOutCard();
        SizeCurtain();
        LayOut();
    }
#endif

    /// <summary>
    /// Bar on top, page below, sized by hand. The sign-in card and the
    /// curtain are sized children of the body and take the page's bounds.
    /// </summary>
    private void LayOut()
    {
        if (_signIn is null) return;            // a sized child asked first
        var w = ClientSize.Width;
        var h = ClientSize.Height;

        // The bar keeps its measured height even while hidden; only the body's top moves, to 0 in
        // full screen.
        var shown = _barShown ? _barHeight : 0;
        _bar.Bounds = new(0, 0, w, _barHeight);
        _bar.Visible = _barShown;
        LayOutBar();

        // Everything below the top bar.
        _body.Bounds = new(0, shown, w, Math.Max(0, h - shown));

        var content = _body.ClientRectangle;
        _web.Bounds = content;
        // The page, the curtain and the sign-in card all share the same bounds; z-order decides
        // which one shows.
        _curtain.Bounds = content;
        _signIn.Bounds = content;
    }

    // ------------------------------------------------------------------
    // Cover screen: the till hides until it can actually show something
    // ------------------------------------------------------------------

    private void BuildCurtain()
    {
        _curtain.BackColor = _back;
        _curtainText.Text = "Opening the till…";
        _curtainText.ForeColor = _fore;
        _curtainText.Font = new Font("Segoe UI", 12f);
        _curtainText.AutoSize = true;
        _curtain.Controls.Add(_curtainText);

        _retry.Text = "Try again";
        _retry.Visible = false;
        _retry.FlatStyle = FlatStyle.Flat;
        _retry.BackColor = _accent;
        _retry.ForeColor = Light ? Color.White : Color.FromArgb(0x12, 0x0E, 0x06);
        _retry.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        _retry.Cursor = Cursors.Hand;
        _retry.FlatAppearance.BorderSize = 0;
        _retry.Click += (_, _) => { ShowCurtain("Reconnecting…", showRetry: false); GoHome(); };
        _curtain.Controls.Add(_retry);

        _curtain.Resize += (_, _) => CentreCurtain();
        SizeCurtain();
        CentreCurtain();
    }

    private void ShowCurtain(string text, bool showRetry)
    {
        _curtainText.Text = text;
        _curtainText.AutoSize = true;
        _retry.Visible = showRetry;
        _curtain.Visible = true;
        _curtain.BringToFront();
        CentreCurtain();
    }

    private void HideCurtain() => _curtain.Visible = false;

    private void SizeCurtain() => Ui.SizeToText(_retry, 40, 20);

    private void CentreCurtain()
    {
        // The text sits 40 device-independent pixels above the centre, and the retry button 10
        // below it.
        _curtainText.Location = new((_curtain.Width - _curtainText.PreferredWidth) / 2,
                                _curtain.Height / 2 - Ui.Dp(this, 40));
        _retry.Location = new((_curtain.Width - _retry.Width) / 2,
                              _curtain.Height / 2 + Ui.Dp(this, 10));
    }

    // ------------------------------------------------------------------
    // Loading
    // ------------------------------------------------------------------

    private async Task StartAsync(bool startedByWindows)
    {
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(null, Store.WebViewDir);
            _env = env;
            await _web.EnsureCoreWebView2Async(env);
            await _signIn.InitAsync(env);
            _receipts = new ReceiptPrint(this, env);
            FindReceiptPrinter(announce: true);
        }
        catch (Exception ex)
        {
            ShowCurtain("This PC is missing the Microsoft Edge WebView2 runtime.\r\n\r\n"
                      + "Install it from microsoft.com/edge/webview2 and open the till again.\r\n\r\n" + ex.Message,
                      showRetry: false);
            return;
        }

        var core = _web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = true;
        // The suffix goes on every request the till makes.
        core.Settings.UserAgent = core.Settings.UserAgent + " MelmeLio/1.0";

        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.NewWindowRequested += OnNewWindow;
        core.ProcessFailed += (_, _) => ShowCurtain("The till page stopped responding.", showRetry: true);
        // The page can put itself full screen (the calendar's own
        // full-screen button); the window follows it in and out.
        core.ContainsFullScreenElementChanged += (_, _) => OnPageFullScreen(core.ContainsFullScreenElement);

        // The stored zoom is clamped again here, because the preferences file may hold any number.
        _web.ZoomFactor = Math.Clamp(_prefs.Zoom, 50, 200) / 100.0;
        core.WebMessageReceived += OnWebMessage;

        // Every page the till loads knows it is in the till.
        await core.AddScriptToExecuteOnDocumentCreatedAsync("window.MFA_POS_APP = 1;");

        // One injected script for the keys WebView2 keeps to itself (Esc,
        // F11, F5, zoom) and for the alert cards. No network, and pos.js
        // is not touched.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(@"(function () {
    /* 1.0.5. Dana: ""i cant press esc to go back to normal"". WebView2
       does not give Esc its browser meaning, so it is done here:
       - the calendar's full screen: Esc leaves it, always;
       - the app's own full screen (F11): Esc leaves it too, but only
         when nothing was open for Esc to close first - the till's own
         Esc shuts an open sheet (pos.js), and one press must not do
         both. Looked at BEFORE the page's handler runs (capture), and
         acted on after it (bubble), unless the page claimed the key. */
    var escFree = false;
    function pageFull() { return !!(document.fullscreenElement || document.webkitFullscreenElement); }
    function exitPage() { try { (document.exitFullscreen || document.webkitExitFullscreen).call(document); } catch (err) {} }
    addEventListener('keydown', function (e) {
        if (e.key !== 'Escape') return;
        escFree = false;
        if (pageFull()) { exitPage(); return; }
        escFree = !document.querySelector('.pos-sheet.is-open, dialog[open], [aria-modal=""true""]');
    }, true);
    addEventListener('keydown', function (e) {
        if (e.key !== 'Escape' || !escFree || e.defaultPrevented) return;
        escFree = false;
        try { window.chrome.webview.postMessage('pos:unfull'); } catch (err) {}
    }, false);

    addEventListener('keydown', function (e) {
        var m = null;
        /* 1.0.4. While the page has something in full screen (the
           calendar's own full-screen button), F11 leaves THAT, the way
           it does in a browser - it must not switch the app's full
           screen on underneath, which then outlived the calendar. */
        if (e.key === 'F11' && (document.fullscreenElement || document.webkitFullscreenElement)) {
            e.preventDefault();
            try { (document.exitFullscreen || document.webkitExitFullscreen).call(document); } catch (err) {}
            return;
        }
        if (e.key === 'F11') m = 'full';
        else if (e.key === 'F5' && !e.ctrlKey) m = 'reload';
        else if (e.ctrlKey && e.shiftKey && (e.key === 'S' || e.key === 's')) m = 'settings';
        else if (e.ctrlKey && e.key === 'Home') m = 'home';
        /* A till screen is whatever the salon already owns, so being
           able to shrink the page until the whole layout fits matters
           more here than on a desktop. */
        else if (e.ctrlKey && (e.key === '-' || e.key === '_')) m = 'zoom-';
        else if (e.ctrlKey && (e.key === '=' || e.key === '+')) m = 'zoom+';
        else if (e.ctrlKey && e.key === '0') m = 'zoom0';
        if (!m) return;
        e.preventDefault();
        try { window.chrome.webview.postMessage('pos:' + m); } catch (err) {}
    }, true);

    /* NEW APPOINTMENT (1.0.2). The till already polls for new online
       bookings and draws a gold card per booking in #posNewAppts
       (pos.js, watchBookings). This only WATCHES those cards - no
       second poll - and tells the app, so the bar can say it and the
       taskbar can flash when the till is minimised or behind. */
    (function () {
        var seen = new WeakSet(), lastA = '', lastP = '', queued = false;
        function post(m) { try { window.chrome.webview.postMessage(m); } catch (e) {} }
        function txt(n) { return (n && n.textContent || '').replace(/\s+/g, ' ').trim(); }
        /* 1.0.4. The same corner also holds the green ""Ready to pay""
           cards (the door tablet's Payment button, pos.js payCard).
           1.0.3 called those ""New appointment"" and ran the prices
           together, so each card is now told apart by its first line;
           anything else that lands there later is left alone. */
        function kind(el) {
            var h = txt(el.children[0]).toLowerCase();
            return h.indexOf('new appointment') === 0 ? 'appt'
                 : h.indexOf('ready to pay') === 0 ? 'pay' : '';
        }
        function scan() {
            queued = false;
            var s = document.getElementById('posNewAppts');
            var kids = s ? Array.prototype.slice.call(s.children) : [];
            var nA = 0, nP = 0, topA = '', topP = '';
            kids.forEach(function (el) {
                var k = kind(el);
                if (!k) return;
                var ln = line(el, k);
                /* pos.js puts the newest card first: the first one of
                   each kind is the one the bar describes. */
                if (k === 'appt') { if (!nA++) topA = ln; }
                else { if (!nP++) topP = ln; }
                if (seen.has(el)) return;
                seen.add(el);
                post('pos:' + k + ':' + JSON.stringify({ line: ln }));
            });
            var a = nA + '|' + topA, p = nP + '|' + topP;
            if (a !== lastA) { lastA = a; post('pos:appts:' + JSON.stringify({ n: nA, line: topA })); }
            if (p !== lastP) { lastP = p; post('pos:pays:'  + JSON.stringify({ n: nP, line: topP })); }
        }
        function line(el, k) {
            var d = el.children;
            if (k === 'appt') {
                return [txt(d[1]), txt(d[2]), txt(d[3])].filter(Boolean).join(' · ');
            }
            /* The first button carries what is owed: ""Check out
               together $72.00"" or ""Check out $42.00"". No visit found
               leaves only ""Open checkout"" - no amount. */
            var b = el.querySelector('button[data-a=""merge""], button[data-a=""charge""]');
            var amt = (txt(b).match(/\$[\d,]+(\.\d\d)?/) || [''])[0];
            return [txt(d[1]) || 'A customer', amt].filter(Boolean).join(' · ');
        }
        /* setTimeout, not requestAnimationFrame: a minimised till does
           not paint, so rAF never fires - exactly when the alert
           matters most. Timers still run (throttled) when hidden. */
        new MutationObserver(function () {
            if (!queued) { queued = true; setTimeout(scan, 50); }
        }).observe(document, { childList: true, subtree: true });
    })();
})();");

        // Full screen is applied after the handlers are attached, and before the first navigation.
        if (_prefs.FullScreen) ApplyFullScreen(true);

        WriteDiagnostics();
        // A till that was never set up opens its set-up first; Cancel leaves that for later.
        if (!_prefs.Configured) OpenSettings(firstRun: true);
        // The start-up question is asked only on a start made by hand, and only before anything
        // has been configured.
        _askAboutStartup = !_prefs.Configured && !startedByWindows;

        GoHome();
    }

    /// <summary>
    /// Writes the layout's numbers to layout.txt, so the bar and the page
    /// can be checked after the fact.
    /// </summary>
    private void WriteDiagnostics()
    {
        try
        {
            var rowNeeded = 0;
            foreach (Control c in _bar.Controls)
                rowNeeded = Math.Max(rowNeeded, c.Bottom);
            // "yes" only when both the body's top and the bar's height reach the lowest bar
            // control's bottom edge.
            var reserved = _barShown
                ? (_body.Top >= rowNeeded && _bar.Height >= rowNeeded ? "yes" : $"NO - the bar needs {rowNeeded}px and the page starts at {_body.Top}")
                : "yes (hidden)";
            System.IO.File.WriteAllLines(System.IO.Path.Combine(Store.Dir, "layout.txt"),
            [
                $"window      {Width}x{Height} ({WindowState})",
                $"client      {ClientSize.Width}x{ClientSize.Height}",
                $"dpi         {this.DeviceDpi} ({this.DeviceDpi * 100 / 96}%)",
                $"bar         top={_bar.Top} height={_bar.Height} shown={_barShown}",
                $"bar needs   {rowNeeded}px for its buttons",
                $"body        top={_body.Top} height={_body.Height}",
                $"web         top={_web.Top} height={_web.Height}",
                $"card        {_signIn.Width}x{_signIn.Height}",
                $"zoom        {_prefs.Zoom}%",
                "reserved    " + reserved,
            ]);
        }
        catch
        {
            // never held up by a failed write
        }
    }

    private void GoHome()
    {
        // Going home gives the saved sign-in one fresh try.
        _loginTries = 0;
        // The till always opens on its own screen, not on whatever page was
        // showing before (a report, a sign-in page).
        try { _web.CoreWebView2?.Navigate(_cfg.StartUri.ToString()); }
        catch { ShowCurtain("Could not reach " + _cfg.BaseUrl, showRetry: true); }
    }

    // ------------------------------------------------------------------
    // Navigation policy
    //
    // Kiosk ON : the till stays inside the POS path it started on. Anything
    //            outside it (the dashboard, settings, another artist's till)
    //            is cancelled; external links open in the browser.
    // Kiosk OFF: the till browses the whole site. Nothing is cancelled.
    //            External links still open in the browser.
    // ------------------------------------------------------------------

    private void OnNavigationStarting(object? _, CoreWebView2NavigationStartingEventArgs e)
    {
        // With kiosk mode off, nothing is cancelled here at all.
        if (!_prefs.Kiosk) return;

        // Addresses that cannot be parsed, and about:, data: and blob: addresses, are let through;
        // they carry no host to check.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;
        if (uri.Scheme is "about" or "data" or "blob") return;
        if (_cfg.IsAllowed(uri)) return;

        e.Cancel = true;
        // The navigation is cancelled even when OpenExternally does nothing, which it does for
        // anything but http and https.
        OpenExternally(uri);
    }

    private async void OnNewWindow(object? _, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // A blank pop-up is allowed into a pop-up window, where the page can fill it in itself.
        var blank = string.IsNullOrEmpty(e.Uri) || e.Uri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase);
        Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri);

        // Addresses that cannot be parsed are refused; only allowed ones stay in the app.
        if (!blank && (uri is null || !_cfg.IsAllowed(uri)))
        {
            e.Handled = true;
            if (uri is not null) OpenExternally(uri);
            return;
        }

        // A pop-up onto the login page is folded into the main view, where
        // every other sign-in already happens.
        if (uri is not null && !blank && uri.AbsolutePath.StartsWith(_cfg.LoginPath, StringComparison.OrdinalIgnoreCase))
        {
            e.Handled = true;
            _web.CoreWebView2?.Navigate(e.Uri);
            return;
        }

        // The deferral holds the request open across the awaits below. NewWindow has to be set
        // before it completes, and the finally block always completes it so the request is never
        // left hanging.
        var deferral = e.GetDeferral();
        try
        {
            if (_env is null) throw new InvalidOperationException("no environment");

            var window = new PopupForm(_cfg, _back, () => _prefs.Kiosk);
            window.Show(this);

            // The pop-up's view is built on the till's own environment before its CoreWebView2 is
            // handed over as NewWindow.
            await window.Web.EnsureCoreWebView2Async(_env);
            window.Wire();
            e.NewWindow = window.Web.CoreWebView2;
            e.Handled = true;
        }
        catch
        {
            // No pop-up could be made: the address opens in the till itself.
            e.Handled = true;
            // When a blank pop-up cannot be made, it is simply swallowed; there is no address to
            // open in the till.
            if (!blank) _web.CoreWebView2?.Navigate(e.Uri);
        }
        finally
        {
            deferral.Complete();
        }
    }

    internal static void OpenExternally(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true }); }
        catch { /* no browser registered - nothing useful to do */ }
    }

    // ------------------------------------------------------------------
    // Page finished loading: decide what the user sees
    // ------------------------------------------------------------------

    private async void OnNavigationCompleted(object? _, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            // A navigation the kiosk cancelled, or one a newer navigation replaced, leaves the page that shows as it
            // is; under the curtain there is nothing else to show, so the error and "Try again" still do.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled && !_curtain.Visible) return;
            var offline = e.WebErrorStatus is CoreWebView2WebErrorStatus.Disconnected
                                           or CoreWebView2WebErrorStatus.CannotConnect
                                           or CoreWebView2WebErrorStatus.HostNameNotResolved;
            ShowCurtain(
                offline ? "No connection to " + _cfg.BaseUrl + ".\r\nCheck the internet and try again."
                        : "The page did not load (" + e.WebErrorStatus + ").",
                showRetry: true);
            return;
        }

        var url = _web.CoreWebView2?.Source ?? "";

        if (IsLoginPage(url))
        {
            await OnReachedLoginPage();
            return;
        }

        // Signed in and on the till. A sign-in by hand has worked, so the next login page is not its refusal.
        _loginTries = 0;
        _manualAttempt = false;
        // Typed details are written only now, after a page past the login page has loaded, so a
        // rejected password is never stored.
        var pending = _pendingSave;
        if (pending is not null)
        {
            try { Store.SaveSignIn(pending); } catch { /* saving a login is best-effort */ }
            _pendingSave = null;
        }
        _signIn.Visible = false;

        AskAboutStartupOnce();

        // Logging in lands on the dashboard. Send the till to its own page
        // once; after that it stays wherever kiosk mode lets it go.
        bool atPage = IsStartPath(url);
        // Only one redirect per sign-in. If the start page itself lands somewhere else, the till
        // stays there instead of redirecting in a loop.
        if (!atPage && !_sentToTill)
        {
            _sentToTill = true;
            ShowCurtain("Opening the till…", showRetry: false);
            _web.CoreWebView2?.Navigate(_cfg.StartUri.ToString());
            return;
        }

        HideCurtain();
    }

    /// <summary>What the server's own message says, if there is one.</summary>
    private async Task<string> ReadSiteError()
    {
        try
        {
            var raw = await _web.CoreWebView2.ExecuteScriptAsync(
                "(function(){var e=document.querySelector('.err');return e ? e.innerText.replace(/\\s+/g,' ').trim() : '';})()");
            // No .err element gives an empty string, which callers read as "no server message".
            return JsonSerializer.Deserialize<string>(raw)?.Trim() ?? "";
        }
        catch { return ""; }
    }

    private async Task OnReachedLoginPage()
    {
        // Reaching the login page re-arms the one-off redirect, so the next successful sign-in is
        // sent to the till page again.
        _sentToTill = false;

        var siteError = await ReadSiteError();

        // A rejected manual sign-in goes straight back to the card. The saved details are not
        // tried on top of it.
        if (_manualAttempt)
        {
            _manualAttempt = false;
            // The password field is cleared, and the attempt is no longer held for saving.
            _pendingSave = null;           // the sign-in was not good enough to keep
            _signIn.ClearPassword();
            ShowSignIn(siteError.Length > 0 ? siteError : "That sign-in was not accepted. Please try again.");
            return;
        }

        var saved = _prefs.AutoSignIn ? Store.LoadSignIn() : null;
        bool haveSaved = saved is not null
                && saved.Identifier.Length > 0
                && saved.Password.Length > 0;

        // The saved details are used only when auto sign-in is on and both the identifier and the
        // password are non-empty.
        if (haveSaved && _loginTries < MaxLoginTries)
        {
            _loginTries++;
            ShowCurtain("Signing in…", showRetry: false);
            var filled = await Fill(saved!.Identifier, saved.Password, saved.Method);
            // Any answer other than "ok" (no form, no fields, a script error, or a view that has
            // gone) means the form was not submitted.
            if (filled != "ok") ShowSignIn("The sign-in page has changed and could not be filled in automatically.");
            return;
        }

        // Last attempt with the saved sign-in failed, or none was saved.
        ShowSignIn(_loginTries > 0
                 ? siteError.Length > 0 ? siteError + " The saved sign-in needs updating."
                                        : "The saved sign-in was not accepted. Please sign in again."
                 : siteError);
    }

    /// <summary>
    /// Asked once, after the first sign-in that actually works - never
    /// before that, and never again afterwards.
    /// </summary>
    private void AskAboutStartupOnce()
    {
        if (!_askAboutStartup) return;
        _askAboutStartup = false;

        // Remember that the question has been put, so it is not put a
        // second time.
        _prefs.Configured = true;
        Store.SavePrefs(_prefs);

        // If auto-start is already on, nothing is asked, but Configured is still saved above, so
        // the question never comes up again.
        if (AutoStart.Enabled) return;

        if (MessageBox.Show(this,
                "Open this till automatically when Windows starts?\r\n\r\n"
              + "You can change this any time in Settings, or in\r\n"
              + "Task Manager → Start-up apps.",
                _cfg.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            var err = AutoStart.Set(true);
            if (err is not null)
                MessageBox.Show(this, "Windows would not let the start-up entry be added.\r\n\r\n" + err,
                    _cfg.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ShowSignIn(string error)
    {
        HideCurtain();
        var saved = Store.LoadSignIn();
        // The remember box always starts ticked; the method falls back to "username" when nothing
        // is saved.
        _signIn.Prefill(saved?.Identifier ?? "", saved?.Method ?? "username", keep: true);
        _signIn.Visible = true;
        _signIn.BringToFront();
        _bar.BringToFront();
        _signIn.ShowError(error);
        _signIn.FocusFirstEmpty();
    }

    private async void OnSignInRequested(string identifier, string password, string method, bool keep)
    {
        _manualAttempt = true;
        _loginTries = 0;
        _pendingSave = keep ? new Store.SignIn { Identifier = identifier, Password = password, Method = method } : null;
        // Unticking "keep" removes the stored sign-in at once, before the server has answered.
        if (!keep) Store.ForgetSignIn();

        var filled = await Fill(identifier, password, method);
        if (filled != "ok")
        {
            _manualAttempt = false;
            _signIn.ShowError("The sign-in page could not be filled in. Reload and try again.");
        }
    }

    /// <summary>
    /// Trailing slashes are ignored on both sides, and the match is on the end of the path. With a
    /// LoginPath of "/login/", a path of "/artist/login" counts as the login page. Only the portal's own
    /// host counts: the saved sign-in is never filled into another site's form (kiosk off).
    /// </summary>
    private bool IsLoginPage(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && _cfg.IsAllowed(uri)
        && uri.AbsolutePath.TrimEnd('/').EndsWith(_cfg.LoginPath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike IsLoginPage, this is an exact match on the whole path once trailing slashes are
    /// removed.
    /// </summary>
    private bool IsStartPath(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.AbsolutePath.TrimEnd('/').Equals(_cfg.StartPath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fills the page's own sign-in form and submits it.
    /// </summary>
    private async Task<string> Fill(string identifier, string password, string method)
    {
        // Any method other than "email" (in any case) uses the username radio.
        var methodId = method.Equals("email", StringComparison.OrdinalIgnoreCase)
            ? "method_email"
            : "method_username";

        // Each value goes into the script as a JSON string literal, so quotes, backslashes or line
        // breaks in a password stay inside the string and cannot end it early.
        var script = $@"(function () {{
    try {{
        var f = document.querySelector('form[action$=""/login""]')
             || document.querySelector('form[method=""POST""]');
        if (!f) return 'noform';
        var id = f.querySelector('#identifier') || f.querySelector('[name=""identifier""]');
        var pw = f.querySelector('#password')   || f.querySelector('[name=""password""]');
        if (!id || !pw) return 'nofields';

        /* The page's own script rewrites this field when the method
           changes - label, type and placeholder - so the radio has to
           be clicked BEFORE anything is typed into it. */
        var m = document.getElementById({JsonSerializer.Serialize(methodId)});
        if (m && !m.checked) m.click();

        function set(el, v) {{
            var d = Object.getOwnPropertyDescriptor(el.constructor.prototype, 'value');
            if (d && d.set) d.set.call(el, v); else el.value = v;
            el.dispatchEvent(new Event('input',  {{ bubbles: true }}));
            el.dispatchEvent(new Event('change', {{ bubbles: true }}));
        }}
        set(id, {JsonSerializer.Serialize(identifier)});
        set(pw, {JsonSerializer.Serialize(password)});

        var r = f.querySelector('input[name=""remember""]');
        if (r && !r.checked) r.click();

        var b = f.querySelector('button[type=""submit""]') || f.querySelector('[type=""submit""]');
        if (b) b.click(); else f.submit();
        return 'ok';
    }} catch (e) {{ return 'err'; }}
}})()";

        try
        {
            var raw = await _web.CoreWebView2.ExecuteScriptAsync(script);
            // ExecuteScriptAsync returns the result as JSON, so deserialising gives the bare
            // string. A null result becomes "bad", and a view that throws becomes "gone".
            return JsonSerializer.Deserialize<string>(raw) ?? "bad";
        }
        catch { return "gone"; }
    }

    /// <summary>
    /// What the injected script says: alert cards, keys, receipts and the drawer.
    /// </summary>
    private void OnWebMessage(object? _, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string msg;
        // This throws when the page posted something other than a string; such messages are
        // ignored.
        try { msg = e.TryGetWebMessageAsString(); }
        catch { return; }
        // Cards, receipts, sales and the drawer are the portal's to announce; another site's page (kiosk off)
        // is not heard. The keys below are the person's own on any page.
        var fromPortal = Uri.TryCreate(e.Source, UriKind.Absolute, out var source) && _cfg.IsAllowed(source);

        (string prefix, Action<JsonElement> act)[] withData =
        {
            ("pos:appt:",  r => Alert("New appointment", Str(r, "line"))),
            ("pos:pay:",   r => Alert("Ready to pay", Str(r, "line"))),
            ("pos:appts:", r => { _apptN = Int(r, "n"); _apptLine = Str(r, "line"); ShowAlertLine(); }),
            ("pos:pays:",  r => { _payN = Int(r, "n"); _payLine = Str(r, "line"); ShowAlertLine(); }),
            ("pos:print:", r => _ = PrintReceipt(Str(r, "url"), sayIt: true)),
            ("pos:sold:",  r => Sold(r)),
        };
        foreach (var (prefix, act) in withData)
        {
            // Each prefix ends in a colon, so "pos:appt:" never matches a "pos:appts:" message
            // (after "pos:appt" comes "s", not ":"). The order of the table therefore does not
            // matter, and the comparison is ordinal.
            if (!msg.StartsWith(prefix, StringComparison.Ordinal)) continue;
            if (!fromPortal) return;

            JsonElement root;
            try
            {
                // A known prefix with unreadable JSON drops the whole message; it is not tried
                // against the other prefixes or the plain keys.
                using var doc = JsonDocument.Parse(msg.Substring(prefix.Length));
                // Clone copies the element out of the document; the document is disposed at the
                // end of this block and its elements cannot be used after that.
                root = doc.RootElement.Clone();
            }
            catch { return; }
            // Queued with BeginInvoke rather than run inside the WebView2 event, so the work
            // starts after this handler has returned.
            BeginInvoke(new Action(() => act(root)));
            return;
        }

        // The remaining messages have no data and must match exactly. Anything unknown is ignored.
        switch (msg)
        {
            case "pos:full":
                BeginInvoke(new Action(ToggleFullScreen));
                break;
            case "pos:unfull":
                BeginInvoke(new Action(() =>
                {
                    // Only a borderless window that the page did not put there is restored. While
                    // the page holds full screen, its own change event brings the window back
                    // through OnPageFullScreen.
                    if (FormBorderStyle == FormBorderStyle.None && !_pageFull) ToggleFullScreen();
                }));
                break;
            case "pos:reload":
                BeginInvoke(new Action(() => _web.CoreWebView2?.Reload()));
                break;
            case "pos:settings":
                BeginInvoke(new Action(() => OpenSettings()));
                break;
            case "pos:home":
                BeginInvoke(new Action(GoHome));
                break;
            case "pos:zoom-":
                BeginInvoke(new Action(() => Zoom(-10)));
                break;
            case "pos:zoom+":
                BeginInvoke(new Action(() => Zoom(10)));
                break;
            case "pos:zoom0":
                BeginInvoke(new Action(() => Zoom(0)));
                break;
            case "pos:drawer" when fromPortal:
                BeginInvoke(new Action(() => OpenDrawer(true)));
                break;
        }
    }

    // ------------------------------------------------------------------
    // Alerts, receipt printing and the drawer (1.0.2)
    // ------------------------------------------------------------------

    /// <summary>Picks the receipt printer if none is chosen yet.</summary>
    private void FindReceiptPrinter(bool announce)
    {
        // A printer already chosen in settings is never replaced by a guess.
        if (!string.IsNullOrWhiteSpace(_prefs.ReceiptPrinter)) return; // never overwrite a choice
        var found = ReceiptPrinter.Guess();
        if (found is null) return;
        _prefs.ReceiptPrinter = found;
        Store.SavePrefs(_prefs);
        if (announce) Flash("Receipt printer found: " + found);
    }

    /// <summary>
    /// Prints the receipt the page just announced on the chosen receipt
    /// printer. Only receipts from the till's own host, over https.
    /// </summary>
    private async Task PrintReceipt(string? url, bool sayIt)
    {
        if (string.IsNullOrWhiteSpace(url) || _receipts is null) return;
        // Only an absolute https address on the same host as BaseUrl is printed. Anything else is
        // dropped without a message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
         || uri.Scheme != Uri.UriSchemeHttps
         || !string.Equals(uri.Host, new Uri(_cfg.BaseUrl).Host, StringComparison.OrdinalIgnoreCase))
            return;

        // The search runs again here, so a printer plugged in after start-up is still picked up.
        FindReceiptPrinter(announce: false);
        if (string.IsNullOrWhiteSpace(_prefs.ReceiptPrinter))
        {
            Flash("No receipt printer yet - plug in the MUNBYN, then Settings (Ctrl+Shift+S)");
            return;
        }

        // Any paper width other than 58 is treated as 80.
        var paper = _prefs.ReceiptPaper == 58 ? 58 : 80;
        // '&' when the receipt address already has a query of its own.
        var doc = url + (url.Contains('?') ? "&" : "?") + "print=" + paper;
        var err = await _receipts.PrintAsync(_prefs.ReceiptPrinter!, paper, url: doc);
        if (err is not null) Flash(err);
        else if (sayIt) Flash("Receipt printed");
    }

    /// <summary>
    /// Settings' own test print - the same route the receipts take, so a
    /// good test answers "will the till's receipts print?"
    /// </summary>
    private async Task<string?> TestPrint(string printer, int paper)
    {
        if (_receipts is null) return "The till is still starting.";

        var url = _cfg.BaseUrl.TrimEnd('/') + "/artist/receipt-test?print=" + paper;
        var err = await _receipts.PrintAsync(printer, paper, url: url);

        // A page that would not load is not a printer answer: the local
        // sample is printed instead.
        if (err is ReceiptPrint.NotAReceipt
                || err?.StartsWith("The receipt would not load") == true
                || err?.StartsWith("The receipt took too long") == true)
            err = await _receipts.PrintAsync(printer, paper,
                html: ReceiptPrint.TestPage(_cfg.BusinessName, printer, paper));
        return err;
    }

    /// <summary>
    /// Only the page knows it is a cash sale, so it announces it and
    /// whether a receipt should print (pos.js); the settings pick what
    /// the till does with it.
    /// </summary>
    private void Sold(JsonElement r)
    {
        // The drawer opens only when "cash" is the JSON value true; a string "true" does not
        // count. Printing is decided separately, so a cash sale can open the drawer and print, or
        // do either alone.
        if (r.TryGetProperty("cash", out var cash) && cash.ValueKind == JsonValueKind.True && _prefs.DrawerOnCash)
            OpenDrawer(false);

        if (_prefs.AutoPrint)
            _ = PrintReceipt(Str(r, "url"), sayIt: false);
    }

    /// <summary>Opens the cash drawer through the receipt printer.</summary>
    private void OpenDrawer(bool sayIt)
    {
        FindReceiptPrinter(announce: false);
        if (string.IsNullOrWhiteSpace(_prefs.ReceiptPrinter))
        {
            if (sayIt) Flash("No receipt printer, so no drawer to open");
            return;
        }

        var err = ReceiptPrinter.OpenDrawer(_prefs.ReceiptPrinter);
        if (err is not null) Flash(err);
        else if (sayIt) Flash("Drawer opened");
    }

    private void Zoom(int delta)
    {
        // Zoom(0) resets to 100. Steps are clamped to 50–200, so 200 plus 10 stays 200, and 50
        // minus 10 stays 50.
        _prefs.Zoom = delta == 0 ? 100 : Math.Clamp(_prefs.Zoom + delta, 50, 200);
        _web.ZoomFactor = _prefs.Zoom / 100.0;
        Store.SavePrefs(_prefs);
        Flash(_prefs.Zoom + "%");
    }

    /// <summary>
    /// A missing property, or one that is not a string, gives an empty string.
    /// </summary>
    private static string Str(JsonElement r, string name)
        => r.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "";

    /// <summary>
    /// A missing property, a non-integer, or a number outside the int range gives 0.
    /// </summary>
    private static int Int(JsonElement r, string name)
        => r.TryGetProperty(name, out var p) && p.TryGetInt32(out var v) ? v : 0;

    /// <summary>
    /// What the bar says: the most recent new booking and the most recent
    /// payment, each labelled. Reads only the page's own counts.
    /// </summary>
    private void ShowAlertLine()
    {
        var parts = new List<string>();
        // With three bookings, this reads "3 new appointments · latest: " followed by the newest
        // card's line.
        if (_apptN > 0) parts.Add(_apptN == 1 ? "New appointment · " + _apptLine
                                                : $"{_apptN} new appointments · latest: {_apptLine}");
        if (_payN  > 0) parts.Add(_payN  == 1 ? "Ready to pay · " + _payLine
                                                : $"{_payN} ready to pay · latest: {_payLine}");
        // The line disappears only once both counts are back to zero.
        if (parts.Count == 0) { _appt.Visible = false; return; }

        _appt.Text = "●  " + string.Join("     ●  ", parts);
        _appt.Visible = true;
        _appt.BringToFront();
        LayOutBar();
    }

    /// <summary>A new card on the till: flash and notify when nobody is looking, and log it.</summary>
    private void Alert(string title, string line)
    {
        // Flash the taskbar and raise a notification whenever the till is
        // not the one someone is looking at. The count in the bar handles it
        // when the till is already in front.
        bool away = !ContainsFocus || WindowState == FormWindowState.Minimized;
        if (away)
        {
            FlashTaskbar();
            Notify(title, line);
        }

        // Written down as well, so afterwards it can be seen whether a
        // booking was flashed and missed or never happened at all.
        try
        {
            var log = System.IO.Path.Combine(Store.Dir, "alerts.log");
            // Times are local time, one line per alert.
            System.IO.File.AppendAllText(log,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {(away ? "flashed+notified" : "in front")}  {title} · {line}{Environment.NewLine}");
        }
        catch
        {
            // Never let a log line take the till down.
        }
    }

    private void BringTillForward()
    {
        // A minimised till always comes back maximised, whatever state it was in before.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Maximized;
        Activate();
        _web.Focus();
    }

    /// <summary>
    /// A Windows notification from the tray icon; clicking it brings the
    /// till forward.
    /// </summary>
    private void Notify(string title, string text)
    {
        try
        {
            // The tray icon is made on the first alert and stays in the tray until the form
            // closes.
            if (_tray is null)
            {
                _tray = new NotifyIcon
                {
                    Icon = Icon ?? SystemIcons.Application,
                    Text = _cfg.Title,
                };
                _tray.BalloonTipClicked += (_, _) => BringTillForward();
                _tray.Click += (_, _) => BringTillForward();
            }
            _tray.Visible = true;
            // Pay lines are never empty, because a card without a name reads "A customer", so the
            // fallback text only ever applies to bookings.
            _tray.ShowBalloonTip(10000, title,
                text.Length > 0 ? text : "A new booking just came in.", ToolTipIcon.Info);
        }
        catch
        {
            // Never let an alert take the till down.
        }
    }

    /// <summary>Flashes the taskbar entry until the till is brought forward.</summary>
    private void FlashTaskbar()
    {
        try
        {
            // FLASHW_ALL flashes both the caption and the taskbar button. FLASHW_TIMERNOFG keeps
            // flashing until the window comes to the foreground. Zero count and zero timeout mean
            // no fixed number of flashes and the default rate.
            const uint FLASHW_ALL = 0x3;
            const uint FLASHW_TIMERNOFG = 0xC;
            var info = new FLASHWINFO
            {
                cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<FLASHWINFO>(),
                hwnd = Handle,
                dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG,
                uCount = 0,
                dwTimeout = 0,
            };
            FlashWindowEx(ref info);
        }
        catch
        {
            // Never let the flash take the till down.
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The icon is hidden before it is disposed, so it does not stay behind in the notification
        // area.
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        base.OnFormClosed(e);
    }

    private void Flash(string text)
    {
        _flash.Text = text;
        _flash.Visible = true;
        _flash.BringToFront();
        // Stopping the timer before starting it again gives each new message its own full 1.5
        // seconds.
        _flashOff.Stop();
        _flashOff.Start();
    }

    // ------------------------------------------------------------------
    // Screen and windows
    // ------------------------------------------------------------------

    private void ToggleFullScreen()
    {
        // A deliberate toggle: the page's full screen is set aside.
        _pageFull = false;
        // A borderless window is the one sign of full screen, so toggling flips on that.
        ApplyFullScreen(FormBorderStyle != FormBorderStyle.None);
    }

    /// <summary>
    /// The page's own full screen takes the window full screen too, and
    /// leaving it puts the window back - unless the window was already
    /// full screen by its own toggle.
    /// </summary>
    private void OnPageFullScreen(bool on)
    {
        if (on)
        {
            if (FormBorderStyle == FormBorderStyle.None) return;   // own toggle already did it
            _pageFull = true;
            ApplyFullScreen(true, save: false);
        }
        else if (_pageFull)
        {
            _pageFull = false;
            ApplyFullScreen(false, save: false);
        }
    }

    private void ApplyFullScreen(bool on, bool save = true)
    {
        if (on)
        {
            // The state is captured before the border and state change below, so leaving full
            // screen restores what was there before it.
            _prevState = WindowState;
            FormBorderStyle = FormBorderStyle.None;
            // Windows maximises a borderless window to the area the
            // taskbar leaves it. Cycling the state makes Windows re-query
            // the monitor, and it lands on the whole screen.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
            // The bar is hidden in full screen, and LayOut then starts the page at the top of the
            // window.
            _barShown = false;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = _prevState;
            _barShown = true;
        }
        LayOut();
        // Full screen driven by the page is not saved, so it is not brought back on the next
        // start.
        if (save)
        {
            _prefs.FullScreen = on;
            Store.SavePrefs(_prefs);
        }
    }

    private void OpenSettings() => OpenSettings(firstRun: false);

    private void OpenSettings(bool firstRun)
    {
        using var dialog = new SettingsForm(_cfg, _prefs, firstRun, TestPrint, printer => ReceiptPrinter.OpenDrawer(printer));
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        _prefs = dialog.Prefs;
        _prefs.Configured = true;
        Store.SavePrefs(_prefs);

        _web.ZoomFactor = Math.Clamp(_prefs.Zoom, 50, 200) / 100.0;
        if (dialog.ShouldReload) GoHome();
    }

    /// <summary>
    /// The field order and sizes match the Win32 FLASHWINFO structure. hwnd is nint so the same
    /// layout holds in 32-bit and 64-bit processes.
    /// </summary>
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }
}
