using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PosShell;

/// <summary>
/// The sign-in screen: a local page in a WebView2 that never follows a link
/// away from itself.
/// </summary>
public sealed class SignInPanel : Panel
{
    private readonly WebView2 _web = new WebView2();
    private readonly PosConfig _cfg;

    // The page talks to the panel through JSON web messages.
    public event Action<string, string, string, bool>? SignInRequested;
    public event Action? ForgotPasswordRequested;

    // WebView2 compiles the page and runs the first script on a background
    // thread, so a message sent right after ExecuteScriptAsync can reach the
    // callback before app.js has defined `app`. Scripts sent first are parked
    // here and flushed once the page reports ready.
    private readonly List<string> _pending = new List<string>();
    private bool _ready;
    private bool _loaded;                // only the first navigation is allowed through

    public SignInPanel(PosConfig cfg)
    {
        _cfg = cfg;
        BackColor = Color.FromArgb(0xF6, 0xF9, 0xFD);
        _web.DefaultBackgroundColor = BackColor;   // no white flash before the page paints
        _web.Dock = DockStyle.Fill;
        Controls.Add(_web);
    }

    public async Task InitAsync(CoreWebView2Environment env)
    {
        await _web.EnsureCoreWebView2Async(env);
        var core = _web.CoreWebView2;
        // No inspector, no context menu, no save-password bubble: this is the
        // till, not an embedded page with developer surface left on.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;

        // The page is served from a synthetic URL under the portal's origin.
        var url = _cfg.BaseUrl.TrimEnd('/') + "/__till-signin";
        // The page is rendered once, so later changes to the business name or base URL need a new
        // InitAsync.
        var page = Encoding.UTF8.GetBytes(BuildPage());
        core.AddWebResourceRequestedFilter(url, CoreWebView2WebResourceContext.Document);
        core.WebResourceRequested += (_, e) =>
        {
            // Any other document request gets no Response here and goes to the network as usual.
            if (!e.Request.Uri.Equals(url, StringComparison.OrdinalIgnoreCase)) return;
            // Each request gets its own MemoryStream over the shared bytes, because WebView2 reads
            // the response stream to its end.
            e.Response = env.CreateWebResourceResponse(new MemoryStream(page), 200, "OK",
                "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
        };
        core.NavigationStarting += (_, e) =>
        {
            // The first navigation to the sign-in URL is let through. Everything after it is
            // cancelled, including a reload of the same URL.
            if (!_loaded && e.Uri.Equals(url, StringComparison.OrdinalIgnoreCase)) { _loaded = true; return; }
            e.Cancel = true;
        };   // only the entry point
        core.NewWindowRequested += (_, e) => e.Handled = true;   // no popups: never leave the panel
        core.WebMessageReceived += OnMessage;

        core.Navigate(url);
    }

    // The subtitle names the business unless it is the platform's own deployment.
    private string BuildPage()
    {
        string html;
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("signin.html")!)
        using (var r = new StreamReader(s))
            html = r.ReadToEnd();

        var baseUrl = _cfg.BaseUrl.TrimEnd('/');
        var host = HostOf(_cfg);
        // Matched case-insensitively against the platform's own name, which drops the "front-desk
        // till for" wording.
        var sub = _cfg.BusinessName.Equals("EvvoVia", StringComparison.OrdinalIgnoreCase)
            ? "Use your EvvoVia account. The till opens straight after."
            : "The front-desk till for " + Html(_cfg.BusinessName) + ". Use your EvvoVia account.";

        // {{SUB}} is replaced last, so a business name containing "{{BASE}}" or "{{HOST}}" is not
        // expanded. {{SUB}} itself is not re-encoded because the business name inside it already
        // is.
        return html.Replace("{{BASE}}", Html(baseUrl))
                   .Replace("{{HOST}}", Html(host))
                   .Replace("{{SUB}}", sub);
    }

    private void OnMessage(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string raw;
        // This throws when the page posts a non-string (an object rather than a JSON string), and
        // such messages are dropped.
        try { raw = e.TryGetWebMessageAsString(); }
        catch { return; }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var m = doc.RootElement;
            // A missing "t", "id", "pw" or "keep", or a wrong type, throws and lands in the catch
            // below. Unknown types are ignored.
            switch (m.GetProperty("t").GetString())
            {
                case "ready":
                    _ready = true;
                    // Queued scripts start in the order they were queued. Their completion is not
                    // awaited.
                    foreach (var js in _pending) _ = Run(js);
                    _pending.Clear();
                    break;
                case "forgot":
                    ForgotPasswordRequested?.Invoke();
                    break;
                case "signin":
                    var id = m.GetProperty("id").GetString() ?? "";
                    var pw = m.GetProperty("pw").GetString() ?? "";
                    var keep = m.GetProperty("keep").GetBoolean();
                    // An empty field never raises SignInRequested. It only re-enables the page.
                    if (id.Length == 0 || pw.Length == 0) { SetBusy(false); break; }
                    // Any '@' selects email: "sam@shop" → "email", "sam" → "username".
                    SignInRequested?.Invoke(id, pw, id.Contains('@') ? "email" : "username", keep);
                    break;
            }
        }
        catch { /* malformed page message */ }
    }

    // Run the script now if the page is ready, otherwise queue it until it is.
    private void Call(string js)
    {
        if (_ready) _ = Run(js);
        else _pending.Add(js);
    }

    private async Task Run(string js)
    {
        // A script failure is swallowed, so the page just keeps its previous state.
        try { await _web.CoreWebView2.ExecuteScriptAsync(js); } catch { }
    }

    // Encode a string as a JS string literal (escapes ", \ and control chars).
    private static string J(string s) => JsonSerializer.Serialize(s);

    public void LayOutCard()
    {
        // The card is laid out by the page.
    }

    public void Prefill(string identifier, string method, bool keep)
    {
        Call($"app.prefill({J(identifier)}, {(keep ? "true" : "false")})");
    }

    // Show a sign-in error on the page and make it usable again.
    public void ShowError(string message) { Call("app.error(" + J(message) + ")"); SetBusy(false); }

    public void SetBusy(bool busy)
    {
        Call("app.busy(" + (busy ? "true" : "false") + ")");
        // The page carries its own 'signing in…' state in the button.
        UseWaitCursor = busy;
    }

    public void ClearPassword() { Call("app.clearPassword()"); }

    // Focus the WebView, then let the page put the cursor in the first empty field.
    public void FocusFirstEmpty() { try { _web.Focus(); } catch { } Call("app.focusFirstEmpty()"); }

    private static string HostOf(PosConfig cfg)
    {
        // A relative or malformed BaseUrl is shown unchanged as the host.
        try { return new Uri(cfg.BaseUrl).Host; }
        catch { return cfg.BaseUrl; }
    }

    private static string Html(string s) => System.Net.WebUtility.HtmlEncode(s);
}
