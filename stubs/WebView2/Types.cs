// Stand-in for the WebView2 runtime: drives Debian's chromium (/usr/bin/chromium) over the Chrome DevTools Protocol.
// Enums, event args and small types of Microsoft.Web.WebView2.Core (1.0.4314.35 shapes; only the members the app uses).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat { Png = 0, Jpeg = 1 }
    public enum CoreWebView2DownloadState { InProgress = 0, Interrupted = 1, Completed = 2 }
    public enum CoreWebView2DownloadInterruptReason { None = 0, FileFailed = 1, NetworkFailed = 12, UserCanceled = 26 }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited = 0, RenderProcessExited = 1 }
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
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok) { IsSuccess = ok; }
        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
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
            string s = null;
            try { s = Json.Parse(WebMessageAsJson) as string; } catch { }
            if (s == null) throw new ArgumentException("The web message is not a string.");
            return s;
        }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        readonly Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal CoreWebView2HttpRequestHeaders(IDictionary<string, object> src) { if (src != null) foreach (var kv in src) h[kv.Key] = Convert.ToString(kv.Value); }
        public bool Contains(string name) { return h.ContainsKey(name ?? ""); }
        public string GetHeader(string name) { string v; if (h.TryGetValue(name ?? "", out v)) return v; throw new ArgumentException("Header not found: " + name); }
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
        public CoreWebView2Deferral GetDeferral() { return Deferral ?? (Deferral = new CoreWebView2Deferral()); }
    }

    public class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation(string uri, string path) { Uri = uri; ResultFilePath = path; }
        public string Uri { get; private set; }
        public string ResultFilePath { get; internal set; }
        public long BytesReceived { get; internal set; }
        public CoreWebView2DownloadState State { get; internal set; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; internal set; }
        public event EventHandler<object> StateChanged;
        internal Action CancelAction;
        public void Cancel() { CancelAction(); }
        internal void RaiseState() { var h = StateChanged; if (h != null) h(this, null); }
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
        internal CoreWebView2Cookie(string name, string value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public string Value { get; set; }
    }
}
