// Stand-in for Microsoft's WebView2 on Debian's headless Chromium over the DevTools protocol:
// one page target, driven through its flattened session; every event is raised on the UI thread.
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2
{
    const string Binding = "__webview2Host";
    // The page side: window.chrome.webview.postMessage; keys that would zoom or full-screen headless Chromium's own
    // window, held back when the page did not take them; and a full screen that headless Chromium refuses for real,
    // emulated by pinning the element over the viewport and telling the host.
    const string Bridge = """
        (() => {
          const host = window.__webview2Host, send = o => host(JSON.stringify(o));
          if (!host || window.chrome?.webview) return;
          window.chrome = window.chrome || {};
          window.chrome.webview = {
            postMessage: m => send({ s: typeof m === 'string', m: m === undefined ? null : m }),
            addEventListener() {}, removeEventListener() {}
          };
          addEventListener('keydown', e => {
            if (!(e.key === 'F11' || (e.ctrlKey || e.metaKey) && /^[-=+0p]$/i.test(e.key))) return;
            const last = ev => { removeEventListener('keydown', last); if (ev === e) e.preventDefault(); };
            addEventListener('keydown', last); // runs after the page's own listeners
          }, true);
          addEventListener('wheel', e => e.ctrlKey && e.preventDefault(), { passive: false });
          let full = null;
          const attr = 'data-webview2-fullscreen';
          const set = el => {
            if (full === el) return;
            const old = full; full = el;
            old?.removeAttribute(attr);
            el?.setAttribute(attr, '');
            if (el && !document.getElementById(attr)) {
              const st = document.createElement('style'); st.id = attr;
              st.textContent = `[${attr}]{` + ('position:fixed;inset:0;width:100%;height:100%;margin:0;max-width:none;max-height:none;' +
                'box-sizing:border-box;z-index:2147483647;').replace(/;/g, '!important;') + '}';
              (document.head || document.documentElement).appendChild(st);
            }
            send({ f: !!el });
            const t = el || (old?.isConnected ? old : document);
            for (const n of ['fullscreenchange', 'webkitfullscreenchange']) t.dispatchEvent(new Event(n, { bubbles: true, composed: true }));
          };
          for (const n of ['fullscreenElement', 'webkitFullscreenElement'])
            Object.defineProperty(Document.prototype, n, { get: () => full, configurable: true });
          Object.defineProperty(Document.prototype, 'fullscreenEnabled', { get: () => true, configurable: true });
          Element.prototype.requestFullscreen = Element.prototype.webkitRequestFullscreen = function () { set(this); return Promise.resolve(); };
          Document.prototype.exitFullscreen = Document.prototype.webkitExitFullscreen = () => { set(null); return Promise.resolve(); };
        })();
        """;

    readonly CoreWebView2Environment _env;
    readonly SynchronizationContext _ui;
    readonly Action<string, Action> _frame;               // a screencast PNG and its ack, to the control
    readonly List<string> _scripts = [];
    readonly List<Regex> _filters = [];
    readonly Queue<(string Tid, string Sid)> _openTargets = new();
    (string Url, int At)? _openUrl;                       // the latest Page.windowOpen, and when it came
    string _tid = "", _sid = "", _source = "about:blank", _mainRequest = "";
    string? _ua;
    CoreWebView2WebErrorStatus? _navError;
    (int W, int H, double Z) _metrics = (0, 0, 1);
    bool _closing, _crashed;
    int _window;

    internal CoreWebView2(CoreWebView2Environment env, SynchronizationContext ui, Action<string, Action> frame)
    {
        _env = env; _ui = ui; _frame = frame;
        Settings = new(this);
    }

    public CoreWebView2Settings Settings { get; }
    public string Source => _source;
    public bool ContainsFullScreenElement { get; private set; }

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<object>? WindowCloseRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
    public event EventHandler<object>? ContainsFullScreenElementChanged;

    internal string UserAgent
    {
        get => _ua ?? _env.UserAgent;
        set { _ua = value; Input("Network.setUserAgentOverride", new { userAgent = value }); }
    }

    public void Navigate(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out _)) throw new ArgumentException("Not an absolute URI: " + uri, nameof(uri));
        Input("Page.navigate", new { url = uri }); // not awaited: Chromium answers once the navigation is decided
    }

    public void NavigateToString(string html) =>
        Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)));

    public void Reload() => Input("Page.reload", new { });

    public async Task<string> ExecuteScriptAsync(string script)
    {
        // The host's script acts for the person at the till, so what it opens is not taken for an unasked pop-up.
        var r = await PageCall("Runtime.evaluate", new { expression = script, returnByValue = true, awaitPromise = false, userGesture = true });
        // undefined, NaN, Infinity (no "value") and thrown errors all read as null, as in WebView2.
        return r.TryGetProperty("exceptionDetails", out _) || !r.Obj("result").TryGetProperty("value", out var v) ? "null" : v.GetRawText();
    }

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
    {
        _scripts.Add(script); // kept for a pop-up target this view may take over later
        return (await Call("Page.addScriptToEvaluateOnNewDocument", new { source = script })).Str("identifier") ?? "";
    }

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ctx)
    {
        lock (_filters) _filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase));
    }

    public async Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings s)
    {
        var pdf = Path.Combine(Path.GetTempPath(), "webview2-print-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            var r = await PageCall("Page.printToPDF", new
            {
                paperWidth = s.PageWidth, paperHeight = s.PageHeight, marginTop = s.MarginTop, marginBottom = s.MarginBottom,
                marginLeft = s.MarginLeft, marginRight = s.MarginRight, scale = s.ScaleFactor, printBackground = s.ShouldPrintBackgrounds,
                displayHeaderFooter = s.ShouldPrintHeaderAndFooter, landscape = s.Orientation == CoreWebView2PrintOrientation.Landscape,
                preferCSSPageSize = false,
            });
            File.WriteAllBytes(pdf, Convert.FromBase64String(r.Str("data")!));
            // lpstat fails for a queue CUPS does not have; lp fails for one that is missing or refuses jobs.
            var q = "\"" + s.PrinterName.Replace("\"", "\\\"") + "\"";
            return await Task.Run(() => Run("lpstat", "-p " + q) && Run("lp", $"-d {q} \"{pdf}\"")
                ? CoreWebView2PrintStatus.Succeeded : CoreWebView2PrintStatus.PrinterUnavailable);
        }
        catch { return CoreWebView2PrintStatus.OtherError; }
        finally { try { File.Delete(pdf); } catch { } }
    }

    static bool Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd(); err.Wait();
        p.WaitForExit();
        return p.ExitCode == 0;
    }

    internal Task<JsonElement> Call(string method, object? args = null) => _env.Cdp.Send(method, args, _sid);

    // For calls nobody awaits: a failure is observed, not left to the finalizer.
    internal void Input(string method, object args) => Call(method, args).ContinueWith(t => _ = t.Exception);

    // A crashed renderer never answers, until a reload or navigation brings a new one.
    Task<JsonElement> PageCall(string method, object args) =>
        _crashed ? throw new InvalidOperationException("The page's renderer crashed.") : Call(method, args);

    // Zoom as in a browser: the page lays out in a viewport of the control's size divided by the zoom, with
    // devicePixelRatio = zoom, and its image is scaled back up to the control's size in device pixels.
    internal void SetMetrics(int w, int h, double z)
    {
        _metrics = (w, h, z);
        if (_sid == "" || w <= 0 || h <= 0) return;
        Input("Emulation.setDeviceMetricsOverride", new
        {
            width = Math.Max(1, (int)Math.Round(w / z)), height = Math.Max(1, (int)Math.Round(h / z)),
            deviceScaleFactor = z, scale = z, mobile = false, dontSetVisibleSize = true,
        });
        Input("Emulation.setVisibleSize", new { width = w, height = h });
        // Headless Chromium paints only inside its window (800x600 by default, less a pop-up's toolbars).
        _env.Cdp.Send("Browser.setWindowBounds", new { windowId = _window, bounds = new { width = w + 200, height = h + 200 } })
            .ContinueWith(t => _ = t.Exception);
        // Restarted so a frame of the new size comes at once, not at the page's next change.
        Input("Page.stopScreencast", new { });
        Input("Page.startScreencast", new { format = "png" });
    }

    // Sets up a paused target (its own, or a pop-up it takes over) and lets it run.
    internal async Task Attach(string tid, string sid)
    {
        _tid = tid; _sid = sid;
        _env.Register(this, tid, sid);
        var calls = new List<Task>
        {
            Call("Page.enable"), Call("Runtime.enable"), Call("Network.enable"), Call("Inspector.enable"),
            Call("Fetch.enable", new { patterns = new[] { new { urlPattern = "*", resourceType = "Document", requestStage = "Request" } } }),
            Call("Runtime.addBinding", new { name = Binding }),
            Call("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge }),
            Call("Emulation.setFocusEmulationEnabled", new { enabled = true }),
        };
        calls.AddRange(_scripts.Select(js => Call("Page.addScriptToEvaluateOnNewDocument", new { source = js })));
        if (_ua is not null) calls.Add(Call("Network.setUserAgentOverride", new { userAgent = _ua }));
        // Sent without waiting for the answers: a pop-up that changes renderer answers only once it runs.
        calls.Add(Call("Runtime.runIfWaitingForDebugger"));
        _window = (await _env.Cdp.Send("Browser.getWindowForTarget", new { targetId = tid })).GetProperty("windowId").GetInt32();
        SetMetrics(_metrics.W, _metrics.H, _metrics.Z);
        await Task.WhenAll(calls);
    }

    internal void Close()
    {
        if (_closing || _tid == "") return;
        _closing = true;
        _env.Forget(_tid, _sid);
        _ = _env.Close(_tid);
    }

    internal void OnClosed()
    {
        _env.Cdp.FailSession(_sid, "The page is closed.");
        if (!_closing) Raise(() => WindowCloseRequested?.Invoke(this, new object()));
    }

    internal void OnCrashed()
    {
        _crashed = true;
        _env.Cdp.FailSession(_sid, "The page's renderer crashed.");
        Raise(() => ProcessFailed?.Invoke(this, new()));
    }

    void Raise(Action a) => _ui.Post(_ => a(), null);

    // A handler's decision, taken on the UI thread; its exception still surfaces there, as in WinForms.
    Task<T> OnUi<T>(Func<T> f)
    {
        var t = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ui.Post(_ => { try { t.SetResult(f()); } catch (Exception e) { t.TrySetException(e); throw; } }, null);
        return t.Task;
    }

    // Runs on the receive thread: it only records state and hands work to the UI or the thread pool.
    internal void OnEvent(string m, JsonElement p)
    {
        switch (m)
        {
            case "Page.screencastFrame":
                var frame = p.GetProperty("sessionId").GetInt32();
                _frame(p.Str("data")!, () => Input("Page.screencastFrameAck", new { sessionId = frame }));
                break;
            case "Fetch.requestPaused":
                _ = Task.Run(() => Paused(p));
                break;
            case "Network.requestWillBeSent":
                if (p.Str("type") == "Document" && p.Str("frameId") == _tid) _mainRequest = p.Str("requestId")!;
                break;
            case "Network.loadingFailed":
                if (p.Str("requestId") is not { } id || id != _mainRequest) break;
                var err = p.Str("errorText") ?? "";
                var i = Array.FindIndex(Errors, e => err.Contains(e));
                // ERR_ABORTED: a handler's cancel or a newer navigation. As in WebView2, it completes at once as
                // OperationCanceled, since no page commits after it.
                if (i == 3) Completed(CoreWebView2WebErrorStatus.OperationCanceled);
                else _navError = i < 0 ? CoreWebView2WebErrorStatus.Unknown : (CoreWebView2WebErrorStatus)(i + 1);
                break;
            case "Page.frameNavigated":
                var f = p.Obj("frame");
                if (f.Str("parentId") is not null) break;
                _crashed = false;
                _source = f.Str("unreachableUrl") ?? f.Str("url") + f.Str("urlFragment");
                if (ContainsFullScreenElement) FullScreen(false); // a new document has nothing in full screen
                break;
            case "Page.navigatedWithinDocument":
                if (p.Str("frameId") == _tid) _source = p.Str("url")!;
                break;
            case "Page.loadEventFired":
                Completed(_navError);
                break;
            case "Page.windowOpen":
                lock (_openTargets) _openUrl = (p.Str("url") ?? "", Environment.TickCount);
                PairPopups();
                break;
            case "Runtime.bindingCalled" when p.Str("name") == Binding:
                Message(JsonSerializer.Deserialize<JsonElement>(p.Str("payload") ?? "{}"));
                break;
            case "Inspector.targetCrashed":
                OnCrashed();
                break;
        }
    }

    // In the order of CoreWebView2WebErrorStatus after Unknown; connection failures commit an error page that loads.
    static readonly string[] Errors = ["ERR_CONNECTION_REFUSED", "ERR_NAME_NOT_RESOLVED", "ERR_INTERNET_DISCONNECTED", "ERR_ABORTED"];

    void Completed(CoreWebView2WebErrorStatus? error)
    {
        _navError = null;
        var a = new CoreWebView2NavigationCompletedEventArgs(error is null, error ?? CoreWebView2WebErrorStatus.Unknown);
        Raise(() => NavigationCompleted?.Invoke(this, a));
    }

    void Message(JsonElement e)
    {
        if (e.TryGetProperty("f", out var f)) { FullScreen(f.GetBoolean()); return; }
        // Source: the main frame's address when the message came (the stand-in does not tell frames apart).
        var a = new CoreWebView2WebMessageReceivedEventArgs(e.Obj("m").GetRawText(), e.Obj("s").ValueKind == JsonValueKind.True, _source);
        Raise(() => WebMessageReceived?.Invoke(this, a));
    }

    void FullScreen(bool on) => Raise(() =>
    {
        if (ContainsFullScreenElement == on) return;
        ContainsFullScreenElement = on;
        ContainsFullScreenElementChanged?.Invoke(this, new object());
    });

    // A paused document request: the handlers decide on the UI thread while Chromium waits.
    async Task Paused(JsonElement p)
    {
        var id = p.Str("requestId")!;
        var url = p.Obj("request").Str("url")!;
        try
        {
            if (p.Str("frameId") == _tid)
            {
                var a = new CoreWebView2NavigationStartingEventArgs(url + p.Obj("request").Str("urlFragment"));
                if (await OnUi(() => { NavigationStarting?.Invoke(this, a); return a.Cancel; }))
                {
                    await Call("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" });
                    return;
                }
            }
            bool match;
            lock (_filters) match = _filters.Any(r => r.IsMatch(url));
            var w = new CoreWebView2WebResourceRequestedEventArgs(url);
            if (match && await OnUi(() => { WebResourceRequested?.Invoke(this, w); return w.Response; }) is { } r)
            {
                var body = new MemoryStream();
                r.Content.CopyTo(body);
                var headers = r.Headers.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(h => h.Split([':'], 2))
                    .Where(h => h.Length == 2).Select(h => new { name = h[0].Trim(), value = h[1].Trim() }).ToArray();
                await Call("Fetch.fulfillRequest", new
                {
                    requestId = id, responseCode = r.StatusCode, responseHeaders = headers, body = Convert.ToBase64String(body.ToArray()),
                    responsePhrase = r.ReasonPhrase == "" ? null : r.ReasonPhrase,
                });
            }
            else await Call("Fetch.continueRequest", new { requestId = id });
        }
        catch { Input("Fetch.continueRequest", new { requestId = id }); } // a handler threw: the request must not stay paused
    }

    // Page.windowOpen (the address) and the new paused target (its ids) arrive separately, the address first.
    // A window.open that the pop-up blocker refused has an address but no target, so only a fresh one counts.
    internal void OnPopupTarget(string tid, string sid)
    {
        lock (_openTargets) _openTargets.Enqueue((tid, sid));
        PairPopups();
    }

    void PairPopups()
    {
        lock (_openTargets)
        {
            if (_openUrl is { } u && Environment.TickCount - u.At > 2000) _openUrl = null;
            if (_openUrl is not { } open || _openTargets.Count == 0) return;
            var t = _openTargets.Dequeue();
            _openUrl = null;
            _ = Task.Run(() => Popup(open.Url, t.Tid, t.Sid));
        }
    }

    // The opener's window.open is blocked until the new target runs, so nothing here waits on the opener.
    async Task Popup(string url, string tid, string sid)
    {
        var a = new CoreWebView2NewWindowRequestedEventArgs(url);
        try
        {
            await OnUi(() => { NewWindowRequested?.Invoke(this, a); if (a.Deferral is null) a.Decided.TrySetResult(true); return 0; });
            await a.Decided.Task;
        }
        catch { a.NewWindow = null; }
        // Handled without NewWindow, or not handled at all (there is no browser window to fall back on): refused.
        if (a.NewWindow is not { } nw || nw == this) { try { await _env.Refuse(tid, sid); } catch { } return; }
        // The new view gives up its own blank target and takes over the pop-up's.
        var old = nw._tid;
        _env.Forget(old, nw._sid);
        await nw.Attach(tid, sid);
        _ = _env.Close(old);
    }
}
