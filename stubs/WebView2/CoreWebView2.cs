// Stand-in for the WebView2 runtime: drives Debian's chromium (/usr/bin/chromium) over the Chrome DevTools Protocol.
// CoreWebView2: one page target of that chromium, attached with a flattened DevTools session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dict = System.Collections.Generic.Dictionary<string, object>;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        /// <summary>
        /// The shim's addEventListener and removeEventListener do nothing, so page scripts never
        /// receive messages from the host, whereas in WebView2 they register handlers for such
        /// messages. Its hostObjects proxies only call methods, with no property reads or writes
        /// and no sync variant as WebView2 offers.
        /// </summary>
        const string Binding = "__wv2_bridge";
        // window.chrome.webview over the binding: postMessage, hostObjects.<name>.<Method>(...) -> Promise, and title reports.
        const string Shim = "(function(){var b=window.__wv2_bridge;if(!b||(window.chrome&&window.chrome.webview))return;var p={},n=0,w={};" +
            "function call(o,m,a){return new Promise(function(res,rej){var i=++n;p[i]=[res,rej];b('c'+JSON.stringify({i:i,o:o,m:m,a:a}));});}" +
            "w.postMessage=function(m){b('m'+JSON.stringify(m===undefined?null:m));};w.addEventListener=function(){};w.removeEventListener=function(){};" +
            "w.__r=function(i,ok,v){var f=p[i];delete p[i];if(f){if(ok)f[0](v);else f[1](new Error(v));}};" +
            "w.hostObjects=new Proxy({},{get:function(t,o){if(typeof o!=='string'||(window.__wv2names||[]).indexOf(o)<0)return undefined;" +
            "return new Proxy({},{get:function(t2,m){if(m==='then'||typeof m!=='string')return undefined;return function(){return call(o,m,Array.prototype.slice.call(arguments));};}});}});" +
            "if(!window.chrome)window.chrome={};window.chrome.webview=w;" +
            "var lt;function tt(){if(document.title!==lt){lt=document.title;b('t'+lt);}}if(window.top===window)document.addEventListener('DOMContentLoaded'," +
            "function(){tt();try{new MutationObserver(tt).observe(document.head||document.documentElement,{subtree:true,childList:true,characterData:true});}catch(e){}});})();";

        internal readonly CdpBrowser B;
        readonly WinForms.WebView2 owner;
        internal string TargetId;
        internal volatile string SessionId;
        volatile string source = "about:blank", title = "", lastTitle;
        volatile bool navFailed;
        internal volatile bool Committed;
        volatile int httpStatus;
        readonly Dictionary<string, object> hosts = new Dictionary<string, object>();
        string hostNames = "[]";
        Task<CdpReply> namesScript;
        readonly List<KeyValuePair<Regex, CoreWebView2WebResourceContext>> filters = new List<KeyValuePair<Regex, CoreWebView2WebResourceContext>>();
        readonly Dictionary<string, CoreWebView2DownloadOperation> downloads = new Dictionary<string, CoreWebView2DownloadOperation>();

        internal CoreWebView2(CoreWebView2Environment env, WinForms.WebView2 owner)
        {
            Environment = env; B = env.Browser; this.owner = owner;
            Settings = new CoreWebView2Settings(this) { ua = B.UserAgent };
            CookieManager = new CoreWebView2CookieManager(this);
        }

        internal Task<CdpReply> Call(string method, object prms) { return B.Send(method, prms, SessionId); }

        internal async Task InitAsync()
        {
            TargetId = Json.S((await B.Send("Target.createTarget", new { url = "about:blank" }, null).ConfigureAwait(false)).Result, "targetId");
            var auto = B.Attached(TargetId).Task;
            if (await Task.WhenAny(auto, Task.Delay(10000)).ConfigureAwait(false) == auto) SessionId = auto.Result;
            else SessionId = Json.S((await B.Send("Target.attachToTarget", new { targetId = TargetId, flatten = true }, null).ConfigureAwait(false)).Result, "sessionId");
            lock (B.Views) B.Views.Add(this);
            await Task.WhenAll(Call("Page.enable", null), Call("Runtime.enable", null), Call("Runtime.addBinding", new { name = Binding }),
                Call("Page.addScriptToEvaluateOnNewDocument", new { source = Shim }), Call("Page.setInterceptFileChooserDialog", new { enabled = true }),
                Call("Emulation.setFocusEmulationEnabled", new { enabled = true }), Call("Emulation.setUserAgentOverride", new { userAgent = B.UserAgent }),
                UpdateFetch()).ConfigureAwait(false);
            _ = Call("Runtime.runIfWaitingForDebugger", null);
        }

        internal void Close()
        {
            lock (B.Views) B.Views.Remove(this);
            if (TargetId != null) B.Send("Target.closeTarget", new { targetId = TargetId }, null);
        }

        public string Source { get { return source; } }
        public string DocumentTitle { get { return title; } }
        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2CookieManager CookieManager { get; private set; }
        public CoreWebView2Environment Environment { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        void Raise<T>(EventHandler<T> h, T a)
        {
            try { if (h != null) h(this, a); } catch (Exception ex) { Console.Error.WriteLine("WebView2 event handler: " + ex); }
        }

        public void Navigate(string uri)
        {
            Uri u;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) throw new ArgumentException("Value does not fall within the expected range.", "uri");
            Go(uri);
        }

        public void NavigateToString(string htmlContent)
        {
            // There is no size check on the content here, unlike WebView2, which rejects HTML
            // strings larger than 2 MB.
            Go("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent ?? "")));
        }

        void Go(string url)
        {
            // http(s) navigations raise NavigationStarting from Fetch.requestPaused; other schemes here.
            if (Regex.IsMatch(url, "^https?:", RegexOptions.IgnoreCase)) { Call("Page.navigate", new { url = url }); return; }
            owner.Post(() =>
            {
                var a = new CoreWebView2NavigationStartingEventArgs(url);
                Raise(NavigationStarting, a);
                // A non-HTTP navigation cancelled here raises no NavigationCompleted, whereas
                // WebView2 raises it with IsSuccess false.
                if (!a.Cancel) Call("Page.navigate", new { url = url });
            });
        }

        public void Reload() { Call("Page.reload", null); }

        /// <summary>Runs the script in the top document; the result as JSON text ("null" for undefined or an exception).</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var r = await Call("Runtime.evaluate", new { expression = javaScript ?? "", returnByValue = true, userGesture = true }).ConfigureAwait(false);
            return r.Result.ContainsKey("exceptionDetails") ? "null" : Json.Raw(Json.Raw(r.RawResult, "result"), "value") ?? "null";
        }

        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            return (await Call(methodName, parametersAsJson ?? "{}").ConfigureAwait(false)).RawResult;
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Json.S((await Call("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript ?? "" }).ConfigureAwait(false)).Result, "identifier");
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var r = await Call("Page.captureScreenshot", new { format = imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? "jpeg" : "png" }).ConfigureAwait(false);
            byte[] b = Convert.FromBase64String(Json.S(r.Result, "data") ?? "");
            imageStream.Write(b, 0, b.Length);
        }

        // ---- host objects: window.chrome.webview.hostObjects.<name>.<Method>(args) -> Promise of the .NET result
        public void AddHostObjectToScript(string name, object rawObject)
        {
            if (name == null || rawObject == null) throw new ArgumentNullException(name == null ? "name" : "rawObject");
            lock (hosts) hosts[name] = rawObject;
            SyncHostNames();
        }

        public void RemoveHostObjectFromScript(string name)
        {
            lock (hosts) hosts.Remove(name ?? "");
            SyncHostNames();
        }

        void SyncHostNames()
        {
            // The page sees only the registered names; each change adds a newer script and drops the older one.
            string names;
            lock (hosts) { names = Json.Str(new List<string>(hosts.Keys)); if (names == hostNames) return; hostNames = names; }
            string js = "window.__wv2names=" + names + ";";
            var prev = namesScript;
            namesScript = Call("Page.addScriptToEvaluateOnNewDocument", new { source = js });
            if (prev != null) prev.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) Call("Page.removeScriptToEvaluateOnNewDocument", new { identifier = Json.S(t.Result.Result, "identifier") }); });
            Call("Runtime.evaluate", new { expression = js });
        }

        void HostCall(string json, int contextId)
        {
            var d = Json.Parse(json) as Dict;
            string name = Json.S(d, "o") ?? "", method = Json.S(d, "m"), val;
            object[] args = d["a"] as object[] ?? new object[0];
            bool ok = false;
            try
            {
                object target;
                lock (hosts) hosts.TryGetValue(name, out target);
                if (target == null) throw new InvalidOperationException("Host object '" + name + "' is not available.");
                MethodInfo mi = null;
                foreach (var m in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    var ps = m.GetParameters();
                    if (m.Name == method && ps.Length >= args.Length && Array.TrueForAll(ps, x => x.Position < args.Length || x.IsOptional) && (mi == null || ps.Length < mi.GetParameters().Length)) mi = m;
                }
                if (mi == null) throw new MissingMethodException(name, method);
                var pars = mi.GetParameters();
                var call = new object[pars.Length];
                for (int i = 0; i < pars.Length; i++) call[i] = i < args.Length ? ToType(args[i], pars[i].ParameterType) : pars[i].DefaultValue;
                val = Json.Str(mi.Invoke(target, call)); ok = true;
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null && (ex is TargetInvocationException || ex is AggregateException)) ex = ex.InnerException;
                val = Json.Str(ex.Message);
            }
            Call("Runtime.evaluate", new { expression = "window.chrome.webview.__r(" + Json.S(d, "i") + "," + (ok ? "true," : "false,") + val + ")", contextId = contextId });
        }

        static object ToType(object v, Type t)
        {
            if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(v)) return v;
            if (t == typeof(string)) return v is Dict || v is object[] ? Json.Str(v) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            return Convert.ChangeType(v, Nullable.GetUnderlyingType(t) ?? t, System.Globalization.CultureInfo.InvariantCulture);
        }

        // ---- web resource interception (Fetch domain, request stage)
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            var re = new Regex("^" + Regex.Escape(uri ?? "*").Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            lock (filters) filters.Add(new KeyValuePair<Regex, CoreWebView2WebResourceContext>(re, ResourceContext));
            UpdateFetch();
        }

        Task UpdateFetch()
        {
            // Documents always pause (NavigationStarting; their HTTP status at the response stage); everything pauses once a filter exists.
            bool any; lock (filters) any = filters.Count > 0;
            return Call("Fetch.enable", new { patterns = new[] { any ? (object)new { urlPattern = "*" } : new { urlPattern = "*", resourceType = "Document" },
                new { urlPattern = "*", resourceType = "Document", requestStage = "Response" } } });
        }

        static CoreWebView2WebResourceContext Ctx(string t)
        {
            CoreWebView2WebResourceContext c;
            t = t == "XHR" ? "XmlHttpRequest" : t == "WebSocket" ? "Websocket" : t == "CSPViolationReport" ? "CspViolationReport" : t ?? "";
            return Enum.TryParse(t, out c) && c != CoreWebView2WebResourceContext.All ? c : CoreWebView2WebResourceContext.Other;
        }

        void Continue(string rid) { Call("Fetch.continueRequest", new { requestId = rid }); }

        void OnPaused(Dict p)
        {
            string rid = Json.S(p, "requestId"), type = Json.S(p, "resourceType");
            var req = Json.D(p, "request");
            string url = Json.S(req, "url") ?? "", method = Json.S(req, "method");
            bool nav = type == "Document" && Json.S(p, "frameId") == TargetId, filt;
            var ctx = Ctx(type);
            if (p.ContainsKey("responseStatusCode") || p.ContainsKey("responseErrorReason")) { if (nav) httpStatus = (int)Json.N(p, "responseStatusCode"); Continue(rid); return; }
            lock (filters) filt = filters.Exists(f => (f.Value == CoreWebView2WebResourceContext.All || f.Value == ctx) && f.Key.IsMatch(url));
            if ((!nav && !filt) || !owner.Post(() =>
            {
                if (nav)
                {
                    var a = new CoreWebView2NavigationStartingEventArgs(url);
                    Raise(NavigationStarting, a);
                    if (a.Cancel)
                    {
                        Call("Fetch.failRequest", new { requestId = rid, errorReason = "Aborted" });
                        Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(false));
                        return;
                    }
                }
                if (!filt) { Continue(rid); return; }
                var e = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(url, method, new CoreWebView2HttpRequestHeaders(Json.D(req, "headers"))), ctx);
                Raise(WebResourceRequested, e);
                // The handler may hold a deferral across its own awaits: decide once it is completed.
                (e.Deferral == null ? Task.FromResult(true) : e.Deferral.Done.Task).ContinueWith(_ => Respond(rid, e.Response));
            })) Continue(rid);
        }

        void Respond(string rid, CoreWebView2WebResourceResponse r)
        {
            if (r == null) { Continue(rid); return; }
            try
            {
                var body = new MemoryStream();
                if (r.Content != null) using (r.Content) r.Content.CopyTo(body);
                var hs = new List<Dict>();
                foreach (var line in r.HeaderText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    if (line.IndexOf(':') > 0) hs.Add(new Dict { { "name", line.Substring(0, line.IndexOf(':')).Trim() }, { "value", line.Substring(line.IndexOf(':') + 1).Trim() } });
                var prm = new Dict { { "requestId", rid }, { "responseCode", r.StatusCode }, { "responseHeaders", hs }, { "body", Convert.ToBase64String(body.ToArray()) } };
                if (!string.IsNullOrEmpty(r.ReasonPhrase)) prm["responsePhrase"] = r.ReasonPhrase;
                Call("Fetch.fulfillRequest", prm);
            }
            catch (Exception ex) { Console.Error.WriteLine("WebView2 response: " + ex.Message); Continue(rid); }
        }

        // ---- events of the page session (on the DevTools receive thread)
        internal void OnEvent(string m, Dict p)
        {
            switch (m)
            {
                case "Page.screencastFrame":
                    Call("Page.screencastFrameAck", new { sessionId = p["sessionId"] });
                    owner.OnFrame(Convert.FromBase64String(Json.S(p, "data")));
                    break;
                case "Fetch.requestPaused": OnPaused(p); break;
                case "Page.frameNavigated":
                    var f = Json.D(p, "frame");
                    if (Json.S(f, "parentId") != null) break;
                    string bad = Json.S(f, "unreachableUrl");
                    navFailed = bad != null || httpStatus >= 400; // like WebView2: an HTTP error page is not a success
                    httpStatus = 0;
                    source = bad ?? Json.S(f, "url") ?? "";
                    Committed = true;
                    break;
                case "Page.navigatedWithinDocument":
                    if (Json.S(p, "frameId") == TargetId) source = Json.S(p, "url") ?? source;
                    break;
                case "Page.loadEventFired":
                    bool ok = !navFailed;
                    if (string.IsNullOrEmpty(lastTitle)) OnTitle("");
                    owner.Post(() => Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(ok)));
                    break;
                case "Runtime.bindingCalled":
                    string pl = Json.S(p, "payload");
                    if (Json.S(p, "name") != Binding || string.IsNullOrEmpty(pl)) break;
                    if (pl[0] == 'm')
                    {
                        var a = new CoreWebView2WebMessageReceivedEventArgs(source, pl.Substring(1));
                        owner.Post(() => { owner.RaiseWebMessage(a); Raise(WebMessageReceived, a); });
                    }
                    else if (pl[0] == 't') OnTitle(pl.Substring(1));
                    else if (pl[0] == 'c')
                    {
                        int ctx = (int)Json.N(p, "executionContextId");
                        ThreadPool.QueueUserWorkItem(_ => HostCall(pl.Substring(1), ctx)); // the app's methods block: run them off the UI thread
                    }
                    break;
                case "Page.windowOpen":
                    string url = Json.S(p, "url");
                    owner.Post(() =>
                    {
                        var a = new CoreWebView2NewWindowRequestedEventArgs(url);
                        Raise(NewWindowRequested, a);
                        if (!a.Handled && !string.IsNullOrEmpty(url)) Go(url); // no popup windows here: it opens in this view
                    });
                    break;
                case "Page.javascriptDialogOpening": owner.Post(() => Dialog(p)); break;
                case "Page.fileChooserOpened":
                    owner.Post(() =>
                    {
                        using (var d = new OpenFileDialog { Multiselect = Json.S(p, "mode") == "selectMultiple" })
                            if (d.ShowDialog(owner.FindForm()) == DialogResult.OK)
                                Call("DOM.setFileInputFiles", new { files = d.FileNames, backendNodeId = (int)Json.N(p, "backendNodeId") });
                    });
                    break;
            }
        }

        void OnTitle(string t)
        {
            // An untitled document gets chromium's own tab title (the URL, or a PDF's file name), as WebView2 does.
            if (t == "") { B.Send("Target.getTargetInfo", new { targetId = TargetId }, null).ContinueWith(r => { if (r.Status == TaskStatus.RanToCompletion) OnTitle(Json.S(Json.D(r.Result.Result, "targetInfo"), "title") ?? " "); }); return; }
            if (t == lastTitle) return;
            lastTitle = t;
            owner.Post(() => { title = t; Raise(DocumentTitleChanged, null); });
        }

        internal void OnCrash(CoreWebView2ProcessFailedKind kind) { owner.Post(() => Raise(ProcessFailed, new CoreWebView2ProcessFailedEventArgs(kind))); }

        void Dialog(Dict p)
        {
            string type = Json.S(p, "type"), msg = Json.S(p, "message") ?? "";
            // A prompt is accepted at once with its default text and no dialog is shown, while
            // WebView2 shows a prompt box for the user's input.
            bool ok = type == "prompt" || (type == "alert" ? MessageBox.Show(owner.FindForm(), msg, title) != DialogResult.None
                : MessageBox.Show(owner.FindForm(), msg, title, MessageBoxButtons.OKCancel) == DialogResult.OK);
            Call("Page.handleJavaScriptDialog", new { accept = ok, promptText = Json.S(p, "defaultPrompt") ?? "" });
        }

        // ---- downloads (Browser.setDownloadBehavior allowAndName into a temp folder; moved to ResultFilePath when complete)
        internal void OnDownloadBegin(Dict p)
        {
            string guid = Json.S(p, "guid"), name = Json.S(p, "suggestedFilename");
            if (string.IsNullOrEmpty(name)) name = "download";
            string dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads"), path = Path.Combine(dir, name);
            for (int i = 1; File.Exists(path); i++) path = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name));
            var op = new CoreWebView2DownloadOperation(Json.S(p, "url"), path) { CancelAction = () => B.Send("Browser.cancelDownload", new { guid = guid }, null) };
            lock (downloads) downloads[guid] = op;
            owner.Post(() =>
            {
                var a = new CoreWebView2DownloadStartingEventArgs(op);
                Raise(DownloadStarting, a);
                if (!string.IsNullOrEmpty(a.ResultFilePath)) op.ResultFilePath = a.ResultFilePath;
                if (a.Cancel) op.Cancel();
            });
        }

        internal void OnDownloadProgress(Dict p)
        {
            string guid = Json.S(p, "guid") ?? "", state = Json.S(p, "state");
            CoreWebView2DownloadOperation op;
            lock (downloads) { downloads.TryGetValue(guid, out op); if (state != "inProgress") downloads.Remove(guid); }
            if (state != "inProgress") lock (B.Downloads) B.Downloads.Remove(guid);
            long got = (long)Json.N(p, "receivedBytes");
            if (op != null) owner.Post(() =>
            {
                op.BytesReceived = got;
                if (state == "inProgress") return;
                op.State = CoreWebView2DownloadState.Interrupted;
                op.InterruptReason = CoreWebView2DownloadInterruptReason.UserCanceled;
                if (state == "completed")
                    try
                    {
                        string dst = Path.GetFullPath(op.ResultFilePath);
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        if (File.Exists(dst)) File.Delete(dst);
                        File.Move(Path.Combine(B.DownloadDir, guid), dst);
                        op.State = CoreWebView2DownloadState.Completed; op.InterruptReason = CoreWebView2DownloadInterruptReason.None;
                    }
                    catch (Exception ex) { Console.Error.WriteLine("WebView2 download: " + ex.Message); op.InterruptReason = CoreWebView2DownloadInterruptReason.FileFailed; }
                op.RaiseState();
            });
        }

        internal void SetBackground(System.Drawing.Color c)
        {
            Call("Emulation.setDefaultBackgroundColorOverride", new { color = new { r = c.R, g = c.G, b = c.B, a = c.A / 255.0 } });
        }
    }

    public class CoreWebView2Settings
    {
        readonly CoreWebView2 core;
        internal string ua = "";
        internal CoreWebView2Settings(CoreWebView2 core) { this.core = core; IsStatusBarEnabled = true; }
        public string UserAgent { get { return ua; } set { ua = value ?? ""; core.Call("Emulation.setUserAgentOverride", new { userAgent = ua }); } }
        /// <summary>
        /// This value is only stored and nothing reads it, so it never shows or hides a status bar
        /// as it does in WebView2.
        /// </summary>
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2CookieManager
    {
        readonly CoreWebView2 core;
        internal CoreWebView2CookieManager(CoreWebView2 core) { this.core = core; }

        public async Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            // With no URI this asks chromium only for the current page's cookies, whereas WebView2
            // returns every cookie of the profile for an empty URI.
            var r = await core.Call("Network.getCookies", string.IsNullOrEmpty(uri) ? (object)"{}" : new { urls = new[] { uri } }).ConfigureAwait(false);
            var list = new List<CoreWebView2Cookie>();
            foreach (var c in r.Result.ContainsKey("cookies") ? r.Result["cookies"] as object[] ?? new object[0] : new object[0])
                list.Add(new CoreWebView2Cookie(Json.S(c, "name"), Json.S(c, "value")));
            return list;
        }

        public void DeleteAllCookies() { core.Call("Network.clearBrowserCookies", null); }
    }
}
