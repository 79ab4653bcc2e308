// Stand-in for the WebView2 runtime: drives Debian's chromium (/usr/bin/chromium) over the Chrome DevTools Protocol.
// This file: one headless chromium per user data folder, its DevTools WebSocket and a small JSON helper.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    internal static class Json
    {
        static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };
        public static object Parse(string s) { return Ser.DeserializeObject(s); }
        public static string Str(object o) { return Ser.Serialize(o); }
        public static Dictionary<string, object> D(object o, string k) { var d = o as Dictionary<string, object>; object v; return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null; }
        public static string S(object o, string k) { var d = o as Dictionary<string, object>; object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null; }
        public static double N(object o, string k) { var s = S(o, k); double v; return s != null && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0; }

        /// <summary>Raw text of a top-level member of a JSON object (unchanged), or null.</summary>
        public static string Raw(string j, string key)
        {
            if (j == null) return null;
            int i = 0; Ws(j, ref i);
            if (i >= j.Length || j[i] != '{') return null;
            i++;
            while (true)
            {
                Ws(j, ref i);
                if (i >= j.Length || j[i] != '"') return null;
                int ks = i; Skip(j, ref i); string k = j.Substring(ks + 1, i - ks - 2);
                Ws(j, ref i); i++; Ws(j, ref i);
                int vs = i; Skip(j, ref i);
                if (k == key) return j.Substring(vs, i - vs);
                Ws(j, ref i);
                if (i < j.Length && j[i] == ',') i++; else return null;
            }
        }
        static void Ws(string j, ref int i) { while (i < j.Length && char.IsWhiteSpace(j[i])) i++; }
        static void Skip(string j, ref int i)
        {
            if (i >= j.Length) return;
            char c = j[i];
            if (c == '"') { i++; while (i < j.Length && j[i] != '"') { if (j[i] == '\\') i++; i++; } i++; return; }
            if (c == '{' || c == '[')
            {
                int depth = 0; bool str = false;
                for (; i < j.Length; i++)
                {
                    char x = j[i];
                    if (str) { if (x == '\\') i++; else if (x == '"') str = false; continue; }
                    if (x == '"') str = true;
                    else if (x == '{' || x == '[') depth++;
                    else if ((x == '}' || x == ']') && --depth == 0) { i++; return; }
                }
                return;
            }
            while (i < j.Length && ",}] \t\r\n".IndexOf(j[i]) < 0) i++;
        }
    }

    /// <summary>A DevTools reply: the parsed message and its raw text.</summary>
    internal sealed class CdpReply
    {
        public string Text; public Dictionary<string, object> Msg;
        public Dictionary<string, object> Result { get { return Json.D(Msg, "result") ?? new Dictionary<string, object>(); } }
        public string RawResult { get { return Json.Raw(Text, "result") ?? "{}"; } }
    }

    /// <summary>One headless chromium (per user data folder) and its browser-level DevTools connection.</summary>
    internal sealed class CdpBrowser
    {
        static readonly Dictionary<string, CdpBrowser> All = new Dictionary<string, CdpBrowser>();
        static bool exiting;
        Process proc;
        readonly ClientWebSocket ws = new ClientWebSocket();
        readonly BlockingCollection<string> outbox = new BlockingCollection<string>();
        readonly Dictionary<int, TaskCompletionSource<CdpReply>> pending = new Dictionary<int, TaskCompletionSource<CdpReply>>();
        int nextId;
        internal volatile bool Dead;
        internal string UserAgent = "", Version = "", DownloadDir;
        internal readonly List<CoreWebView2> Views = new List<CoreWebView2>();
        internal readonly Dictionary<string, CoreWebView2> Downloads = new Dictionary<string, CoreWebView2>();
        readonly Dictionary<string, TaskCompletionSource<string>> attached = new Dictionary<string, TaskCompletionSource<string>>();

        /// <summary>The session that auto-attach opened for a page target.</summary>
        internal TaskCompletionSource<string> Attached(string targetId)
        {
            lock (attached)
            {
                TaskCompletionSource<string> t;
                if (!attached.TryGetValue(targetId ?? "", out t)) attached[targetId ?? ""] = t = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                return t;
            }
        }

        static CdpBrowser()
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) => KillAll();
            System.Windows.Forms.Application.ApplicationExit += (s, e) => KillAll();
        }

        static void KillAll()
        {
            List<CdpBrowser> bs;
            lock (All) { if (exiting) return; exiting = true; bs = new List<CdpBrowser>(All.Values); }
            Console.Error.WriteLine("WV2DEBUG KillAll " + Environment.StackTrace);
            // Browser.close first, so chromium reaps its own children; then kill whatever is left.
            foreach (var b in bs) if (!b.Dead) b.Send("Browser.close", null, null);
            foreach (var b in bs) { try { b.proc.WaitForExit(3000); } catch { } b.Kill(); }
        }

        void Kill()
        {
            Dead = true;
            try { if (proc != null && !proc.HasExited) proc.Kill(); } catch { }
            try { if (DownloadDir != null) Directory.Delete(DownloadDir, true); } catch { }
        }

        /// <summary>The running browser for this user data folder, started if needed (blocks while it starts).</summary>
        internal static CdpBrowser Get(string browserFolder, string userDataFolder, string extraArgs)
        {
            string key = Path.GetFullPath(userDataFolder);
            lock (All)
            {
                CdpBrowser b;
                if (All.TryGetValue(key, out b) && !b.Dead) return b;
                b = new CdpBrowser();
                b.Start(browserFolder, key, extraArgs);
                All[key] = b;
                return b;
            }
        }

        void Start(string browserFolder, string udf, string extraArgs)
        {
            Directory.CreateDirectory(udf);
            string portFile = Path.Combine(udf, "DevToolsActivePort");
            try { File.Delete(portFile); } catch { }
            string exe = "/usr/bin/chromium";
            if (!string.IsNullOrEmpty(browserFolder))
                foreach (var n in new[] { "chromium", "chrome", "msedgewebview2.exe", "chrome.exe" })
                    if (File.Exists(Path.Combine(browserFolder, n))) { exe = Path.Combine(browserFolder, n); break; }
            var args = new StringBuilder("--headless --remote-debugging-port=0 --no-first-run --no-default-browser-check --disable-background-networking --disable-component-update --disable-sync --disable-gpu --password-store=basic");
            if (Environment.UserName == "root") args.Append(" --no-sandbox");
            args.Append(" \"--user-data-dir=").Append(udf).Append('"');
            if (!string.IsNullOrWhiteSpace(extraArgs)) args.Append(' ').Append(extraArgs.Trim());
            args.Append(" about:blank");
            // setpriv --pdeathsig: chromium is killed when the thread that started it (kept alive below) goes away with the app.
            string setpriv = File.Exists("/usr/bin/setpriv") ? "/usr/bin/setpriv" : null;
            var psi = new ProcessStartInfo(setpriv ?? exe, (setpriv != null ? "--pdeathsig KILL -- \"" + exe + "\" " : "") + args)
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true };
            var err = new StringBuilder();
            proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) { if (err.Length < 4000) err.AppendLine(e.Data); } };
            proc.OutputDataReceived += (s, e) => { };
            proc.Exited += (s, e) => OnGone();
            Exception startError = null;
            var started = new ManualResetEvent(false);
            new Thread(() =>
            {
                try { proc.Start(); proc.BeginErrorReadLine(); proc.BeginOutputReadLine(); }
                catch (Exception ex) { startError = ex; }
                started.Set();
                if (startError == null) proc.WaitForExit();
            }) { IsBackground = true, Name = "wv2-chromium" }.Start();
            started.WaitOne();
            if (startError != null) throw new InvalidOperationException("cannot start " + exe + ": " + startError.Message, startError);
            string[] lines = null;
            for (int i = 0; i < 300 && lines == null; i++)
            {
                if (proc.HasExited) break;
                try { var l = File.ReadAllLines(portFile); if (l.Length >= 2 && l[1].Length > 0) lines = l; } catch { }
                if (lines == null) Thread.Sleep(100);
            }
            if (lines == null)
            {
                Kill();
                lock (err) throw new InvalidOperationException("chromium did not start (" + exe + "): " + err);
            }
            ws.Options.KeepAliveInterval = TimeSpan.Zero;
            ws.ConnectAsync(new Uri("ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim()), CancellationToken.None).Wait(15000);
            if (ws.State != WebSocketState.Open) { Kill(); throw new InvalidOperationException("chromium DevTools connection failed"); }
            new Thread(SendLoop) { IsBackground = true, Name = "wv2-cdp-send" }.Start();
            new Thread(ReceiveLoop) { IsBackground = true, Name = "wv2-cdp-recv" }.Start();
            var ver = Send("Browser.getVersion", null, null).Result.Result;
            UserAgent = (Json.S(ver, "userAgent") ?? "").Replace("HeadlessChrome/", "Chrome/");
            Version = Json.S(ver, "product") ?? "";
            DownloadDir = Path.Combine(Path.GetTempPath(), "wv2-dl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DownloadDir);
            Send("Browser.setDownloadBehavior", new { behavior = "allowAndName", downloadPath = DownloadDir, eventsEnabled = true }, null).Wait(10000);
            Send("Target.setDiscoverTargets", new { discover = true }, null).Wait(10000);
            // New pages attach paused, so a popup is closed before it loads anything (NewWindowRequested opens it in its opener).
            Send("Target.setAutoAttach", new { autoAttach = true, waitForDebuggerOnStart = true, flatten = true, filter = new[] { new { type = "page", exclude = false } } }, null).Wait(10000);
        }

        /// <summary>Sends one command; params is null, a JSON text or an object to serialize. Faults on a protocol error.</summary>
        internal Task<CdpReply> Send(string method, object prms, string sessionId)
        {
            var tcs = new TaskCompletionSource<CdpReply>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (Dead) { tcs.SetException(new InvalidOperationException("The browser process has exited.")); return tcs.Task; }
            int id = Interlocked.Increment(ref nextId);
            string p = prms == null ? "{}" : (prms as string ?? Json.Str(prms));
            if (string.IsNullOrWhiteSpace(p)) p = "{}";
            lock (pending) pending[id] = tcs;
            outbox.Add("{\"id\":" + id + ",\"method\":" + Json.Str(method) + (sessionId != null ? ",\"sessionId\":" + Json.Str(sessionId) : "") + ",\"params\":" + p + "}");
            return tcs.Task;
        }

        void SendLoop()
        {
            try
            {
                foreach (var m in outbox.GetConsumingEnumerable())
                {
                    var bytes = Encoding.UTF8.GetBytes(m);
                    ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                }
            }
            catch { OnGone(); }
        }

        void ReceiveLoop()
        {
            var buf = new byte[1 << 16];
            var ms = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    ms.SetLength(0);
                    WebSocketReceiveResult r;
                    do
                    {
                        r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                        if (r.MessageType == WebSocketMessageType.Close) throw new IOException("closed");
                        ms.Write(buf, 0, r.Count);
                    } while (!r.EndOfMessage);
                    string text = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    try { Dispatch(text); } catch (Exception ex) { Console.Error.WriteLine("wv2: " + ex); }
                }
            }
            catch { }
            OnGone();
        }

        void Dispatch(string text)
        {
            var msg = Json.Parse(text) as Dictionary<string, object>;
            if (msg == null) return;
            object idv;
            if (msg.TryGetValue("id", out idv))
            {
                TaskCompletionSource<CdpReply> t;
                int id = Convert.ToInt32(idv);
                lock (pending) { if (pending.TryGetValue(id, out t)) pending.Remove(id); }
                if (t == null) return;
                if (msg.ContainsKey("error")) t.TrySetException(new InvalidOperationException(Json.Raw(text, "error")));
                else t.TrySetResult(new CdpReply { Text = text, Msg = msg });
                return;
            }
            string method = Json.S(msg, "method"), sid = Json.S(msg, "sessionId");
            var p = Json.D(msg, "params") ?? new Dictionary<string, object>();
            CoreWebView2 v = null;
            lock (Views)
            {
                if (sid != null) { foreach (var x in Views) if (x.SessionId == sid) v = x; if (v != null) v.OnEvent(method, p); return; }
                var ti = Json.D(p, "targetInfo");
                string tid = Json.S(ti, "targetId") ?? Json.S(p, "targetId");
                switch (method)
                {
                    case "Target.attachedToTarget":
                        string opener = Json.S(ti, "openerId");
                        if (opener != null && Views.Exists(x => x.TargetId == opener)) Send("Target.closeTarget", new { targetId = tid }, null);
                        else lock (attached) Attached(tid).TrySetResult(Json.S(p, "sessionId"));
                        return;
                    case "Target.targetCrashed":
                        foreach (var x in Views) if (x.TargetId == tid) x.OnCrash(CoreWebView2ProcessFailedKind.RenderProcessExited);
                        return;
                    case "Browser.downloadWillBegin":
                        string frame = Json.S(p, "frameId");
                        foreach (var x in Views) if (x.TargetId == frame) v = x;
                        if (v == null && Views.Count > 0) v = Views[Views.Count - 1];
                        if (v != null) { lock (Downloads) Downloads[Json.S(p, "guid")] = v; v.OnDownloadBegin(p); }
                        return;
                    case "Browser.downloadProgress":
                        lock (Downloads) Downloads.TryGetValue(Json.S(p, "guid") ?? "", out v);
                        if (v != null) v.OnDownloadProgress(p);
                        return;
                }
            }
        }

        int gone;
        void OnGone()
        {
            if (Interlocked.Exchange(ref gone, 1) == 1) return;
            Dead = true;
            List<TaskCompletionSource<CdpReply>> fail;
            lock (pending) { fail = new List<TaskCompletionSource<CdpReply>>(pending.Values); pending.Clear(); }
            foreach (var t in fail) t.TrySetException(new InvalidOperationException("The browser process has exited."));
            if (exiting) return;
            List<CoreWebView2> vs;
            lock (Views) vs = new List<CoreWebView2>(Views);
            foreach (var x in vs) x.OnCrash(CoreWebView2ProcessFailedKind.BrowserProcessExited);
        }
    }
}
