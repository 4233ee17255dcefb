// Stand-in for Microsoft's WebView2 on Debian's headless Chromium over the DevTools protocol:
// the small value types, enums and event arguments the till uses.
using System.Text.Json;
namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Only Document here; WebView2's enum has many more contexts, such as Image, Script and All.
/// </summary>
public enum CoreWebView2WebResourceContext { Document }
public enum CoreWebView2PrintOrientation { Portrait, Landscape }
public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }
/// <summary>
/// A subset: WebView2 defines many more error statuses, such as ConnectionReset and the certificate
/// errors.
/// </summary>
public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, HostNameNotResolved, Disconnected, OperationCanceled }

public sealed class CoreWebView2Settings
{
    readonly CoreWebView2 _core;
    internal CoreWebView2Settings(CoreWebView2 core) => _core = core;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    // Read from and written to Chromium: the server sees exactly this on every request.
    public string UserAgent { get => _core.UserAgent; set => _core.UserAgent = value; }
}

public sealed class CoreWebView2PrintSettings
{
    internal CoreWebView2PrintSettings() { }
    public string PrinterName { get; set; } = "";
    public bool ShouldPrintHeaderAndFooter { get; set; }
    public bool ShouldPrintBackgrounds { get; set; }
    /// <summary>
    /// The margins default to 0 here, while WebView2 defaults each of them to about 0.4 in.
    /// </summary>
    public double MarginTop { get; set; }
    public double MarginBottom { get; set; }
    public double MarginLeft { get; set; }
    public double MarginRight { get; set; }
    public double PageWidth { get; set; } = 8.5;
    public double PageHeight { get; set; } = 11;
    public double ScaleFactor { get; set; } = 1;
    public CoreWebView2PrintOrientation Orientation { get; set; }
}

/// <summary>
/// Unlike WebView2, whose response exposes these as public properties with Headers as a header
/// collection, this stub keeps them internal and keeps the headers as the raw string.
/// </summary>
public sealed class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(Stream content, int status, string reason, string headers)
    { Content = content; StatusCode = status; ReasonPhrase = reason; Headers = headers; }
    internal readonly Stream Content;
    internal readonly int StatusCode;
    internal readonly string ReasonPhrase, Headers;       // headers: "Name: value\r\nName: value"
}

public sealed class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;
    public string Uri { get; }
}

public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceRequestedEventArgs(string uri) => Request = new(uri);
    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status) { IsSuccess = ok; WebErrorStatus = status; }
    public bool IsSuccess { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public sealed class CoreWebView2Deferral
{
    readonly Action _done;
    int _completed;
    internal CoreWebView2Deferral(Action done) => _done = done;
    public void Complete() { if (Interlocked.Exchange(ref _completed, 1) == 0) _done(); }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
    internal CoreWebView2Deferral? Deferral;
    internal readonly TaskCompletionSource<bool> Decided = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public string Uri { get; }
    public bool Handled { get; set; }
    public CoreWebView2? NewWindow { get; set; }
    // Holds the decision open across the handler's awaits until Complete().
    public CoreWebView2Deferral GetDeferral() => Deferral ??= new(() => Decided.TrySetResult(true));
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    readonly string _json;
    readonly bool _isString;
    internal CoreWebView2WebMessageReceivedEventArgs(string json, bool isString, string source) { _json = json; _isString = isString; Source = source; }
    // The address of the document that posted the message.
    public string Source { get; }
    // Like WebView2: only a string message can be read as a string.
    public string TryGetWebMessageAsString() =>
        _isString ? JsonSerializer.Deserialize<string>(_json)! : throw new ArgumentException("The web message is not a string.");
}

public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    internal CoreWebView2ProcessFailedEventArgs() { }
}
