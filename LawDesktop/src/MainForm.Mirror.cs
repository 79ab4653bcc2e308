/*
 * Opens Office files from the preview cache, serves HTML status pages to WebView2 requests, and
 * copies server files into a local mirror using the logged-in WebView2 session. Server JSON is
 * read by running a fetch() in the active tab through the DevTools Runtime.evaluate call, so
 * requests carry the browser's own cookies. Files arrive in one of two ways: through WebClient
 * with copied cookies, or by clicking a hidden link and catching WebView2's DownloadStarting
 * event. CacheCurrentProc turns the current page URL into a manifest request and downloads the
 * listed files one by one, sharing the `caching` and `cancelCache` flags with its Cancel button.
 * ResolveRoot finds the network-drive root from a saved setting, `net use` output or a folder the
 * user picks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Net;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LawDesktop
{
    // ---------------------------------------------------------------- MainForm
    partial class MainForm : Form
    {
        /// <summary>
        /// Answers a WebView2 resource request for an Office-type file. It makes sure a non-empty
        /// local copy exists, downloading one when needed, then opens it with the shell and replies
        /// with an HTML page that reports the outcome. A download failure still opens any local
        /// copy that is left, with a note that says so.
        /// </summary>
        async Task OpenOfficeFromCacheAsync(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, PreviewPlan plan)
        {
            string name = "";
            // The name is used only for display on the result pages; if it cannot be taken from
            // the path, the pages show an empty name.
            try { name = Path.GetFileName(plan.LocalPath); } catch { }

            bool haveLocal = false;
            // A zero-length file counts as missing, so an empty leftover file leads to a download
            // rather than being opened.
            try { FileInfo fi = new FileInfo(plan.LocalPath); haveLocal = fi.Exists && fi.Length > 0; }
            catch { haveLocal = false; }

            bool fresh = haveLocal;
            // The freshness check runs only when a usable local file exists; a false result sends
            // control into the download branch.
            if (fresh) fresh = await IsLocalFreshAsync(core, plan);

            bool downloaded = false;
            string note = "";
            if (!fresh)
            {
                // A cancel is a non-success status. It first sets the cancel note, but if a local
                // copy exists the fallback note then replaces it. So Canceled with a local file
                // opens that file with the fallback note, and Canceled with no file shows the
                // failure page.
                PreviewDownloadStatus dl = await DownloadForPreviewAsync(core, plan);
                downloaded = (dl == PreviewDownloadStatus.Success);
                if (dl == PreviewDownloadStatus.Canceled) note = "<p>已取消下载。</p>";
                if (!downloaded)
                {
                    // network failed: fall back to whatever local copy exists
                    try { haveLocal = File.Exists(plan.LocalPath) && new FileInfo(plan.LocalPath).Length > 0; }
                    catch { haveLocal = false; }
                    if (haveLocal) note = "<p class=\"ok\">服务器最新版没下载成功，已打开本地缓存版本。</p>";
                }
            }

            // With neither a fresh download nor any local copy, only the failure page is sent and
            // no open is attempted.
            if (!downloaded && !haveLocal)
            {
                RespondHtml(core, e, PreviewCache.HtmlPage("打开失败",
                    "<h1 class=\"err\">没能打开这个文件</h1>" +
                    "<p>文件下载失败，请检查网络（或登录状态）后重试。</p>" +
                    "<p>文件：<code>" + PreviewCache.HtmlEscape(name) + "</code></p>"));
                AppInfo.Log("preview office download FAILED " + plan.Rel);
                return;
            }

            bool opened = false;
            string err = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = plan.LocalPath;
                // Shell execute lets Windows pick the program registered for the file's extension.
                // When no program is associated, Process.Start throws and the exception text is
                // shown on the "cannot open" page.
                psi.UseShellExecute = true;
                // The working directory is the file's folder; if it cannot be computed, the
                // default is kept.
                try { psi.WorkingDirectory = Path.GetDirectoryName(plan.LocalPath) ?? ""; } catch { }
                Process.Start(psi);
                // Here "opened" means only that Process.Start returned without throwing, not that
                // the program finished loading the file.
                opened = true;
            }
            catch (Exception ex2) { err = ex2.Message; }

            string page;
            if (opened)
            {
                page = PreviewCache.HtmlPage("已打开",
                    "<h1 class=\"ok\">已用本机程序打开</h1>" +
                    "<p>文件：<code>" + PreviewCache.HtmlEscape(name) + "</code></p>" +
                    "<p>缓存位置：<code>" + PreviewCache.HtmlEscape(plan.LocalPath) + "</code></p>" +
                    note + "<p>本标签页可以直接关掉。</p>");
            }
            else
            {
                page = PreviewCache.HtmlPage("无法打开",
                    "<h1 class=\"err\">本机没有能打开它的程序</h1>" +
                    "<p>请先安装 <b>Word / WPS</b>（或对应的 Office 程序）后再试。</p>" +
                    "<p>文件已缓存到：<code>" + PreviewCache.HtmlEscape(plan.LocalPath) + "</code></p>" +
                    "<p>系统提示：" + PreviewCache.HtmlEscape(err) + "</p>");
            }
            RespondHtml(core, e, page);
            AppInfo.Log("preview office " + (opened ? "opened " : "open FAILED ") + plan.Rel);
        }

        void RespondHtml(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, string html)
        {
            // A null html gives an empty body. The stream is handed to TrackPreviewStream before
            // it becomes the response content.
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(html ?? ""));
            TrackPreviewStream(ms);
            // The status page is sent as UTF-8 HTML with no-store, so the browser keeps no cached
            // copy of it.
            e.Response = core.Environment.CreateWebResourceResponse(
                ms, 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\n");
        }

        /// <summary>
        /// Builds a Cookie header value from every cookie WebView2 holds for the site root, each
        /// written as "name=value; ". For example, cookies a=1 and b=2 give "a=1; b=2; ". A null
        /// core gives an empty string.
        /// </summary>
        async Task<string> CookieHeaderAsync(CoreWebView2 core)
        {
            if (core == null) return "";
            var sb = new StringBuilder();
            var cookies = await core.CookieManager.GetCookiesAsync(AppInfo.Url("/"));
            foreach (CoreWebView2Cookie c in cookies) sb.Append(c.Name).Append('=').Append(c.Value).Append("; ");
            return sb.ToString();
        }

        // sanitize a path component for local directory use
        static string SafeName(string s)
        {
            // Each character Windows forbids in file names becomes an underscore, then outer
            // whitespace and trailing dots are removed. For example, "a:b. " becomes "a_b. ", then
            // "a_b.", then "a_b".
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim().TrimEnd('.');
        }

        // fetch a JSON-returning page path through the active WebView2 (uses browser session cookies,
        // so it supports encrypted clients/contracts that need the browser-held unlock state).
        async Task<string> FetchJsonFromPage(string url)
        {
            // Without a live WebView2 in the active tab this returns an empty string, which
            // callers treat as failure, the same as an "ERR:" result.
            if (active == null || active.View == null || active.View.CoreWebView2 == null) return "";
            // The script returns the response body as text, so HTTP error statuses still return
            // their body text; only a network-level rejection yields "ERR:" plus the message.
            string js = "(async()=>{try{const r=await fetch(URLX,{credentials:'same-origin',cache:'no-store'});return await r.text();}catch(e){return 'ERR:'+e;}})()";
            // The URL replaces the URLX placeholder as the output of JsonStr, so it appears in the
            // script as a string literal.
            js = js.Replace("URLX", JsonStr(url));
            // awaitPromise makes Runtime.evaluate wait for the async function to settle, and
            // returnByValue returns the resulting string itself rather than a remote object
            // handle.
            string cdp = "{\"expression\":" + JsonStr(js) + ",\"awaitPromise\":true,\"returnByValue\":true}";
            string json = await active.View.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", cdp);
            // The protocol reply is a JSON object; the script's returned text sits in its "value"
            // field.
            return ExtractJsonString(json, "value");
        }

        // Download one URL with the live WebView2 session cookies to a final file path.
        async Task<bool> DownloadViaWeb(string url, string dest)
        {
            try
            {
                if (active == null || active.View == null || active.View.CoreWebView2 == null) return false;
                // The session cookies are copied out of WebView2 so that the WebClient request,
                // which has no browser state of its own, carries the same login.
                var cookies = await active.View.CoreWebView2.CookieManager.GetCookiesAsync(AppInfo.Url("/"));
                StringBuilder ck = new StringBuilder();
                foreach (CoreWebView2Cookie c in cookies) ck.Append(c.Name).Append('=').Append(c.Value).Append("; ");
                string full = AppInfo.Url(url);
                string parent = Path.GetDirectoryName(dest);
                // The destination folder is created first, because DownloadFile does not create
                // missing directories.
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                string cookieHeader = ck.ToString();
                // The blocking download runs on a pool thread so the UI thread stays free. Any
                // exception comes back through the await into the catch below and gives false.
                await Task.Run(() =>
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.Cookie] = cookieHeader;
                        wc.DownloadFile(full, dest);
                    }
                });
                // Success means the destination file exists once DownloadFile has returned.
                return File.Exists(dest);
            }
            catch (Exception e) { AppInfo.Log("mirror download FAILED " + e.Message); return false; }
        }

        // ---- mirror: background check of recently visited proceedings against the server ----
        async Task AutoCheckMirrorAsync()
        {
            try
            {
                // The check runs only when the mirror is enabled and CheckMode is exactly "auto";
                // any other mode skips it.
                if (mirrorCfg == null || !mirrorCfg.Enabled || mirrorCfg.CheckMode != "auto") return;
                // The method waits 25 seconds before contacting the server. Every failure after
                // this point is only logged, never shown to the user.
                await Task.Delay(25000);
                // Ids come from VisitStore for the FocusDays window; an empty list ends the check
                // without a request.
                List<int> recent = VisitStore.Recent(mirrorCfg.FocusDays);
                if (recent.Count == 0) return;
                // For example, ids 3 and 17 give "/api/desktop/files_by_procs?ids=3,17".
                string path = "/api/desktop/files_by_procs?ids=" + string.Join(",", recent.ConvertAll(x => x.ToString()).ToArray());
                string json = await FetchJsonFromPage(path);
                if (string.IsNullOrEmpty(json) || json.StartsWith("ERR:")) return;

                JavaScriptSerializer jsz = new JavaScriptSerializer();
                // The length limit is raised to int.MaxValue so a large file list is not rejected
                // by the serializer's default maximum.
                jsz.MaxJsonLength = int.MaxValue;
                object procsObj;
                Dictionary<string, object> procs = null;
                if (jsz.Deserialize<Dictionary<string, object>>(json).TryGetValue("procs", out procsObj))
                    procs = procsObj as Dictionary<string, object>;
                if (procs == null) return;

                // diff counts files that are missing locally or whose local length differs from
                // the server size. Modification times are not compared here, unlike the skip test
                // in CacheCurrentProc.
                int diff = 0;
                foreach (KeyValuePair<string, object> kv in procs)
                {
                    Dictionary<string, object> proc = kv.Value as Dictionary<string, object>;
                    object filesObj = null;
                    proc.TryGetValue("files", out filesObj);
                    foreach (object it in MirrorService.AsItems(filesObj))
                    {
                        Dictionary<string, object> f = it as Dictionary<string, object>;
                        if (f == null) continue;
                        // A local file whose length cannot be read throws inside the inner try and
                        // is not counted as a difference.
                        string local = MirrorService.MirrorPathFromRel(mirrorCfg, Convert.ToString(f["path"]));
                        long size = Convert.ToInt64(f["size"]);
                        if (!File.Exists(local)) diff++;
                        else
                        {
                            try { if (new FileInfo(local).Length != size) diff++; }
                            catch { }
                        }
                    }
                }
                // All differences produce one notification that carries the total count.
                if (diff > 0)
                    Notify("本地卷宗：" + diff + " 处与服务器不一致", "打开「本地卷宗」可查看对比并覆盖。");
            }
            catch (Exception ex) { AppInfo.Log("auto mirror check failed " + ex.Message); }
        }

        void OpenMirrorFolder()
        {
            try
            {
                // The root is created if it is missing so Explorer always has a folder to open,
                // and it is quoted so paths with spaces stay one argument. Errors are ignored.
                if (mirrorCfg != null && !string.IsNullOrEmpty(mirrorCfg.Root))
                {
                    Directory.CreateDirectory(mirrorCfg.Root);
                    Process.Start("explorer.exe", "\"" + mirrorCfg.Root + "\"");
                }
            }
            catch { }
        }

        // re-download a preview-cache file from the server to its local path
        async Task<bool> RestoreCacheFile(string localPath)
        {
            try
            {
                if (active == null || active.View == null || active.View.CoreWebView2 == null) return false;
                // localPath must lie under the preview cache root; rel is the remainder of the
                // path, and an empty result means the path could not be mapped.
                string rel = PreviewCache.RelUnderRoot(PreviewCacheRoot(), localPath);
                if (string.IsNullOrEmpty(rel))
                {
                    AppInfo.Log("restore: cannot map local path " + localPath);
                    return false;
                }
                if (string.IsNullOrEmpty(firmId))
                {
                    AppInfo.Log("restore: firmId unknown, cannot build server path");
                    return false;
                }
                PreviewPlan plan = new PreviewPlan();
                plan.Kind = PreviewKind.Cacheable;
                // The server path is "user_data/", then firmId, then rel. For example, firmId "12"
                // and rel "a/b.docx" give "user_data/12/a/b.docx".
                plan.Rel = "user_data/" + firmId + "/" + rel;
                plan.Ext = PreviewCache.ExtOf(rel);
                plan.LocalPath = localPath;
                // The preview downloader is reused with LocalPath set to the given file, so the
                // file is written back to the same cache location. Only a Success status counts as
                // restored.
                PreviewDownloadStatus st = await DownloadForPreviewAsync(active.View.CoreWebView2, plan);
                AppInfo.Log("restore " + plan.Rel + " -> " + st);
                return st == PreviewDownloadStatus.Success;
            }
            catch (Exception ex) { AppInfo.Log("restore FAILED " + ex.Message); return false; }
        }

        async void ShowTodoCenter(string kind)
        {
            if (active == null || active.View == null || active.View.CoreWebView2 == null)
            {
                MessageBox.Show("请先打开一个页面（任意标签）再查看待办。", "律师办");
                return;
            }
            string json;
            try
            {
                const string deadlinesJs =
                    "(async()=>{try{const r=await fetch('/api/my_deadlines',{credentials:'same-origin',cache:'no-store'});return await r.text();}catch(e){return 'ERR:'+e;}})()";
                string cdp = "{\"expression\":" + JsonStr(deadlinesJs) + ",\"awaitPromise\":true,\"returnByValue\":true}";
                string resp = await active.View.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", cdp);
                json = ExtractJsonString(resp, "value");
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取待办失败：" + ex.Message, "律师办");
                return;
            }
            if (string.IsNullOrEmpty(json) || json.StartsWith("ERR:"))
            {
                MessageBox.Show("读取待办失败（可能登录已失效，请刷新页面后重试）。", "律师办");
                return;
            }

            // The kind "hearing" is renamed to "hearings" before it reaches the dialog; every
            // other kind is passed through unchanged.
            string mapped = (kind == "hearing") ? "hearings" : kind;
            TodoCenterForm dlg = new TodoCenterForm(json, mapped, uiScale,
                delegate(int pid) { NewTabAsync(AppInfo.Url("/proceeding/" + pid), "新标签"); });
            dlg.Show(this);
        }

        // ---- mirror: open the Mirror Center window -------------------
        void ShowMirrorCenter()
        {
            try
            {
                if (active == null || active.View == null || active.View.CoreWebView2 == null)
                {
                    MessageBox.Show("请先打开一个标签页（任意页面）再使用本地卷宗。", "律师办");
                    return;
                }
                // MirrorForm gets the config, the UI scale, the WebView2 environment and four
                // callbacks. Through these it fetches JSON, downloads files, starts a cache run
                // and restores cache files using this form's live session.
                MirrorForm dlg = new MirrorForm(mirrorCfg, uiScale, active.View.CoreWebView2.Environment,
                    FetchJsonFromPage, DownloadViaWeb, CacheCurrentProc, RestoreCacheFile);
                dlg.Show(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开失败：" + ex.Message, "律师办");
            }
        }

        // ---- download current program / contract folder to the local mirror root ----
        async void CacheCurrentProc()
        {
            // The caching flag rejects a second run while one is in progress. Without it, a click
            // during an await could start a second run over the same files.
            if (caching)
            {
                MessageBox.Show("正在缓存中，请稍候…", "律师办");
                return;
            }
            if (active == null || active.View == null || active.View.CoreWebView2 == null) return;

            string url = "";
            try { url = active.View.Source == null ? "" : active.View.Source.ToString(); } catch { }
            // The proceeding pattern is tested first, then contract, then client; the first match
            // picks the manifest endpoint. For example, ".../proceeding/42" gives
            // "/api/desktop/manifest/42".
            Match mp = Regex.Match(url, "/proceeding/(\\d+)");
            Match mc = Regex.Match(url, "/contract_detail/(\\d+)");
            Match me = Regex.Match(url, "/client_detail/(\\d+)");
            string kindLabel, id, manifestPath;
            if (mp.Success) { id = mp.Groups[1].Value; manifestPath = "/api/desktop/manifest/" + id; kindLabel = "程序卷宗"; }
            else if (mc.Success) { id = mc.Groups[1].Value; manifestPath = "/api/desktop/manifest_contract/" + id; kindLabel = "合同卷宗"; }
            else if (me.Success) { id = me.Groups[1].Value; manifestPath = "/api/desktop/manifest_client/" + id; kindLabel = "客户材料"; }
            else
            {
                MessageBox.Show("请在「程序详情 / 合同详情 / 客户详情」页面点缓存。\n\n" +
                    "· 程序详情 → 缓存该程序卷宗\n" +
                    "· 合同详情 → 缓存整个合同（含全部客户与程序）\n" +
                    "· 客户详情 → 缓存该客户的全部材料",
                    "律师办");
                return;
            }

            const string manifestJs =
                "(async()=>{try{const r=await fetch('MANIFEST_PATH',{credentials:'same-origin',cache:'no-store'});return await r.text();}catch(e){return 'ERR:'+e;}})()";
            // manifestPath holds only a fixed prefix and the digits captured by the regex, so
            // putting it straight into the single-quoted literal keeps the script well-formed.
            string jsMf = manifestJs.Replace("MANIFEST_PATH", manifestPath);
            string mfCdp = "{\"expression\":" + JsonStr(jsMf) + ",\"awaitPromise\":true,\"returnByValue\":true}";
            string mfResp, mfJson;
            try
            {
                mfResp = await active.View.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", mfCdp);
                mfJson = ExtractJsonString(mfResp, "value");
            }
            catch (Exception ex) { MessageBox.Show("读取卷宗清单失败：" + ex.Message, "律师办"); return; }
            // The manifest is rejected when empty or when JsonOk returns false. The message shows
            // at most its first 200 characters.
            if (string.IsNullOrEmpty(mfJson) || !JsonOk(mfJson))
            { MessageBox.Show("读取卷宗清单失败（可能无权访问或接口异常）：\n" + (mfJson.Length > 200 ? mfJson.Substring(0, 200) : mfJson), "律师办"); return; }

            int pcount;
            long ptotal;
            // Each entry is a string[4] of rel, size, path and mtime, with "0" when the manifest
            // has no mtime. Size and mtime are parsed back with TryParse later.
            List<string[]> files = new List<string[]>();
            try
            {
                JavaScriptSerializer jsz = new JavaScriptSerializer();
                Dictionary<string, object> mj = jsz.Deserialize<Dictionary<string, object>>(mfJson);
                Dictionary<string, object> proc = mj["proc"] as Dictionary<string, object>;
                // "proc", "count" and "total" must all be present, and each file entry needs
                // "rel", "size" and "path". A missing key throws and ends the run with the
                // parse-failure message.
                pcount = Convert.ToInt32(mj["count"]);
                ptotal = Convert.ToInt64(mj["total"]);
                object filesObj;
                if (mj.TryGetValue("files", out filesObj))
                    foreach (object it in MirrorService.AsItems(filesObj))
                    {
                        Dictionary<string, object> f = it as Dictionary<string, object>;
                        if (f == null) continue;
                        files.Add(new string[] {
                            Convert.ToString(f["rel"]),
                            Convert.ToString(f["size"]),
                            Convert.ToString(f["path"]),
                            f.ContainsKey("mtime") ? Convert.ToString(f["mtime"]) : "0" });
                    }
            }
            catch (Exception ex) { MessageBox.Show("解析清单失败：" + ex.Message, "律师办"); return; }

            // A zero count ends the run before the mirror root is checked, so no settings prompt
            // appears for an empty folder.
            if (pcount == 0)
            {
                MessageBox.Show("这个" + kindLabel + "在服务器上还没有文件，无需缓存。", "律师办");
                return;
            }

            // cache directly into the configured local mirror root — path mirrors mapping exactly
            if (mirrorCfg == null || !mirrorCfg.Enabled || string.IsNullOrEmpty(mirrorCfg.Root))
            {
                // Without an enabled mirror that has a root set, the user is sent to the Mirror
                // Center to choose a directory, and this run ends.
                MessageBox.Show("请先设置「本地卷宗」目录：打开「本地卷宗」→ 更改目录。", "律师办");
                ShowMirrorCenter();
                return;
            }
            string targetRoot = mirrorCfg.Root;

            // The total is converted from bytes to MB for the prompt. For example, 5,242,880 bytes
            // shows as "5.0 MB".
            double sz = ptotal / (1024.0 * 1024.0);
            if (MessageBox.Show(kindLabel + "：共 " + pcount + " 个文件，合计 " + sz.ToString("0.0") + " MB\n\n缓存到本地卷宗目录：\n" + targetRoot + "\n（路径与本地映射一致）\n\n开始下载？（同大小文件会跳过）",
                    "律师办", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;

            // The flags are set only after the user confirms, so declining the prompt leaves no
            // run marked as active. The finally block below clears caching.
            caching = true;
            cancelCache = false;

            // download sequentially
            Form prog = BuildProgressForm("正在缓存卷宗…");
            Button cancelBtn = new Button();
            cancelBtn.Text = "取消";
            // The Cancel button is placed inside the progress form's area, scaled by uiScale.
            // Clicking it only sets the flag, which the loop reads before each file.
            cancelBtn.SetBounds((int)(300 * uiScale), (int)(92 * uiScale), (int)(80 * uiScale), (int)(28 * uiScale));
            cancelBtn.Click += delegate(object s, EventArgs a)
            {
                cancelCache = true;
                cancelBtn.Enabled = false;
                cancelBtn.Text = "取消中…";
            };
            prog.Controls.Add(cancelBtn);
            prog.Show(this);
            int done = 0, skip = 0, fail = 0;
            try
            {
                // Files are processed strictly one after another, each download awaited. done
                // counts both skipped and downloaded files.
                foreach (string[] f in files)
                {
                    // Cancel is only checked between files; a download already under way runs to
                    // completion, and one that never starts to its 60 second timeout.
                    if (cancelCache) break;
                    string rel = f[0];
                    long wantSize = 0;
                    long.TryParse(f[1], out wantSize);
                    // The download uses the manifest's "path" when one is present, otherwise rel;
                    // rel itself only labels the progress and log lines.
                    string relPath = (f.Length > 2 && !string.IsNullOrEmpty(f[2])) ? f[2] : rel;
                    string target = MirrorService.MirrorPathFromRel(mirrorCfg, relPath);
                    // A path that cannot be mapped to a mirror location counts as a failure and
                    // nothing is fetched.
                    if (string.IsNullOrEmpty(target)) { fail++; continue; }
                    try { Directory.CreateDirectory(Path.GetDirectoryName(target)); } catch { }

                    // skip if already present with same size AND server mtime is not newer (updates detected)
                    try
                    {
                        if (File.Exists(target))
                        {
                            FileInfo fi = new FileInfo(target);
                            long serverMt = 0;
                            if (f.Length > 3) long.TryParse(f[3], out serverMt);
                            bool sizeOk = (fi.Length == wantSize);
                            // The server mtime is in Unix seconds. A local file counts as current
                            // when it was written no more than 2 seconds before that time. For
                            // example, with serverMt 1000, a local time of 999 passes (999 ≥ 998),
                            // while 997 fails and the file is downloaded again. A zero or missing
                            // mtime leaves size as the only test.
                            bool mtimeOk = (serverMt <= 0) || (fi.LastWriteTimeUtc >= DateTimeOffset.FromUnixTimeSeconds(serverMt).UtcDateTime.AddSeconds(-2));
                            if (sizeOk && mtimeOk) { skip++; done++; UpdateProgress(prog, done, files.Count, rel); continue; }
                        }
                    }
                    catch { }

                    // relPath is escaped as one query value, so slashes, spaces and ampersands in
                    // it stay inside the path parameter.
                    string dlUrl = "/download_file?path=" + Uri.EscapeDataString(relPath) + "&action=download";

                    bool ok = await DownloadOneAsync(dlUrl, target);
                    // if size mismatch, drop the file and retry once
                    if (ok && wantSize > 0)
                    {
                        try
                        {
                            long got = new FileInfo(target).Length;
                            if (got != wantSize)
                            {
                                AppInfo.Log("size mismatch " + rel + " want=" + wantSize + " got=" + got);
                                try { File.Delete(target); } catch { }
                                ok = false;
                            }
                        }
                        catch { ok = false; }
                    }
                    // retry failed/truncated once
                    if (!ok)
                    {
                        // There is exactly one retry. If the retried file still has the wrong
                        // size, it counts as a failure but stays on disk.
                        ok = await DownloadOneAsync(dlUrl, target);
                        if (ok && wantSize > 0)
                        {
                            try { ok = (new FileInfo(target).Length == wantSize); }
                            catch { ok = false; }
                        }
                    }
                    if (ok)
                    {
                        done++;
                        // keep the server mtime so future updates are detected
                        try
                        {
                            long smt = 0;
                            if (f.Length > 3) long.TryParse(f[3], out smt);
                            // The file is stamped with the server's mtime so the skip test matches
                            // on the next run. If the server gave no mtime, the file keeps its
                            // download time.
                            if (smt > 0) File.SetLastWriteTimeUtc(target, DateTimeOffset.FromUnixTimeSeconds(smt).UtcDateTime);
                        }
                        catch { }
                    }
                    else fail++;
                    // Progress advances after every file, failures included, though the bar shows
                    // only done.
                    UpdateProgress(prog, done, files.Count, rel);
                }
            }
            finally
            {
                caching = false;
                // The finally block clears caching and closes the progress form even if the loop
                // throws, so a later run is not blocked.
                try { prog.Close(); prog.Dispose(); } catch { }
            }
            AppInfo.Log("cache done (" + kindLabel + "): total=" + files.Count + " done=" + done + " skip=" + skip + " fail=" + fail + " -> " + targetRoot);
            // The heading depends on cancelCache, which stays true after a cancel until the next
            // confirmed run resets it.
            MessageBox.Show((cancelCache ? "已取消。已完成 " : "缓存完成：\n成功 ") + done + " 个（其中跳过已存在 " + skip + " 个）\n失败 " + fail + " 个\n\n目录：" + targetRoot,
                "律师办", MessageBoxButtons.OK, fail > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

            try { Directory.CreateDirectory(targetRoot); Process.Start("explorer.exe", "\"" + targetRoot + "\""); }
            catch { }
        }

        // Best-effort: find the "path" value (unescaped) for a given rel entry in the manifest JSON.
        static string RelPathForDownload(string rel, string procName, string manifestJson)
        {
            try
            {
                // Looks for the literal text "rel":"<rel>","path":"..." with backslashes doubled
                // the way JSON escapes them. It matches only when the two keys appear side by side
                // in that order with no whitespace. The doubled backslashes in the match are
                // collapsed back; with no match, rel is returned unchanged.
                Match m = Regex.Match(
                    manifestJson, "\"rel\":\"" + Regex.Escape(rel.Replace("\\", "\\\\")) + "\",\"path\":\"([^\"]+)\"");
                if (m.Success) return m.Groups[1].Value.Replace("\\\\", "\\");
            }
            catch { }
            return rel; // fallback
        }

        Form BuildProgressForm(string title)
        {
            // The label is named "msg" and the bar "bar" so UpdateProgress can find them by name.
            // All sizes are multiplied by uiScale.
            Form f = new Form();
            f.Text = "律师办";
            f.Width = (int)(420 * uiScale);
            f.Height = (int)(140 * uiScale);
            f.StartPosition = FormStartPosition.CenterParent;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MinimizeBox = false; f.MaximizeBox = false;
            f.BackColor = Color.White;
            Label l = new Label();
            l.Name = "msg"; l.Text = title;
            l.SetBounds((int)(16 * uiScale), (int)(18 * uiScale), (int)(370 * uiScale), (int)(40 * uiScale));
            f.Controls.Add(l);
            ProgressBar pb = new ProgressBar();
            pb.Name = "bar";
            pb.SetBounds((int)(16 * uiScale), (int)(64 * uiScale), (int)(370 * uiScale), (int)(18 * uiScale));
            f.Controls.Add(pb);
            return f;
        }

        void UpdateProgress(Form prog, int done, int total, string rel)
        {
            try
            {
                ProgressBar pb = prog.Controls["bar"] as ProgressBar;
                Label lb = prog.Controls["msg"] as Label;
                // Maximum is at least 1 so an empty list still gives a valid bar, and Value is
                // clamped to it. For example, done 3 and total 10 fill the bar to 3 of 10.
                if (pb != null) { pb.Maximum = Math.Max(total, 1); pb.Value = Math.Min(done, pb.Maximum); }
                if (lb != null) lb.Text = "正在缓存 " + done + " / " + total + "\n" + rel;
                // DoEvents handles pending window messages right away, so the label repaints and a
                // Cancel click registers before the next file starts.
                Application.DoEvents();
            }
            catch { }
        }

        // Download urlPath (website-relative) through WebView2's own DownloadStarting — it
        // streams to a temp file — then move it to target. Uses the already
        // logged-in WebView2 session. Click the link programmatically (no file dialog).
        Task<bool> DownloadOneAsync(string urlPath, string target)
        {
            // The task is settled once, by whichever comes first: completion, interruption, a
            // failed move or the timeout. Later TrySetResult calls do nothing.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            CoreWebView2 wv = active.View.CoreWebView2;
            // This is the Windows Forms timer, so its Tick runs on the UI thread, the same thread
            // as the WebView2 events.
            Timer to = new Timer();
            EventHandler<CoreWebView2DownloadStartingEventArgs> handler = null;
            // The handler takes the next DownloadStarting in this WebView whatever its URL. Only
            // one download may be in flight at a time, as in the sequential loop above.
            handler = delegate (object sender, CoreWebView2DownloadStartingEventArgs e)
            {
                // Once the download has started, its own Completed or Interrupted state settles
                // the task, however long the file takes.
                to.Stop();
                CoreWebView2DownloadOperation op = e.DownloadOperation;
                string dir = Path.Combine(AppInfo.DataDir, "dl_tmp");
                // Each download gets a unique ".part" file under dl_tmp in the data directory, so
                // parallel or leftover temp files never clash.
                string tmp = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".part");
                try { Directory.CreateDirectory(dir); } catch { }
                // Setting ResultFilePath makes WebView2 write the download to the temp path
                // instead of its default location.
                try { e.ResultFilePath = tmp; } catch { }
                op.StateChanged += delegate (object s2, object a2)
                {
                    if (op.State == CoreWebView2DownloadState.Completed)
                    {
                        try
                        {
                            string parent = Path.GetDirectoryName(target);
                            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                            // An existing target is deleted first, because File.Move throws when
                            // the destination already exists.
                            if (File.Exists(target)) File.Delete(target);
                            File.Move(tmp, target);
                            tcs.TrySetResult(true);
                        }
                        catch (Exception ex) { AppInfo.Log("move FAILED " + ex.Message); tcs.TrySetResult(false); }
                        // The handler is detached after it settles, so later downloads in this
                        // view are not caught by a finished call.
                        try { wv.DownloadStarting -= handler; } catch { }
                    }
                    else if (op.State == CoreWebView2DownloadState.Interrupted)
                    {
                        AppInfo.Log("download interrupted: " + op.InterruptReason + " " + target);
                        try { wv.DownloadStarting -= handler; } catch { }
                        tcs.TrySetResult(false);
                    }
                };
            };
            wv.DownloadStarting += handler;

            string full = AppInfo.Url(urlPath);
            // A hidden anchor is clicked so the browser sends the request with its own session,
            // and the download response fires DownloadStarting. The anchor is removed on the next
            // tick.
            string js = "var a=document.createElement('a');a.href=" + JsonStr(full) + ";a.style.display='none';document.body.appendChild(a);a.click();setTimeout(function(){a.remove();},0);";
            // The script call is not awaited. If it fails to run, no download starts and the
            // 60-second timeout settles the task as false.
            try { wv.ExecuteScriptAsync(js); } catch { }

            to.Interval = 60000; // 60s safety net until DownloadStarting fires (normally within seconds)
            to.Tick += delegate (object s, EventArgs a)
            {
                to.Stop();
                // A timeout resolves as false only when no download has started.
                if (!tcs.Task.IsCompleted) { try { wv.DownloadStarting -= handler; } catch { } tcs.TrySetResult(false); }
            };
            to.Start();

            // Whichever path settles the task, the timer is then stopped and disposed.
            tcs.Task.ContinueWith(delegate (Task<bool> tcsTask) { try { to.Stop(); to.Dispose(); } catch { } });
            return tcs.Task;
        }

        // -------------------------------------------------- network drive
        // "lvshiban" -> "X:" (reads `net use`)
        static string DetectMappedRoot()
        {
            try
            {
                // Runs `net use` in a hidden console and captures its output for parsing.
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c net use");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    string txt = p.StandardOutput.ReadToEnd();
                    // ReadToEnd has already waited for the output stream to close; the exit wait
                    // adds at most 4 seconds.
                    p.WaitForExit(4000);
                    // The parser looks for "lvshiban" in the listing and returns its drive letter,
                    // or an empty string when there is none.
                    string d = PathUtil.ParseNetUseDrive(txt, "lvshiban");
                    if (!string.IsNullOrEmpty(d)) return d;
                }
            }
            catch { }
            return "";
        }

        // WebDAV is the ONLY path — never \\Server\share. Auto-detect a
        // mapped drive, else ask the user to map one (they can pick the volume root).
        string ResolveRoot(bool interactive)
        {
            // Order of sources: a saved root that still exists, then a detected mapped drive
            // (saved for next time), then a folder the user picks, but only when interactive. A
            // non-interactive call with nothing found returns an empty string without prompting.
            string saved = LoadLocalRoot();
            if (!string.IsNullOrEmpty(saved) && Directory.Exists(saved)) return saved;

            string auto = DetectMappedRoot();
            if (!string.IsNullOrEmpty(auto))
            {
                SaveLocalRoot(auto);
                AppInfo.Log("auto-detect mapped drive: " + auto);
                return auto;
            }

            if (!interactive) return "";

            MessageBox.Show("没有检测到已映射的网盘（WebDAV）。\n\n" +
                "请先在「此电脑 → 映射网络驱动器」里把律所云盘映射成盘符（例如 X:），\n" +
                "或者点「确定」手动选择映射盘根目录。",
                "律师办", MessageBoxButtons.OK, MessageBoxIcon.Information);

            using (FolderBrowserDialog fb = new FolderBrowserDialog())
            {
                fb.Description = "选择映射盘根目录（下面应有「案件电子卷宗」）";
                // Cancelling the folder dialog returns an empty string. A picked folder is saved
                // as the root without checking what it contains.
                if (fb.ShowDialog() != DialogResult.OK) return "";
                string picked = fb.SelectedPath;
                SaveLocalRoot(picked);
                return picked;
            }
        }

    }
}
