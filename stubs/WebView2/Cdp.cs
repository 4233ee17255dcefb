// Stand-in for Microsoft's WebView2 on Debian's headless Chromium over the DevTools protocol:
// the one browser-wide DevTools websocket, with flattened sessions for the pages.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Microsoft.Web.WebView2.Core;

sealed class Cdp
{
    static readonly JsonSerializerOptions Opts = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    readonly ClientWebSocket _ws = new();
    readonly BlockingCollection<byte[]> _out = new();    // one writer keeps commands in the order they were sent
    readonly ConcurrentDictionary<int, (TaskCompletionSource<JsonElement> T, string? Session)> _calls = new();
    int _id;

    // method, params, sessionId: raised on the receive thread, so handlers must not wait on Chromium.
    public event Action<string, JsonElement, string?>? Event;
    public event Action? Closed;

    public static async Task<Cdp> Connect(Uri uri)
    {
        var c = new Cdp();
        await c._ws.ConnectAsync(uri, CancellationToken.None);
        new Thread(c.Write) { IsBackground = true }.Start();
        new Thread(c.Read) { IsBackground = true }.Start();
        return c;
    }

    public Task<JsonElement> Send(string method, object? args = null, string? session = null)
    {
        var id = Interlocked.Increment(ref _id);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _calls[id] = (tcs, session);
        var msg = new Dictionary<string, object?> { ["id"] = id, ["method"] = method, ["params"] = args ?? new { } };
        if (session is not null) msg["sessionId"] = session;
        try { _out.Add(JsonSerializer.SerializeToUtf8Bytes(msg, Opts)); }
        catch (InvalidOperationException) { Fail(id, "The browser connection is closed."); }
        return tcs.Task;
    }

    void Fail(int id, string why)
    {
        if (_calls.TryRemove(id, out var c)) c.T.TrySetException(new InvalidOperationException(why));
    }

    // A crashed or closed page never answers: its pending calls fail instead of hanging.
    public void FailSession(string session, string why)
    {
        foreach (var c in _calls) if (c.Value.Session == session) Fail(c.Key, why);
    }

    void Write()
    {
        try
        {
            foreach (var m in _out.GetConsumingEnumerable())
                _ws.SendAsync(new ArraySegment<byte>(m), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch { }
    }

    void Read()
    {
        var buf = new byte[1 << 16];
        var msg = new MemoryStream();
        try
        {
            while (true)
            {
                var r = _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).GetAwaiter().GetResult();
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                msg.Position = 0;
                var e = JsonSerializer.Deserialize<JsonElement>(msg);
                msg.SetLength(0);
                if (e.TryGetProperty("id", out var id))
                {
                    if (!_calls.TryRemove(id.GetInt32(), out var c)) continue;
                    if (e.TryGetProperty("error", out var err)) c.T.TrySetException(new InvalidOperationException(err.Str("message")));
                    else c.T.TrySetResult(e.GetProperty("result"));
                }
                else try { Event?.Invoke(e.Str("method")!, e.Obj("params"), e.Str("sessionId")); } catch { } // the loop goes on
            }
        }
        catch { }
        _out.CompleteAdding();
        foreach (var id in _calls.Keys) Fail(id, "The browser connection is closed.");
        Closed?.Invoke();
    }
}

static class Json
{
    public static string? Str(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    public static JsonElement Obj(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;
}
