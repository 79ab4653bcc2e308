// Stand-in for the WebView2 runtime: drives Debian's chromium (/usr/bin/chromium) over the Chrome DevTools Protocol.
// CoreWebView2: one page target of the headless chromium, attached with a flattened DevTools session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        const string Binding = "__wv2_bridge";
        // Defines window.chrome.webview (postMessage, hostObjects.<name>.<Method>(...) -> Promise) over the binding.
        const string Shim = "(function(){var b=window.__wv2_bridge;if(!b||(window.chrome&&window.chrome.webview))return;var p={},n=0,w={};" +
            "function call(o,m,a){return new Promise(function(res,rej){var i=++n;p[i]=[res,rej];b('c'+JSON.stringify({i:i,o:o,m:m,a:a}));});}" +
            "w.postMessage=function(m){b('m'+JSON.stringify(m===undefined?null:m));};w.addEventListener=function(){};w.removeEventListener=function(){};" +
            "w.__r=function(i,ok,v){var f=p[i];delete p[i];if(f){if(ok)f[0](v);else f[1](new Error(v));}};" +
            "w.hostObjects=new Proxy({},{get:function(t,o){if(typeof o!=='string'||(window.__wv2names||[]).indexOf(o)<0)return undefined;" +
            "return new Proxy({},{get:function(t2,m){if(m==='then'||typeof m!=='string')return undefined;return function(){return call(o,m,Array.prototype.slice.call(arguments));};}});}});" +
            "if(!window.chrome)window.chrome={};window.chrome.webview=w;" +
            // DocumentTitle / DocumentTitleChanged from the top document
            "var lt;function tt(){var t=document.title||location.href;if(t!==lt){lt=t;b('t'+t);}}if(window.top===window)document.addEventListener('DOMContentLoaded'," +
            "function(){tt();try{new MutationObserver(tt).observe(document.head||document.documentElement,{subtree:true,childList:true,characterData:true});}catch(e){}});})();";

        internal readonly CdpBrowser B;
        readonly WinForms.WebView2 owner;
        internal string TargetId;
        internal volatile string SessionId;
        volatile string source = "about:blank", title = "", lastTitle;
        volatile bool navFailed;
        ulong navId;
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
            Call("Runtime.runIfWaitingForDebugger", null);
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
            if (h == null) return;
            try { h(this, a); } catch (Exception ex) { Console.Error.WriteLine("WebView2 event handler: " + ex); }
        }

        public void Navigate(string uri)
        {
            Uri u;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) throw new ArgumentException("Value does not fall within the expected range.", "uri");
            Go(uri);
        }

        public void NavigateToString(string htmlContent)
        {
            Go("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent ?? "")));
        }

        void Go(string url)
        {
            // http(s) navigations raise NavigationStarting from Fetch.requestPaused; other schemes here.
            if (url.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https:", StringComparison.OrdinalIgnoreCase)) { Call("Page.navigate", new { url = url }); return; }
            owner.Post(() =>
            {
                var a = new CoreWebView2NavigationStartingEventArgs(url, false, ++navId);
                Raise(NavigationStarting, a);
                if (!a.Cancel) Call("Page.navigate", new { url = url });
            });
        }

        public void Reload() { Call("Page.reload", null); }

        /// <summary>Runs the script in the top document; the result as JSON text ("null" for undefined or an exception).</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var r = await Call("Runtime.evaluate", new { expression = javaScript ?? "", returnByValue = true, userGesture = true }).ConfigureAwait(false);
            if (r.Result.ContainsKey("exceptionDetails")) return "null";
            return Json.Raw(Json.Raw(r.RawResult, "result"), "value") ?? "null";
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

        // ---- host objects: window.chrome.webview.hostObjects.<name>.<Method>(args) -> Promise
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
            var d = Json.Parse(json) as Dictionary<string, object>;
            string id = Json.S(d, "i"), name = Json.S(d, "o"), method = Json.S(d, "m");
            object[] args = (d != null && d.ContainsKey("a") ? d["a"] as object[] : null) ?? new object[0];
            bool ok = false; string val;
            try
            {
                object target;
                lock (hosts) hosts.TryGetValue(name ?? "", out target);
                if (target == null) throw new InvalidOperationException("Host object '" + name + "' is not available.");
                MethodInfo mi = null;
                foreach (var m in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    var ps = m.GetParameters();
                    if (m.Name != method || ps.Length < args.Length) continue;
                    bool fits = true;
                    for (int i = args.Length; i < ps.Length; i++) fits &= ps[i].IsOptional;
                    if (fits && (mi == null || ps.Length < mi.GetParameters().Length)) mi = m;
                }
                if (mi == null) throw new MissingMethodException(name, method);
                var pars = mi.GetParameters();
                var call = new object[pars.Length];
                for (int i = 0; i < pars.Length; i++) call[i] = i < args.Length ? ToType(args[i], pars[i].ParameterType) : pars[i].DefaultValue;
                object r = mi.Invoke(target, call);
                var task = r as Task;
                if (task != null)
                {
                    task.Wait();
                    var rp = task.GetType().IsGenericType ? task.GetType().GetProperty("Result") : null;
                    r = rp != null && rp.PropertyType.Name != "VoidTaskResult" ? rp.GetValue(task) : null;
                }
                val = Json.Str(r); ok = true;
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null && (ex is TargetInvocationException || ex is AggregateException)) ex = ex.InnerException;
                val = Json.Str(ex.Message);
            }
            Call("Runtime.evaluate", new { expression = "window.chrome.webview.__r(" + id + "," + (ok ? "true" : "false") + "," + val + ")", contextId = contextId });
        }

        static object ToType(object v, Type t)
        {
            if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(v)) return v;
            if (t == typeof(string)) return v is string ? v : (v is Dictionary<string, object> || v is object[]) ? Json.Str(v) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(v));
            return Convert.ChangeType(v, t, System.Globalization.CultureInfo.InvariantCulture);
        }

        // ---- web resource interception (Fetch domain)
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            var re = new Regex("^" + Regex.Escape(uri ?? "*").Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            lock (filters) filters.Add(new KeyValuePair<Regex, CoreWebView2WebResourceContext>(re, ResourceContext));
            UpdateFetch();
        }

        Task UpdateFetch()
        {
            // Main-frame documents always pause (NavigationStarting); everything pauses once a filter exists.
            bool any; lock (filters) any = filters.Count > 0;
            object pat = any ? (object)new { urlPattern = "*", requestStage = "Request" } : new { urlPattern = "*", resourceType = "Document", requestStage = "Request" };
            return Call("Fetch.enable", new { patterns = new[] { pat } });
        }

        static CoreWebView2WebResourceContext Ctx(string t)
        {
            switch (t)
            {
                case "XHR": return CoreWebView2WebResourceContext.XmlHttpRequest;
                case "WebSocket": return CoreWebView2WebResourceContext.Websocket;
                case "CSPViolationReport": return CoreWebView2WebResourceContext.CspViolationReport;
            }
            CoreWebView2WebResourceContext c;
            return Enum.TryParse(t ?? "", false, out c) && c != CoreWebView2WebResourceContext.All ? c : CoreWebView2WebResourceContext.Other;
        }

        void Continue(string rid) { Call("Fetch.continueRequest", new { requestId = rid }); }

        void OnPaused(Dictionary<string, object> p)
        {
            string rid = Json.S(p, "requestId"), type = Json.S(p, "resourceType");
            var req = Json.D(p, "request");
            string url = Json.S(req, "url"), method = Json.S(req, "method");
            bool nav = type == "Document" && Json.S(p, "frameId") == TargetId, filt;
            var ctx = Ctx(type);
            lock (filters) filt = filters.Exists(f => (f.Value == CoreWebView2WebResourceContext.All || f.Value == ctx) && f.Key.IsMatch(url ?? ""));
            if ((!nav && !filt) || !owner.Post(() =>
            {
                if (nav)
                {
                    var a = new CoreWebView2NavigationStartingEventArgs(url, p.ContainsKey("redirectedRequestId"), ++navId);
                    Raise(NavigationStarting, a);
                    if (a.Cancel)
                    {
                        Call("Fetch.failRequest", new { requestId = rid, errorReason = "Aborted" });
                        Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(false, navId));
                        return;
                    }
                }
                if (!filt) { Continue(rid); return; }
                var e = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(url, method, new CoreWebView2HttpRequestHeaders(Json.D(req, "headers"))), ctx);
                Raise(WebResourceRequested, e);
                // The handler may hold a deferral across its own awaits; decide once it completes.
                (e.Deferral == null ? Task.FromResult(true) : e.Deferral.Done.Task).ContinueWith(_ => Finish(rid, e));
            })) Continue(rid);
        }

        void Finish(string rid, CoreWebView2WebResourceRequestedEventArgs e)
        {
            var r = e.Response;
            if (r == null) { Continue(rid); return; }
            try
            {
                byte[] body = new byte[0];
                if (r.Content != null)
                {
                    using (var ms = new MemoryStream()) { r.Content.CopyTo(ms); body = ms.ToArray(); }
                    try { r.Content.Dispose(); } catch { }
                }
                var hs = new List<object>();
                foreach (var line in r.HeaderText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int c = line.IndexOf(':');
                    if (c > 0) hs.Add(new Dictionary<string, object> { { "name", line.Substring(0, c).Trim() }, { "value", line.Substring(c + 1).Trim() } });
                }
                var prm = new Dictionary<string, object> { { "requestId", rid }, { "responseCode", r.StatusCode }, { "responseHeaders", hs }, { "body", Convert.ToBase64String(body) } };
                if (!string.IsNullOrEmpty(r.ReasonPhrase)) prm["responsePhrase"] = r.ReasonPhrase;
                Call("Fetch.fulfillRequest", prm);
            }
            catch (Exception ex) { Console.Error.WriteLine("WebView2 response: " + ex.Message); Continue(rid); }
        }

        // ---- events from the page session (DevTools receive thread)
        internal void OnEvent(string m, Dictionary<string, object> p)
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
                    navFailed = bad != null;
                    source = bad ?? Json.S(f, "url") ?? "";
                    break;
                case "Page.navigatedWithinDocument":
                    if (Json.S(p, "frameId") == TargetId) source = Json.S(p, "url") ?? source;
                    break;
                case "Page.loadEventFired":
                    bool ok = !navFailed;
                    owner.Post(() => Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(ok, navId)));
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
                        ThreadPool.QueueUserWorkItem(_ => HostCall(pl.Substring(1), ctx));
                    }
                    break;
                case "Page.windowOpen":
                    string url = Json.S(p, "url");
                    bool gesture = Json.S(p, "userGesture") == "True";
                    owner.Post(() =>
                    {
                        var a = new CoreWebView2NewWindowRequestedEventArgs(url, gesture);
                        Raise(NewWindowRequested, a);
                        if (!a.Handled && !string.IsNullOrEmpty(url)) Go(url); // no popup windows here: open it in this view
                    });
                    break;
                case "Page.javascriptDialogOpening": owner.Post(() => Dialog(p)); break;
                case "Page.fileChooserOpened": owner.Post(() => ChooseFiles(p)); break;
            }
        }

        void OnTitle(string t)
        {
            if (t == null || t == lastTitle) return;
            lastTitle = t;
            owner.Post(() => { title = t; Raise(DocumentTitleChanged, null); });
        }

        internal void OnCrash(CoreWebView2ProcessFailedKind kind)
        {
            owner.Post(() => Raise(ProcessFailed, new CoreWebView2ProcessFailedEventArgs(kind)));
        }

        void Dialog(Dictionary<string, object> p)
        {
            string type = Json.S(p, "type"), msg = Json.S(p, "message") ?? "";
            bool ok = true;
            if (type == "alert") MessageBox.Show(owner.FindForm(), msg, title);
            else if (type == "confirm" || type == "beforeunload") ok = MessageBox.Show(owner.FindForm(), msg, title, MessageBoxButtons.OKCancel) == DialogResult.OK;
            Call("Page.handleJavaScriptDialog", new { accept = ok, promptText = Json.S(p, "defaultPrompt") ?? "" });
        }

        void ChooseFiles(Dictionary<string, object> p)
        {
            using (var d = new OpenFileDialog { Multiselect = Json.S(p, "mode") == "selectMultiple" })
                if (d.ShowDialog(owner.FindForm()) == DialogResult.OK)
                    Call("DOM.setFileInputFiles", new { files = d.FileNames, backendNodeId = (int)Json.N(p, "backendNodeId") });
        }

        // ---- downloads (Browser.setDownloadBehavior allowAndName into a temp folder, moved when complete)
        internal void OnDownloadBegin(Dictionary<string, object> p)
        {
            string guid = Json.S(p, "guid"), name = Json.S(p, "suggestedFilename");
            if (string.IsNullOrEmpty(name)) name = "download";
            string dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads"), path = Path.Combine(dir, name);
            for (int i = 1; File.Exists(path); i++) path = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name));
            var op = new CoreWebView2DownloadOperation(Json.S(p, "url"), path);
            op.CancelAction = () => B.Send("Browser.cancelDownload", new { guid = guid }, null);
            lock (downloads) downloads[guid] = op;
            owner.Post(() =>
            {
                var a = new CoreWebView2DownloadStartingEventArgs(op);
                Raise(DownloadStarting, a);
                if (!string.IsNullOrEmpty(a.ResultFilePath)) op.ResultFilePath = a.ResultFilePath;
                if (a.Cancel) op.Cancel();
            });
        }

        internal void OnDownloadProgress(Dictionary<string, object> p)
        {
            string guid = Json.S(p, "guid"), state = Json.S(p, "state");
            CoreWebView2DownloadOperation op;
            lock (downloads) { downloads.TryGetValue(guid ?? "", out op); if (op != null && state != "inProgress") downloads.Remove(guid); }
            lock (B.Downloads) if (state != "inProgress") B.Downloads.Remove(guid ?? "");
            if (op == null) return;
            long got = (long)Json.N(p, "receivedBytes"), total = (long)Json.N(p, "totalBytes");
            owner.Post(() =>
            {
                if (total > 0) op.TotalBytesToReceive = (ulong)total;
                if (got != op.BytesReceived) { op.BytesReceived = got; op.RaiseBytes(); }
                if (state == "inProgress") return;
                if (state == "completed")
                {
                    try
                    {
                        string dst = Path.GetFullPath(op.ResultFilePath), dir = Path.GetDirectoryName(dst);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        if (File.Exists(dst)) File.Delete(dst);
                        File.Move(Path.Combine(B.DownloadDir, guid), dst);
                        op.State = CoreWebView2DownloadState.Completed;
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("WebView2 download: " + ex.Message);
                        op.State = CoreWebView2DownloadState.Interrupted; op.InterruptReason = CoreWebView2DownloadInterruptReason.FileFailed;
                    }
                }
                else { op.State = CoreWebView2DownloadState.Interrupted; op.InterruptReason = CoreWebView2DownloadInterruptReason.UserCanceled; }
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
        public string UserAgent
        {
            get { return ua; }
            set { ua = value ?? ""; core.Call("Emulation.setUserAgentOverride", new { userAgent = ua }); }
        }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2CookieManager
    {
        readonly CoreWebView2 core;
        internal CoreWebView2CookieManager(CoreWebView2 core) { this.core = core; }

        public async Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            var r = await core.Call("Network.getCookies", string.IsNullOrEmpty(uri) ? (object)"{}" : new { urls = new[] { uri } }).ConfigureAwait(false);
            var list = new List<CoreWebView2Cookie>();
            object arr;
            if (r.Result.TryGetValue("cookies", out arr) && arr is object[])
                foreach (var c in (object[])arr)
                    list.Add(new CoreWebView2Cookie
                    {
                        Name = Json.S(c, "name"), Value = Json.S(c, "value"), Domain = Json.S(c, "domain"), Path = Json.S(c, "path"),
                        IsHttpOnly = Json.S(c, "httpOnly") == "True", IsSecure = Json.S(c, "secure") == "True", IsSession = Json.S(c, "session") == "True"
                    });
            return list;
        }

        public void DeleteAllCookies() { core.Call("Network.clearBrowserCookies", null); }
    }
}
