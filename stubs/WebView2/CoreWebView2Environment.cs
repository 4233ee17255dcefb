// Stand-in for Microsoft's WebView2 on Debian's headless Chromium over the DevTools protocol:
// the environment is one headless Chromium per profile folder, shared by every view made on it.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    static readonly Dictionary<string, Task<CoreWebView2Environment>> _envs = new();
    readonly Process _proc;
    internal readonly Cdp Cdp;
    internal string UserAgent { get; private set; } = "";
    // Page targets by id; their session ids arrive in Target.attachedToTarget, perhaps before createTarget answers.
    readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _attached = new();
    readonly ConcurrentDictionary<string, CoreWebView2> _views = new();          // by target id
    readonly ConcurrentDictionary<string, Action<string, JsonElement>> _sessions = new();

    CoreWebView2Environment(Process proc, Cdp cdp) { _proc = proc; Cdp = cdp; }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
    {
        var dir = Path.GetFullPath(userDataFolder);
        lock (_envs)
        {
            // Chromium allows one browser per profile, so views made in one process share it.
            if (!_envs.TryGetValue(dir, out var t) || t.IsFaulted || t.IsCompleted && t.Result._proc.HasExited)
                _envs[dir] = t = Task.Run(() => Start(browserExecutableFolder, dir));
            return t;
        }
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        => new(content, statusCode, reasonPhrase, headers);

    public CoreWebView2PrintSettings CreatePrintSettings() => new();

    static async Task<CoreWebView2Environment> Start(string? folder, string dir)
    {
        Directory.CreateDirectory(dir);
        var portFile = Path.Combine(dir, "DevToolsActivePort");
        File.Delete(portFile); // a stale one from a killed run names a dead port
        var tmp = Directory.CreateDirectory(Path.Combine(dir, "tmp")).FullName;
        var psi = new ProcessStartInfo(folder is null ? "chromium" : Path.Combine(folder, "chromium"),
            "--headless --no-sandbox --disable-gpu --disable-quic --remote-debugging-port=0 --user-data-dir=\"" + dir + "\" --no-first-run " +
            "--disable-background-networking --disable-component-update --disable-sync --ignore-certificate-errors " +
            // WebView2 leaves a failed page alone; Chromium's own retries would each end as a cancelled load.
            "--disable-auto-reload about:blank")
        { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        psi.EnvironmentVariables["TMPDIR"] = tmp;
        var p = Process.Start(psi)!;
        // Both pipes are drained, or a chatty Chromium blocks on a full pipe.
        string last = "";
        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) last = e.Data!; };
        p.OutputDataReceived += (_, _) => { };
        p.BeginErrorReadLine(); p.BeginOutputReadLine();
        void Kill(object? s, EventArgs e) { try { if (!p.HasExited) p.Kill(); } catch { } }
        AppDomain.CurrentDomain.ProcessExit += Kill;
        System.Windows.Forms.Application.ApplicationExit += Kill;

        string[] lines = [];
        for (var sw = Stopwatch.StartNew(); lines.Length < 2; await Task.Delay(50))
        {
            if (p.HasExited)
                throw new InvalidOperationException($"Chromium exited with code {p.ExitCode}" +
                    (p.ExitCode == 21 ? " (another Chromium is using " + dir + ")" : "") + ". " + last);
            if (sw.Elapsed.TotalSeconds > 30) { Kill(null, EventArgs.Empty); throw new TimeoutException("Chromium did not start. " + last); }
            try { lines = File.ReadAllLines(portFile); } catch (IOException) { }
        }
        var cdp = await Cdp.Connect(new Uri($"ws://127.0.0.1:{lines[0].Trim()}{lines[1].Trim()}"));
        var env = new CoreWebView2Environment(p, cdp);
        cdp.Event += env.OnEvent;
        cdp.Closed += () => { foreach (var v in env._views.Values) v.OnCrashed(); };
        env.UserAgent = (await cdp.Send("Browser.getVersion")).Str("userAgent") ?? "";
        // Every new page waits for us, so its scripts, bindings and Fetch are set before it runs.
        await cdp.Send("Target.setAutoAttach", new { autoAttach = true, waitForDebuggerOnStart = true, flatten = true });
        return env;
    }

    const string Blank = "about:blank#webview2";         // marks the targets that views asked for

    // A fresh page target of its own window (a background tab of headless Chromium would not paint).
    internal async Task Open(CoreWebView2 view)
    {
        var tid = (await Cdp.Send("Target.createTarget", new { url = Blank, newWindow = true })).Str("targetId")!;
        var sid = await _attached.GetOrAdd(tid, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
        _attached.TryRemove(tid, out _);
        await view.Attach(tid, sid);
    }

    internal void Register(CoreWebView2 view, string tid, string sid) { _views[tid] = view; _sessions[sid] = view.OnEvent; }

    internal void Forget(string tid, string sid) { _views.TryRemove(tid, out _); _sessions.TryRemove(sid, out _); }

    internal Task Close(string tid) => Cdp.Send("Target.closeTarget", new { targetId = tid });

    // A refused pop-up: its first request fails, it is let go (its opener waits until then) and closed once
    // that request has failed; closed sooner, Chromium would send the request on.
    internal async Task Refuse(string tid, string sid)
    {
        var failed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _sessions[sid] = (m, p) =>
        {
            if (m == "Fetch.requestPaused")
                Cdp.Send("Fetch.failRequest", new { requestId = p.Str("requestId"), errorReason = "Aborted" }, sid).ContinueWith(_ => failed.TrySetResult(true));
        };
        _ = Cdp.Send("Fetch.enable", new { patterns = new[] { new { urlPattern = "*" } } }, sid);
        _ = Cdp.Send("Runtime.runIfWaitingForDebugger", null, sid);
        await Task.WhenAny(failed.Task, Task.Delay(2000));
        await Close(tid);
    }

    void OnEvent(string method, JsonElement p, string? session)
    {
        if (session is not null)
        {
            if (_sessions.TryGetValue(session, out var h)) h(method, p);
            return;
        }
        var sid = p.Str("sessionId");
        var info = p.Obj("targetInfo");
        if (method == "Target.attachedToTarget" && sid is not null)
        {
            var tid = info.Str("targetId")!;
            if (info.Str("type") != "page")
            {
                // Workers and the like are not ours: let them run and leave them.
                _ = Cdp.Send("Runtime.runIfWaitingForDebugger", null, sid);
                _ = Cdp.Send("Target.detachFromTarget", new { sessionId = sid });
            }
            else if (info.Str("openerId") is { } op && _views.TryGetValue(op, out var opener)) opener.OnPopupTarget(tid, sid);
            else if (info.Str("url") == Blank) _attached.GetOrAdd(tid, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(sid);
            else _ = Close(tid); // a tab no view asked for (headless Chromium's first one): nobody would see it
        }
        else if (method == "Target.detachedFromTarget" && sid is not null)
        {
            _sessions.TryRemove(sid, out _);
            if (p.Str("targetId") is { } tid && _views.TryRemove(tid, out var v)) v.OnClosed();
        }
    }
}
