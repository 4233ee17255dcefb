using Microsoft.Web.WebView2.WinForms;

namespace PosShell;

/// <summary>
/// A pop-up the till page opened on the portal's own host, in a window of its own owned by the till.
/// </summary>
public sealed class PopupForm : Form
{
    private readonly PosConfig _cfg;
    private readonly Func<bool> _kiosk;

    public WebView2 Web { get; } = new() { Dock = DockStyle.Fill };

    public PopupForm(PosConfig cfg, Color back, Func<bool> kiosk)
    {
        _cfg = cfg;
        _kiosk = kiosk;
        Text = cfg.Title;
        BackColor = back;
        StartPosition = FormStartPosition.CenterParent;
        Size = Ui.DpSize(this, 900, 700);
        Controls.Add(Web);
    }

    /// <summary>Called once the view is ready, before the pop-up's page loads in it.</summary>
    public void Wire()
    {
        // The till's kiosk rule holds here too: another host goes to the system browser.
        Web.CoreWebView2.NavigationStarting += (_, e) =>
        {
            if (!_kiosk() || !Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;
            if (uri.Scheme is "about" or "data" or "blob" || _cfg.IsAllowed(uri)) return;
            e.Cancel = true;
            PosForm.OpenExternally(uri);
        };
        // The page's own window.close() closes the window.
        Web.CoreWebView2.WindowCloseRequested += (_, _) => Close();
    }
}
