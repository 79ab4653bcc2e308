// Stand-in for the WebView2 runtime: drives Debian's chromium (/usr/bin/chromium) over the Chrome DevTools Protocol.
// This file: one headless chromium per user data folder, its DevTools WebSocket, and a small JSON helper.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Dict = System.Collections.Generic.Dictionary<string, object>;

namespace Microsoft.Web.WebView2.Core
{
    internal static class Json
    {
        static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        public static object Parse(string s) { return Ser.DeserializeObject(s); }
        public static string Str(object o) { return Ser.Serialize(o); }
        public static Dict D(object o, string k) { object v; var d = o as Dict; return d != null && d.TryGetValue(k, out v) ? v as Dict : null; }
        public static string S(object o, string k) { object v; var d = o as Dict; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null; }
        public static double N(object o, string k) { double v; return double.TryParse(S(o, k), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0; }

        /// <summary>The raw text of a top-level member of a JSON object, unchanged; null if absent.</summary>
        public static string Raw(string j, string key)
        {
            int i = 0;
            if (j == null || (j = j.Trim()).Length == 0 || j[0] != '{') return null;
            for (i = 1; i < j.Length;)
            {
                while (i < j.Length && j[i] != '"') i++;
                int ks = i; Skip(j, ref i);
                if (i >= j.Length) return null;
                string k = j.Substring(ks + 1, i - ks - 2);
                while (j[i] == ':' || char.IsWhiteSpace(j[i])) i++;
                int vs = i; Skip(j, ref i);
                if (k == key) return j.Substring(vs, i - vs);
                while (i < j.Length && j[i] != ',') i++;
            }
            return null;
        }

        static void Skip(string j, ref int i)
        {
            if (i >= j.Length) return;
            if (j[i] == '"') { for (i++; i < j.Length && j[i] != '"'; i++) if (j[i] == '\\') i++; i++; return; }
            if (j[i] != '{' && j[i] != '[') { while (i < j.Length && ",}] \t\r\n".IndexOf(j[i]) < 0) i++; return; }
            int depth = 0; bool str = false;
            for (; i < j.Length; i++)
            {
                char x = j[i];
                if (str) { if (x == '\\') i++; else if (x == '"') str = false; }
                else if (x == '"') str = true;
                else if (x == '{' || x == '[') depth++;
                else if ((x == '}' || x == ']') && --depth == 0) { i++; return; }
            }
        }
    }

    /// <summary>A DevTools reply: the parsed message and its raw text.</summary>
    internal sealed class CdpReply
    {
        public string Text; public Dict Msg;
        public Dict Result { get { return Json.D(Msg, "result") ?? new Dict(); } }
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
        readonly Dictionary<string, TaskCompletionSource<string>> attached = new Dictionary<string, TaskCompletionSource<string>>();
        int nextId, gone;
        internal volatile bool Dead;
        internal string UserAgent = "", DownloadDir;
        internal readonly List<CoreWebView2> Views = new List<CoreWebView2>();
        internal readonly Dictionary<string, CoreWebView2> Downloads = new Dictionary<string, CoreWebView2>();

        static CdpBrowser()
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) => KillAll();
            // Mono raises ApplicationExit whenever any thread's message loop ends (BaiduShot's form on its own
            // STA thread), so it only counts once no form is left open.
            System.Windows.Forms.Application.ApplicationExit += (s, e) => { if (System.Windows.Forms.Application.OpenForms.Count == 0) KillAll(); };
        }

        static void KillAll()
        {
            List<CdpBrowser> bs;
            lock (All) { if (exiting) return; exiting = true; bs = new List<CdpBrowser>(All.Values); }
            // Browser.close first, so chromium reaps its own children; then kill whatever is left.
            foreach (var b in bs) if (!b.Dead) b.Send("Browser.close", null, null);
            foreach (var b in bs) { try { b.proc.WaitForExit(3000); } catch { } b.Kill(); }
        }

        void Kill()
        {
            Dead = true;
            try { if (!proc.HasExited) proc.Kill(); } catch { }
            try { Directory.Delete(DownloadDir, true); } catch { }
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
                return All[key] = b;
            }
        }

        void Start(string browserFolder, string udf, string extraArgs)
        {
            Directory.CreateDirectory(udf);
            string portFile = Path.Combine(udf, "DevToolsActivePort"), exe = "/usr/bin/chromium";
            try { File.Delete(portFile); } catch { }
            if (!string.IsNullOrEmpty(browserFolder))
                foreach (var n in new[] { "chromium", "chrome" })
                    if (File.Exists(Path.Combine(browserFolder, n))) { exe = Path.Combine(browserFolder, n); break; }
            string args = "--headless --remote-debugging-port=0 --no-first-run --no-default-browser-check --disable-background-networking --disable-component-update --disable-sync --disable-gpu --password-store=basic"
                + (Environment.UserName == "root" ? " --no-sandbox" : "") + " \"--user-data-dir=" + udf + "\" " + extraArgs + " about:blank";
            // setpriv --pdeathsig: chromium is killed when the thread that started it (kept alive below) dies with the app.
            bool sp = File.Exists("/usr/bin/setpriv");
            var err = new StringBuilder();
            proc = new Process { EnableRaisingEvents = true, StartInfo = new ProcessStartInfo(sp ? "/usr/bin/setpriv" : exe, (sp ? "--pdeathsig KILL -- \"" + exe + "\" " : "") + args)
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true } };
            proc.ErrorDataReceived += (s, e) => { lock (err) if (e.Data != null && err.Length < 4000) err.AppendLine(e.Data); };
            proc.OutputDataReceived += (s, e) => { };
            proc.Exited += (s, e) => OnGone();
            Exception startError = null;
            var started = new ManualResetEvent(false);
            new Thread(() =>
            {
                try { proc.Start(); proc.BeginErrorReadLine(); proc.BeginOutputReadLine(); } catch (Exception ex) { startError = ex; }
                started.Set();
                if (startError == null) proc.WaitForExit();
            }) { IsBackground = true, Name = "wv2-chromium" }.Start();
            started.WaitOne();
            if (startError != null) throw new InvalidOperationException("cannot start " + exe + ": " + startError.Message, startError);
            string[] lines = null;
            for (int i = 0; i < 300 && lines == null && !proc.HasExited; i++)
            {
                try { var l = File.ReadAllLines(portFile); if (l.Length >= 2 && l[1].Length > 0) lines = l; } catch { }
                if (lines == null) Thread.Sleep(100);
            }
            if (lines == null) { Kill(); lock (err) throw new InvalidOperationException("chromium did not start (" + exe + "): " + err); }
            ws.Options.KeepAliveInterval = TimeSpan.Zero;
            ws.ConnectAsync(new Uri("ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim()), CancellationToken.None).Wait(15000);
            if (ws.State != WebSocketState.Open) { Kill(); throw new InvalidOperationException("chromium DevTools connection failed"); }
            new Thread(SendLoop) { IsBackground = true, Name = "wv2-cdp-send" }.Start();
            new Thread(ReceiveLoop) { IsBackground = true, Name = "wv2-cdp-recv" }.Start();
            UserAgent = (Json.S(Send("Browser.getVersion", null, null).Result.Result, "userAgent") ?? "").Replace("HeadlessChrome/", "Chrome/");
            Directory.CreateDirectory(DownloadDir = Path.Combine(Path.GetTempPath(), "wv2-dl-" + Guid.NewGuid().ToString("N")));
            Send("Browser.setDownloadBehavior", new { behavior = "allowAndName", downloadPath = DownloadDir, eventsEnabled = true }, null).Wait(10000);
            Send("Target.setDiscoverTargets", new { discover = true }, null).Wait(10000);
            // New pages attach paused, so a popup is closed before it loads anything (NewWindowRequested opens it in its opener).
            Send("Target.setAutoAttach", new { autoAttach = true, waitForDebuggerOnStart = true, flatten = true, filter = new[] { new { type = "page", exclude = false } } }, null).Wait(10000);
        }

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

        /// <summary>Sends one command; prms is null, JSON text or an object to serialize. Faults on a protocol error.</summary>
        internal Task<CdpReply> Send(string method, object prms, string sessionId)
        {
            var tcs = new TaskCompletionSource<CdpReply>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (Dead) { tcs.SetException(new InvalidOperationException("The browser process has exited.")); return tcs.Task; }
            int id = Interlocked.Increment(ref nextId);
            string p = prms == null ? "{}" : (prms as string ?? Json.Str(prms));
            lock (pending) pending[id] = tcs;
            outbox.Add("{\"id\":" + id + ",\"method\":" + Json.Str(method) + (sessionId != null ? ",\"sessionId\":" + Json.Str(sessionId) : "")
                + ",\"params\":" + (string.IsNullOrWhiteSpace(p) ? "{}" : p) + "}");
            return tcs.Task;
        }

        void SendLoop()
        {
            try
            {
                foreach (var m in outbox.GetConsumingEnumerable())
                    ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(m)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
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
                    try { Dispatch(Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length)); } catch (Exception ex) { Console.Error.WriteLine("WebView2: " + ex); }
                }
            }
            catch { }
            OnGone();
        }

        void Dispatch(string text)
        {
            var msg = Json.Parse(text) as Dict;
            object idv;
            if (msg == null) return;
            if (msg.TryGetValue("id", out idv))
            {
                TaskCompletionSource<CdpReply> t;
                lock (pending) if (pending.TryGetValue(Convert.ToInt32(idv), out t)) pending.Remove(Convert.ToInt32(idv));
                if (t == null) return;
                if (msg.ContainsKey("error")) t.TrySetException(new InvalidOperationException(Json.Raw(text, "error")));
                else t.TrySetResult(new CdpReply { Text = text, Msg = msg });
                return;
            }
            string method = Json.S(msg, "method"), sid = Json.S(msg, "sessionId");
            var p = Json.D(msg, "params") ?? new Dict();
            var ti = Json.D(p, "targetInfo");
            string tid = Json.S(ti, "targetId") ?? Json.S(p, "targetId");
            CoreWebView2 v = null;
            lock (Views)
            {
                foreach (var x in Views)
                    if (sid != null ? x.SessionId == sid : x.TargetId == (method == "Browser.downloadWillBegin" ? Json.S(p, "frameId") : tid)) v = x;
                if (sid != null) { if (v != null) v.OnEvent(method, p); return; }
                switch (method)
                {
                    case "Target.attachedToTarget":
                        string opener = Json.S(ti, "openerId");
                        if (opener != null && Views.Exists(x => x.TargetId == opener)) Send("Target.closeTarget", new { targetId = tid }, null);
                        else Attached(tid).TrySetResult(Json.S(p, "sessionId"));
                        break;
                    case "Target.targetCrashed":
                        if (v != null) v.OnCrash(CoreWebView2ProcessFailedKind.RenderProcessExited);
                        break;
                    case "Browser.downloadWillBegin":
                        if (v == null && Views.Count > 0) v = Views[Views.Count - 1];
                        if (v != null) { lock (Downloads) Downloads[Json.S(p, "guid")] = v; v.OnDownloadBegin(p); }
                        break;
                    case "Browser.downloadProgress":
                        lock (Downloads) Downloads.TryGetValue(Json.S(p, "guid") ?? "", out v);
                        if (v != null) v.OnDownloadProgress(p);
                        break;
                }
            }
        }

        void OnGone()
        {
            if (Interlocked.Exchange(ref gone, 1) == 1) return;
            Dead = true;
            List<TaskCompletionSource<CdpReply>> fail;
            lock (pending) { fail = new List<TaskCompletionSource<CdpReply>>(pending.Values); pending.Clear(); }
            foreach (var t in fail) t.TrySetException(new InvalidOperationException("The browser process has exited."));
            if (exiting) return;
            lock (Views) foreach (var x in Views) x.OnCrash(CoreWebView2ProcessFailedKind.BrowserProcessExited);
        }
    }
}
