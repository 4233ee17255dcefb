/*
 * A modal settings dialog that edits a copy of the till's preferences, the saved sign-in, the
 * receipt printer choice and the Windows start-up entry. The constructor creates the controls,
 * Build stacks them down a running `_y` cursor inside a scrolling content panel, LoadExisting
 * fills them from Prefs and Store, and SizeToContent fits the window around the result. Nothing is
 * written until Commit runs on Save. Commit copies the controls back into Prefs, saves or forgets
 * the sign-in through Store, rewrites the start-up entry if needed and closes with OK. The caller
 * then reads Prefs and ShouldReload.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PosShell;

/// <summary>
/// The till's configuration screen: preferences, the saved sign-in, the receipt
/// printer and the start-up entry.
/// </summary>
public sealed class SettingsForm : Form
{
    private readonly PosConfig _cfg;
    private readonly Color _back = Color.FromArgb(0x11, 0x11, 0x11);
    private readonly Color _panel = Color.FromArgb(0x1A, 0x1A, 0x1A);
    private readonly Color _fore = Color.FromArgb(0xF0, 0xED, 0xE5);
    private readonly Color _muted = Color.FromArgb(0xA0, 0x9B, 0x92);
    private readonly Color _accent;

    private readonly ComboBox _method;
    private readonly TextBox _identifier;
    private readonly TextBox _password;
    private readonly CheckBox _auto;
    private readonly CheckBox _startup;
    private readonly CheckBox _full;
    private readonly CheckBox _kiosk;
    private readonly NumericUpDown _zoom;
    private readonly Label _credState;
    /// <summary>
    /// Set only by the Forget button and read only in Commit, so the saved sign-in is not removed
    /// until Save is pressed.
    /// </summary>
    private bool _forget;

    // ── Receipt printer ─────────────────────────────────────────────────
    private readonly ComboBox _printer;
    private readonly ComboBox _paper;
    private readonly CheckBox _autoPrint;
    private readonly CheckBox _drawer;
    private readonly Label _printerState;
    /// <summary>
    /// Called with the printer name and paper width in millimetres. A null result is shown as
    /// success, and any other string is shown as the error.
    /// </summary>
    private readonly Func<string, int, Task<string?>>? _testPrint;
    /// <summary>
    /// Called with the chosen printer name. It follows the same convention: null means sent, and
    /// text is an error to display.
    /// </summary>
    private readonly Func<string?, string?>? _openDrawer;

    /// <summary>
    /// Always item 0 of the printer list. Chosen maps it to null, and Commit turns that into an
    /// empty ReceiptPrinter.
    /// </summary>
    private const string NoPrinter = "(no receipt printer)";

    public Store.Prefs Prefs { get; }
    /// <summary>
    /// Set when a sign-in is saved, or when "Sign out and clear this PC" is confirmed.
    /// </summary>
    public bool ShouldReload { get; private set; }

    public SettingsForm(PosConfig cfg, Store.Prefs prefs, bool firstRun,
        Func<string, int, Task<string?>>? testPrint = null,
        Func<string?, string?>? openDrawer = null)
    {
        _cfg = cfg;
        _testPrint = testPrint;
        _openDrawer = openDrawer;
        // A field-by-field copy, so that edits made on this form never touch the caller's prefs
        // object. The caller picks up the result from this property.
        Prefs = new Store.Prefs
        {
            AutoSignIn = prefs.AutoSignIn, FullScreen = prefs.FullScreen,
            Kiosk = prefs.Kiosk, Zoom = prefs.Zoom, Configured = prefs.Configured,
            ReceiptPrinter = prefs.ReceiptPrinter, ReceiptPaper = prefs.ReceiptPaper,
            AutoPrint = prefs.AutoPrint, DrawerOnCash = prefs.DrawerOnCash,
        };
        _accent = cfg.Color(cfg.Accent, Color.FromArgb(0xC9, 0xA4, 0x5C));

        Text = firstRun ? "Set up this till" : "Till settings";
        BackColor = _back;
        ForeColor = _fore;
        Font = new Font("Segoe UI", 9.5f);
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;

        // The body scrolls on a small screen while the buttons stay put below it.
        _content = new Panel();
        _content.AutoScroll = true;
        _footer = new Panel();
        _footer.BackColor = _back;
        Controls.Add(_content);
        Controls.Add(_footer);

        _method = new ComboBox();
        _identifier = new TextBox();
        _password = new TextBox { UseSystemPasswordChar = true };
        _auto = new CheckBox();
        _startup = new CheckBox();
        _full = new CheckBox();
        _kiosk = new CheckBox();
        _zoom = new NumericUpDown();
        _credState = new Label();
        _printer = new ComboBox();
        _paper = new ComboBox();
        _autoPrint = new CheckBox();
        _drawer = new CheckBox();
        _printerState = new Label();

        // The order matters. Build fills the combo boxes and sizes the footer. LoadExisting
        // selects items in those filled lists. SizeToContent needs the final `_y` and footer
        // height.
        Build(firstRun);
        LoadExisting();
        SizeToContent();
    }

    /// <summary>
    /// `_y` is the top of the next control to be placed in the content panel, and `_w` is the
    /// client width chosen in Build.
    /// </summary>
    private int _y, _w;
    private int Pad => Ui.Dp(this, 22);
    /// <summary>
    /// The width of a full-width field, with Pad on both sides.
    /// </summary>
    private int FieldWidth => _w - Pad * 2;
    private Button? _save, _cancel;
    private readonly Panel _content, _footer;

    private void SizeToContent()
    {
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
        var footer = _footer.Height;
        // The height is what the content needs plus a 12 gap and the footer, capped at the work
        // area less 90. Taking each Ui.Dp result as given: content ending at 900 with a 60 footer
        // wants 972, but an 800-high work area caps it at 710, so the content panel scrolls.
        var body = Math.Min(_y + Ui.Dp(this, 12) + footer, screen.Height - Ui.Dp(this, 90));
        ClientSize = new Size(_w, body);
        // ClientSize excludes the borders and title bar, so the outer size's extra is added back.
        // The minimum height is 360 or the body, whichever is smaller, so short forms can't be
        // dragged taller than needed as a minimum.
        MinimumSize = new Size(_w + (Width - ClientSize.Width), Math.Min(Ui.Dp(this, 360), body) + (Height - ClientSize.Height));
        LayOutPanels();
    }

    private void LayOutPanels()
    {
        var footer = _footer.Height;
        var width = ClientSize.Width;
        _footer.Bounds = new Rectangle(0, ClientSize.Height - footer, width, footer);
        // The content takes whatever the footer leaves. Max(0, …) stops a negative height when the
        // window is shorter than the footer.
        _content.Bounds = new Rectangle(0, 0, width, Math.Max(0, ClientSize.Height - footer));
        if (_save == null || _cancel == null) return;
        // Build makes the footer the save button's height plus 24, so this centres the buttons
        // with 12 above and below.
        var top = (footer - _save.Height) / 2;
        _save.Location = new Point(width - Pad - _save.Width, top);
        _cancel.Location = new Point(_save.Left - Ui.Dp(this, 10) - _cancel.Width, top);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The footer's height stays 0 until Build sizes it, so any layout pass before then is
        // skipped, as is one before the footer exists (setting Font in the constructor runs one on Mono).
        if (_footer?.Height > 0) LayOutPanels();
    }

    private void Build(bool firstRun)
    {
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
        // The form is 520 wide unless the work area less 90 is narrower.
        _w = Math.Min(Ui.Dp(this, 520), screen.Width - Ui.Dp(this, 90));

        _y = Pad;
        if (firstRun)
            AddNote("Set this up once and the till will open itself from now on.");

        AddHeading("Sign in");
        AddNote("Saved only on this PC, encrypted to this Windows account.");

        _method.DropDownStyle = ComboBoxStyle.DropDownList;
        _method.Items.AddRange(new object[] { "Username", "Email address" });
        _method.SelectedIndex = 0;
        AddLabel("Email, phone number or username");
        Place(_identifier, Ui.Dp(this, 14));
        AddLabel("Password");
        Place(_password, Ui.Dp(this, 14));
        _credState.ForeColor = _muted;
        _credState.AutoSize = true;
        _credState.MaximumSize = new Size(FieldWidth, 0);
        _credState.Location = new Point(Pad, _y);
        _content.Controls.Add(_credState);
        _y = Ui.Below(_credState, Ui.Dp(this, 10));

        _auto.Text = "Sign in automatically when the till opens";
        AddCheck(_auto);

        var forget = MakeButton("Forget the saved sign-in");
        // Only marks the sign-in for removal and blanks the password; Commit does the forgetting.
        forget.Click += (_, _) => { _forget = true; _password.Clear(); _credState.Text = "Will be forgotten when you press Save."; };
        forget.Location = new Point(Pad, _y);
        _content.Controls.Add(forget);
        _y = Ui.Below(forget, Ui.Dp(this, 12));

        AddHeading("Start-up");
        _startup.Text = "Open this till when Windows starts";
        AddCheck(_startup);
        AddNote("Adds a start-up entry for this Windows account only. You can\r\nalso remove it from Task Manager → Start-up apps.");

        AddHeading("Screen");
        _full.Text = "Open full screen (F11 at any time)";
        AddCheck(_full);
        _kiosk.Text = "Keep the till on " + Host() + " only";
        AddCheck(_kiosk);
        AddLabel("Text size");
        _zoom.Minimum = 50; _zoom.Maximum = 200; _zoom.Increment = 10;
        _zoom.BackColor = _panel; _zoom.ForeColor = _fore;
        _zoom.BorderStyle = BorderStyle.FixedSingle;
        _zoom.Width = Ui.Dp(this, 90);
        _zoom.Location = new Point(Pad, _y);
        _content.Controls.Add(_zoom);
        var pct = new Label { Text = "%", ForeColor = _muted, AutoSize = true, Location = new Point(_zoom.Right + Ui.Dp(this, 8), _y + Ui.Dp(this, 4)) };
        _content.Controls.Add(pct);
        _y = Ui.Below(_zoom, Ui.Dp(this, 16));

        BuildPrinter();

        var reset = MakeButton("Sign out and clear this PC");
        // This path bypasses Commit. The sign-in and session are cleared at once, and ShouldReload
        // is set before closing with OK. Other edits on the form are not copied into Prefs.
        reset.Click += (_, _) =>
        {
            var ok = MessageBox.Show(this,
                "Sign out of " + Host() + " on this PC and forget the saved sign-in?\r\n\r\n" +
                "The till will ask for a username and password next time.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ok != DialogResult.Yes) return;
            Store.ForgetSignIn();
            Store.ForgetSession();
            ShouldReload = true;
            DialogResult = DialogResult.OK;
            Close();
        };
        reset.Location = new Point(Pad, _y);
        _content.Controls.Add(reset);
        _y = Ui.Below(reset, Pad);

        var save = MakeButton(firstRun ? "Finish" : "Save");
        save.BackColor = _accent; save.ForeColor = Color.FromArgb(0x12, 0x0E, 0x06);
        save.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        save.FlatAppearance.BorderSize = 0;
        Ui.SizeToText(save, 56, 16);
        save.Click += (_, _) => Commit();
        var cancel = MakeButton("Cancel");
        Ui.SizeToText(cancel, 56, 16);
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        _save = save;
        _cancel = cancel;
        // Giving the footer a height is what lets OnLayout start laying out the panels.
        _footer.Height = save.Height + Ui.Dp(this, 24);
        _footer.Controls.Add(save);
        _footer.Controls.Add(cancel);
        // Enter presses Save and Esc presses Cancel.
        AcceptButton = save;
        CancelButton = cancel;
    }

    private void BuildPrinter()
    {
        AddHeading("Receipt printer");
        AddNote("Plug the MUNBYN in by USB and install its Windows driver once; it then\r\nshows below. Receipts print straight to it, with no print box.");

        _printer.DropDownStyle = ComboBoxStyle.DropDownList;
        Place(_printer, Ui.Dp(this, 6));
        _printerState.ForeColor = _muted;
        _printerState.AutoSize = true;
        _printerState.MaximumSize = new Size(FieldWidth, 0);
        _printerState.Location = new Point(Pad, _y);
        _content.Controls.Add(_printerState);
        _y = Ui.Below(_printerState, Ui.Dp(this, 8));

        AddLabel("Paper width");
        _paper.DropDownStyle = ComboBoxStyle.DropDownList;
        _paper.Items.AddRange(new object[] { "80 mm (most MUNBYN printers)", "58 mm" });
        Place(_paper, Ui.Dp(this, 10));

        _autoPrint.Text = "Print a receipt after every sale";
        AddCheck(_autoPrint);
        _drawer.Text = "Open the cash drawer for cash sales";
        AddCheck(_drawer);

        var find = MakeButton("Find printers");
        // Rescans keeping the current choice. If nothing is chosen, it preselects
        // ReceiptPrinter.Guess instead.
        find.Click += (_, _) => FillPrinters(Chosen() ?? ReceiptPrinter.Guess());

        var test = MakeButton("Print a test receipt");
        test.Click += async (_, _) =>
        {
            var name = Chosen();
            if (name == null) { _printerState.Text = "Choose the receipt printer first."; return; }
            if (_testPrint == null) return;
            // The button stays disabled while the await is pending, so a second click can't queue
            // another test print.
            test.Enabled = false;
            _printerState.Text = "Printing a test receipt on " + name + "...";
            var error = await _testPrint(name, PaperMm());
            _printerState.Text = error ?? "Sent to " + name + ". If nothing came out, check it is on and has paper.";
            test.Enabled = true;
        };

        var drawer = MakeButton("Open the cash drawer");
        drawer.Click += (_, _) =>
        {
            // The drawer hangs off the printer's DK port, so it needs no port of its
            // own — this only resolves the printer it is plugged into.
            var name = Chosen();
            if (name == null) { _printerState.Text = "Choose the receipt printer first."; return; }
            // With no delegate the result is null, and the success message is shown.
            var error = _openDrawer?.Invoke(name);
            _printerState.Text = error ?? "Drawer signal sent. A drawer plugged into the printer's DK port opens.";
        };

        find.Location = new Point(Pad, _y);
        test.Location = new Point(find.Right + Ui.Dp(this, 8), _y);
        _content.Controls.Add(find);
        _content.Controls.Add(test);
        _y = Ui.Below(find, Ui.Dp(this, 8));
        drawer.Location = new Point(Pad, _y);
        _content.Controls.Add(drawer);
        _y = Ui.Below(drawer, Ui.Dp(this, 12));
    }

    /// <summary>The printer that is ticked, or null when "(no receipt printer)" is.</summary>
    private string? Chosen()
    {
        // SelectedItem is null when nothing is selected, and the pattern match turns that into
        // null as well.
        if (_printer.SelectedItem is not string item || item == NoPrinter) return null;
        // Receipt-like printers are listed with a star prefix, which is stripped here to give the
        // real printer name.
        return item.Replace("★ ", "");
    }

    /// <summary>
    /// Index 1 is 58 mm. Index 0, or no selection (-1), gives 80 mm.
    /// </summary>
    private int PaperMm() => _paper.SelectedIndex == 1 ? 58 : 80;

    /// <summary>Lists the printers Windows knows, receipt printers first and starred.</summary>
    private void FillPrinters(string? select)
    {
        var all = ReceiptPrinter.Installed();

        _printer.Items.Clear();
        _printer.Items.Add(NoPrinter);
        // The list is built as the sentinel first, then starred receipt-like printers, then the
        // rest. With installed printers "Office" and "Till", where only "Till" looks like a
        // receipt printer, the list reads sentinel, "★ Till", "Office".
        foreach (var name in all.Where(ReceiptPrinter.LooksLikeReceipt)) _printer.Items.Add("★ " + name);
        foreach (var name in all.Where(p => !ReceiptPrinter.LooksLikeReceipt(p))) _printer.Items.Add(name);

        var at = 0;
        if (!string.IsNullOrWhiteSpace(select))
            for (var i = 1; i < _printer.Items.Count; i++)
                if (((string)_printer.Items[i]).Replace("★ ", "") == select) { at = i; break; }
        _printer.SelectedIndex = at;

        var munbyn = all.FirstOrDefault(ReceiptPrinter.IsMunbyn);
        // Printers matched by ReceiptPrinter.IsMunbyn are reported first, then any receipt-like
        // one, then a prompt to install one.
        _printerState.Text = munbyn != null
            ? "MUNBYN found: " + munbyn + "."
            : all.Any(ReceiptPrinter.LooksLikeReceipt)
                ? "No MUNBYN, but a receipt printer was found (starred)."
                : "No receipt printer found on this PC. Plug the MUNBYN in by USB, install its driver, then press Find printers.";
    }

    private string Host()
    {
        // A base URL that Uri cannot parse is shown as the raw string, so building the labels
        // never throws here.
        try { return new Uri(_cfg.BaseUrl).Host; } catch { return _cfg.BaseUrl; }
    }

    private void AddHeading(string text)
    {
        // The extra 6 separates each section from the one above.
        _y += Ui.Dp(this, 6);
        var l = new Label { Text = text.ToUpperInvariant(), ForeColor = _accent, AutoSize = true,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Location = new Point(Pad, _y) };
        _content.Controls.Add(l);
        _y = Ui.Below(l, Ui.Dp(this, 8));
    }

    private void AddLabel(string text)
    {
        var l = new Label { Text = text, ForeColor = _muted, AutoSize = true, Location = new Point(Pad, _y) };
        _content.Controls.Add(l);
        _y = Ui.Below(l, Ui.Dp(this, 4));
    }

    private void AddNote(string text)
    {
        var l = new Label { Text = text, ForeColor = _muted, AutoSize = true, Location = new Point(Pad, _y),
            MaximumSize = new Size(FieldWidth, 0) };
        _content.Controls.Add(l);
        _y = Ui.Below(l, Ui.Dp(this, 10));
    }

    private void AddCheck(CheckBox c)
    {
        c.ForeColor = _fore; c.AutoSize = true;
        c.FlatStyle = FlatStyle.Standard;
        c.Location = new Point(Pad, _y);
        _content.Controls.Add(c);
        _y = Ui.Below(c, Ui.Dp(this, 8));
    }

    private void Place(Control c, int gap)
    {
        // Every field is left-aligned at Pad and spans FieldWidth. Text and combo boxes are also
        // given the dark panel colours.
        c.Location = new Point(Pad, _y); c.Width = FieldWidth;
        if (c is TextBox tb) { tb.BackColor = _panel; tb.ForeColor = _fore; tb.BorderStyle = BorderStyle.FixedSingle; }
        if (c is ComboBox cb) { cb.BackColor = _panel; cb.ForeColor = _fore; cb.FlatStyle = FlatStyle.Flat; }
        _content.Controls.Add(c);
        _y = Ui.Below(c, gap);
    }

    private Button MakeButton(string text)
    {
        var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = _panel, ForeColor = _fore, Cursor = Cursors.Hand };
        Ui.SizeToText(b, 34, 16);
        return b;
    }

    private void LoadExisting()
    {
        _auto.Checked = Prefs.AutoSignIn;
        _full.Checked = Prefs.FullScreen;
        _kiosk.Checked = Prefs.Kiosk;
        // NumericUpDown throws if Value is outside Minimum–Maximum, which Build set to 50–200. So
        // a stored 250 shows as 200, and 0 shows as 50.
        _zoom.Value = Math.Clamp(Prefs.Zoom, 50, 200);
        _startup.Checked = AutoStart.Enabled;

        // Show the saved printer, or a likely one when none has been saved yet.
        FillPrinters(string.IsNullOrWhiteSpace(Prefs.ReceiptPrinter) ? ReceiptPrinter.Guess() : Prefs.ReceiptPrinter);
        // Only 58 selects the narrow paper. Any other stored value, including 0, shows as 80 mm.
        _paper.SelectedIndex = Prefs.ReceiptPaper == 58 ? 1 : 0;
        _autoPrint.Checked = Prefs.AutoPrint;
        _drawer.Checked = Prefs.DrawerOnCash;

        var saved = Store.LoadSignIn();
        if (saved == null)
        {
            // LoadSignIn gives null both when nothing is saved and when something is saved but
            // unreadable. HasSignIn tells the two cases apart.
            _credState.Text = Store.HasSignIn
                ? "A sign-in is saved but cannot be read by this Windows account."
                : "No sign-in saved yet.";
            return;
        }
        // A method of "email" in any letter case selects "Email address"; anything else selects
        // "Username".
        _method.SelectedIndex = saved.Method.Equals("email", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        _identifier.Text = saved.Identifier;
        // Never fill the password box back in. The saved one stays saved, and leaving
        // it blank keeps it — which means nobody loses a password to a careless Save.
        _password.PlaceholderText = "••••••  saved — leave blank to keep it";
        _credState.Text = "Saved for " + saved.Identifier + ".";
    }

    private void Commit()
    {
        Prefs.AutoSignIn = _auto.Checked;
        Prefs.FullScreen = _full.Checked;
        Prefs.Kiosk = _kiosk.Checked;
        Prefs.Zoom = (int)_zoom.Value;
        // Choosing the sentinel stores an empty string rather than null.
        Prefs.ReceiptPrinter = Chosen() ?? "";
        Prefs.ReceiptPaper = PaperMm();
        Prefs.AutoPrint = _autoPrint.Checked;
        Prefs.DrawerOnCash = _drawer.Checked;

        // A pending Forget wins over anything typed in the sign-in fields.
        if (_forget)
        {
            Store.ForgetSignIn();
        }
        else
        {
            // Leading and trailing spaces are trimmed, so an identifier of only spaces counts as
            // blank and falls through to the forget branch below.
            var identifier = _identifier.Text.Trim();
            var password = _password.Text;
            var existing = Store.LoadSignIn();
            if (identifier.Length > 0)
            {
                // A password is only required when there is nothing saved to keep.
                if (password.Length == 0 && existing != null) password = existing.Password;
                if (password.Length == 0)
                {
                    MessageBox.Show(this, "Enter the password as well, or clear the username.", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    _password.Focus();
                    // The form stays open so the user can type the password. Prefs has already
                    // been updated above, and Save writes it again.
                    return;
                }
                try
                {
                    Store.SaveSignIn(new Store.SignIn
                    {
                        Method = _identifier.Text.Contains('@') ? "email" : "username",
                        Identifier = identifier,
                        Password = password,
                    });
                    ShouldReload = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "The sign-in could not be saved.\r\n\r\n" + ex.Message, Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // The form stays open after the error, and ShouldReload is left unchanged.
                    return;
                }
            }
            else if (existing != null)
            {
                // Clearing the identifier while a sign-in is saved removes it. If nothing was
                // saved, nothing is done.
                Store.ForgetSignIn();
            }
        }

        // The start-up entry is rewritten when it is switched, or when it no longer
        // points at this copy of the till.
        if (_startup.Checked != AutoStart.Enabled || (_startup.Checked && !AutoStart.PointsHere))
        {
            var startupError = AutoStart.Set(_startup.Checked);
            // A non-null result is error text. It is shown as a warning, and the dialog still
            // closes with OK.
            if (startupError != null)
                MessageBox.Show(this, "Windows would not let the start-up entry be changed.\r\n\r\n" + startupError, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        DialogResult = DialogResult.OK;
        Close();
    }
}
