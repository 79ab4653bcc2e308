// Stand-in for the WebView2 runtime: drives Debian's chromium (/usr/bin/chromium) over the Chrome DevTools Protocol.
// Enums, event args and small data types with the shapes of Microsoft.Web.WebView2.Core (1.0.4314.35).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat { Png = 0, Jpeg = 1 }
    public enum CoreWebView2DownloadState { InProgress = 0, Interrupted = 1, Completed = 2 }
    public enum CoreWebView2DownloadInterruptReason
    {
        None = 0, FileFailed = 1, FileAccessDenied = 2, FileNoSpace = 3, FileNameTooLong = 4, FileTooLarge = 5, FileMalicious = 6,
        FileTransientError = 7, FileBlockedByPolicy = 8, FileSecurityCheckFailed = 9, FileTooShort = 10, FileHashMismatch = 11,
        NetworkFailed = 12, NetworkTimeout = 13, NetworkDisconnected = 14, NetworkServerDown = 15, NetworkInvalidRequest = 16,
        ServerFailed = 17, ServerNoRange = 18, ServerBadContent = 19, ServerUnauthorized = 20, ServerCertificateProblem = 21,
        ServerForbidden = 22, ServerUnexpectedResponse = 23, ServerContentLengthMismatch = 24, ServerCrossOriginRedirect = 25,
        UserCanceled = 26, UserShutdown = 27, UserPaused = 28, DownloadProcessCrashed = 29
    }
    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited = 0, RenderProcessExited = 1, RenderProcessUnresponsive = 2, FrameRenderProcessExited = 3, UtilityProcessExited = 4,
        SandboxHelperProcessExited = 5, GpuProcessExited = 6, PpapiPluginProcessExited = 7, PpapiBrokerProcessExited = 8, UnknownProcessExited = 9
    }
    public enum CoreWebView2WebResourceContext
    {
        All = 0, Document = 1, Stylesheet = 2, Image = 3, Media = 4, Font = 5, Script = 6, XmlHttpRequest = 7, Fetch = 8, TextTrack = 9,
        EventSource = 10, Websocket = 11, Manifest = 12, SignedExchange = 13, Ping = 14, CspViolationReport = 15, Other = 16
    }

    public class CoreWebView2Deferral : IDisposable
    {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        internal CoreWebView2Deferral() { }
        public void Complete() { Done.TrySetResult(true); }
        public void Dispose() { }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool redirected, ulong id) { Uri = uri; IsRedirected = redirected; NavigationId = id; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
        public bool IsRedirected { get; private set; }
        public ulong NavigationId { get; private set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, ulong id) { IsSuccess = ok; NavigationId = id; }
        public bool IsSuccess { get; private set; }
        public ulong NavigationId { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
        public bool IsUserInitiated { get; private set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
        /// <summary>The message if the page posted a string; otherwise throws ArgumentException, like the real one.</summary>
        public string TryGetWebMessageAsString()
        {
            object v = null;
            try { v = Json.Parse(WebMessageAsJson); } catch { }
            string s = v as string;
            if (s == null) throw new ArgumentException("The web message is not a string.");
            return s;
        }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        readonly Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal CoreWebView2HttpRequestHeaders(IDictionary<string, object> src)
        {
            if (src != null) foreach (var kv in src) h[kv.Key] = Convert.ToString(kv.Value);
        }
        public bool Contains(string name) { return h.ContainsKey(name ?? ""); }
        public string GetHeader(string name) { string v; if (h.TryGetValue(name ?? "", out v)) return v; throw new ArgumentException("Header not found: " + name); }
        public void SetHeader(string name, string value) { h[name] = value; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method, CoreWebView2HttpRequestHeaders headers) { Uri = uri; Method = method; Headers = headers; }
        public string Uri { get; set; }
        public string Method { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; private set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal string HeaderText;
        internal CoreWebView2WebResourceResponse(Stream content, int status, string reason, string headers) { Content = content; StatusCode = status; ReasonPhrase = reason; HeaderText = headers ?? ""; }
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest req, CoreWebView2WebResourceContext ctx) { Request = req; ResourceContext = ctx; }
        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceContext ResourceContext { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() { if (Deferral == null) Deferral = new CoreWebView2Deferral(); return Deferral; }
    }

    public class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation(string uri, string path) { Uri = uri; ResultFilePath = path; }
        public string Uri { get; private set; }
        public string ResultFilePath { get; internal set; }
        public CoreWebView2DownloadState State { get; internal set; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; internal set; }
        public long BytesReceived { get; internal set; }
        public ulong? TotalBytesToReceive { get; internal set; }
        public event EventHandler<object> StateChanged;
        public event EventHandler<object> BytesReceivedChanged;
        internal Action CancelAction;
        public void Cancel() { if (CancelAction != null) CancelAction(); }
        internal void RaiseState() { var h = StateChanged; if (h != null) h(this, null); }
        internal void RaiseBytes() { var h = BytesReceivedChanged; if (h != null) h(this, null); }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation op) { DownloadOperation = op; ResultFilePath = op.ResultFilePath; }
        public CoreWebView2DownloadOperation DownloadOperation { get; private set; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie() { }
        public string Name { get; internal set; }
        public string Value { get; set; }
        public string Domain { get; internal set; }
        public string Path { get; internal set; }
        public bool IsHttpOnly { get; set; }
        public bool IsSecure { get; set; }
        public bool IsSession { get; internal set; }
    }
}
