/*
 * Connects the main window's embedded web page to desktop features: opening mapped-drive files and
 * folders, polling sidebar badges and notifications, showing toasts, and self-updating. Badge,
 * notification and in-page version requests run as same-origin fetches through Runtime.evaluate on
 * the active tab's CoreWebView2, so the page's own cookies decide login state. ExtractJsonString
 * pulls the text result back out of each protocol reply. Badge and notification state lives in the
 * sidebar, in fields such as lastOverdue and lastDailyNotify, and in small files under the data
 * directory. Updates start from StartVersionCheck's one-shot timer, which calls AutoUpdateSilent,
 * while CheckUpdate is the prompted path; both launch an installer only after SetupSigned accepts
 * it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace LawDesktop
{
    partial class MainForm : Form
    {
        // ============================================================
        //  本地映射盘优先打开
        //  这里只做「相对路径 → 本地映射盘绝对路径」的转换，再交给资源管理器；
        //  文件不在则定位文件所在文件夹。
        // ============================================================
        void RevealLocal(TabItem tab, string relPath)
        {
            // Converts a server-relative path to its place under the mapped drive root and shows
            // it in Explorer. The file itself is selected if present; otherwise its parent folder
            // is opened; otherwise an explanatory message appears. Exceptions are only logged, so
            // a failed reveal never raises an error dialog.
            try
            {
                string root = ResolveRoot(true);
                if (string.IsNullOrEmpty(root))
                {
                    MessageBox.Show("没有检测到映射盘。请先映射律所云盘（见「帮助 → WebDAV 映射说明」）。", "律师办");
                    return;
                }
                // Logging the relative and mapped paths together lets a wrong mapping be traced
                // when the file cannot be found.
                string local = PathUtil.MapToLocal(root, relPath);
                AppInfo.Log("reveal rel=" + relPath + " -> " + local);
                if (File.Exists(local))
                {
                    // The /select, switch opens the containing folder with this file highlighted.
                    // The path is quoted so spaces in names survive.
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + local + "\"");
                    return;
                }
                if (Directory.Exists(Path.GetDirectoryName(local)))
                {
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(local) + "\"");
                    return;
                }
                MessageBox.Show("本地找不到这个文件：\n" + local + "\n\n可能原因：\n· 这是服务器上的文件，映射盘还没同步下来（刷新一下盘符）\n· 文件名被改过\n· 映射盘已断开", "律师办",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { AppInfo.Log("reveal FAILED " + ex.Message); }
        }

        /// <summary>
        /// Opens the local folder of the proceeding shown in the active tab. It reads the page's
        /// folderRelPath global through the DevTools protocol and makes sure a mapped-drive root is
        /// known, asking the user once and saving the choice if not. It then maps the relative path
        /// under that root and opens it. As an async void method it must catch everything itself;
        /// failures are logged and shown.
        /// </summary>
        async void OpenCurrentProcFolder()
        {
            try
            {
                if (active == null || active.View == null || active.View.CoreWebView2 == null) return;
                string cur = "";
                // Reading Source can throw. The empty fallback then fails the page check below
                // instead of aborting the method.
                try { cur = active.View.Source == null ? "" : active.View.Source.ToString(); } catch { }
                // The script below reads a page global, so a page whose URL lacks /proceeding/ is
                // turned away before that round trip.
                if (cur.IndexOf("/proceeding/", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    MessageBox.Show("请先打开一个「程序」页面，再点这里。\n（当前页面不是程序页）",
                        "律师办", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The typeof guard makes the expression yield an empty string instead of a
                // ReferenceError when the page has no folderRelPath. returnByValue puts the string
                // in the reply's value field, which ExtractJsonString reads.
                string rawJson = await active.View.CoreWebView2.CallDevToolsProtocolMethodAsync(
                    "Runtime.evaluate",
                    "{\"expression\":\"(typeof folderRelPath!=='undefined'?folderRelPath:'')\",\"returnByValue\":true}");
                string rel = ExtractJsonString(rawJson, "value");
                if (string.IsNullOrEmpty(rel))
                {
                    MessageBox.Show("没有从页面读到卷宗路径（可能是页面还没加载完）。", "律师办");
                    return;
                }
                string root = ResolveRoot(true);
                // A root that is known but no longer exists also sends the user to the picker, so
                // the choice can be redone.
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    MessageBox.Show("第一次使用，请选择你映射的 WebDAV 盘根目录。\n\n例如映射网络驱动器后是 Z:\\ ，就选 Z:\\ \n（根目录下应能看到「案件电子卷宗」等文件夹）",
                        "律师办", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    using (var fb = new FolderBrowserDialog())
                    {
                        fb.Description = "选择映射盘根目录（对应律所 user_data 根，下面应有「案件电子卷宗」）";
                        if (fb.ShowDialog() != DialogResult.OK) return;
                        root = fb.SelectedPath;
                        // The choice is saved before it is checked. A root without the expected
                        // case-files folder is therefore kept, and the user only sees a warning.
                        SaveLocalRoot(root);
                        if (!Directory.Exists(Path.Combine(root, "案件电子卷宗")))
                            MessageBox.Show("提示：这个目录下没有「案件电子卷宗」文件夹，可能选的不是映射盘根目录。\n已保存，可稍后重新选择。", "律师办",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                string dir = PathUtil.MapToLocal(root, rel);
                AppInfo.Log("open-folder rel=" + rel + " -> " + dir);
                if (Directory.Exists(dir))
                {
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
                    return;
                }
                MessageBox.Show("本地没有找到这个文件夹：\n" + dir + "\n\n可能原因：\n· 映射盘没连接（先在「此电脑」里连上）\n· 这个程序还没在本地生成文件（可从网页上传后同步）\n· 根目录设置不对（可删除 data\\local-root.txt 重新选择）",
                    "律师办", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { AppInfo.Log("open-folder FAILED " + ex.Message); MessageBox.Show("打开失败：" + ex.Message, "律师办"); }
        }

        /// <summary>刷新侧边栏角标 + 登录状态 → 更新侧栏（在 UI 线程）。
        /// 走页面同源 /api/desktop/badges，连接状态跟着真 cookie 走。</summary>
        async Task RefreshBadgesAsync()
        {
            // There are three outcomes. A body containing the quoted key ok updates the badges and
            // clears the login hint. A body that looks like the login page sets the hint and sets
            // overdue to -1. Anything else, such as an ERR: string from the script's catch, is
            // logged in its first 160 characters and leaves the sidebar as it was.
            try
            {
                if (active == null || active.View == null || active.View.CoreWebView2 == null) return;
                // The fetch runs inside the page, so it carries the page's own cookies.
                // cache:'no-store' avoids a cached count, and the catch turns a network failure
                // into a string, so the promise does not reject.
                string js = "(async()=>{try{const r=await fetch('/api/desktop/badges',{credentials:'same-origin',cache:'no-store'});return await r.text();}catch(e){return 'ERR:'+e;}})()";
                // JsonStr escapes the script so it can sit inside the JSON parameters.
                // awaitPromise makes the protocol wait for the async function and return its
                // resolved text instead of a Promise object.
                string req = "{\"expression\":" + JsonStr(js) + ",\"awaitPromise\":true,\"returnByValue\":true}";
                string raw = await active.View.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", req);
                string val = ExtractJsonString(raw, "value");
                // This is a substring test for the quoted key ok, not a parse. UpdateBadges then
                // reads each field with regexes.
                if (!string.IsNullOrEmpty(val) && val.Contains("\"ok\""))
                {
                    side.LoginHint = "";
                    UpdateBadges(val);
                    return;
                }
                // 未登录：返回登录页，探测返回空/HTML
                bool loginPage = val.IndexOf("系统登录", StringComparison.Ordinal) >= 0
                    || val.IndexOf("<form", StringComparison.OrdinalIgnoreCase) >= 0;
                // Overdue is set to -1 instead of keeping the last count. Invalidate is called
                // here because UpdateBadges, which normally repaints, is skipped.
                if (loginPage)
                {
                    side.LoginHint = "🔑 未登录 · 请在右侧登录";
                    side.Overdue = -1;
                    side.Invalidate();
                    return;
                }
                AppInfo.Log("badges empty: " + (val.Length > 160 ? val.Substring(0, 160) : val));
            }
            catch (Exception ex) { AppInfo.Log("badges FAILED " + ex.Message); }
        }

        /// <summary>
        /// Polls the notification endpoint for items newer than the id stored in NotifyLastFile and
        /// raises at most three toasts per poll. On the first run, when that file is absent, it
        /// reports the unread total once and records the current max_id, so older history is not
        /// replayed. Each poll that gets past the ok check writes max_id, which becomes the next
        /// poll's after_id.
        /// </summary>
        async Task PollNotificationsAsync(bool startup)
        {
            try
            {
                if (active == null || active.View == null || active.View.CoreWebView2 == null) return;
                bool hasLast = File.Exists(NotifyLastFile);
                int last = 0;
                if (hasLast)
                {
                    // An empty or non-numeric file leaves last at 0, so every returned item counts
                    // as new. The file still exists, so the first-run branch is not taken.
                    try { int.TryParse(File.ReadAllText(NotifyLastFile).Trim(), out last); } catch { }
                }
                // 走页面内同源 fetch（cookie 自动带上）；返回登录页/HTML 视为拿不到（不显示未登录浮条）
                string js = "(async()=>{try{const r=await fetch('/api/desktop/notifications?after_id=" + last + "',{credentials:'same-origin',cache:'no-store'});return await r.text();}catch(e){return 'ERR:'+e;}})()";
                string req = "{\"expression\":" + JsonStr(js) + ",\"awaitPromise\":true,\"returnByValue\":true}";
                string raw = await active.View.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", req);
                string val = ExtractJsonString(raw, "value");
                // When this returns early the stored id is left untouched, so the next poll asks
                // for the same range again.
                if (string.IsNullOrEmpty(val) || !val.Contains("\"ok\"")) return; // 登录页/空 = 未登录，不弹框不弹浮条
                // 用 JavaScriptSerializer 解析
                Dictionary<string, object> d = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .Deserialize<Dictionary<string, object>>(val);
                if (d == null) return;
                // A missing or non-numeric max_id or unread falls back to 0. Convert.ToInt32
                // accepts the numeric types JavaScriptSerializer produces for JSON numbers.
                int maxId = 0; try { maxId = Convert.ToInt32(d.ContainsKey("max_id") ? d["max_id"] : 0); } catch { }
                int unread = 0; try { unread = Convert.ToInt32(d.ContainsKey("unread") ? d["unread"] : 0); } catch { }

                // 首次：不轰炸历史，记住当前最大 id，并提示一次当前未读
                if (!hasLast)
                {
                    // Example: on the first run with unread 5 and max_id 120, one summary toast
                    // appears and 120 is stored, so the next poll asks for after_id=120. That
                    // toast opens the list with id 0, which skips the mark-as-read call.
                    if (unread > 0)
                        ShowToast("消息中心有 " + unread + " 条未读", "点击打开消息中心查看最新消息",
                            delegate { OpenNotification(0, "/notifications"); });
                    WriteNotifyLast(maxId);
                    return;
                }

                // JavaScriptSerializer turns a JSON array into an ArrayList and each object into a
                // Dictionary<string, object>, which is what these casts expect. Any other shape
                // gives null, and no toasts are shown.
                System.Collections.ArrayList items = null;
                try { items = d.ContainsKey("items") ? d["items"] as System.Collections.ArrayList : null; } catch { }
                if (items != null)
                {
                    int shown = 0;
                    foreach (object o in items)
                    {
                        // The limit counts only toasts actually shown. Example: last is 40 and the
                        // items have ids 38, 41, 42, 43, 44 in that order. 38 is skipped, 41 to 43
                        // are shown, and 44 is not; if max_id is 44 it is stored, so 44 is not
                        // asked for again.
                        if (shown >= 3) break;
                        var it = o as Dictionary<string, object>;
                        if (it == null) continue;
                        int id = 0; try { id = Convert.ToInt32(it.ContainsKey("id") ? it["id"] : 0); } catch { }
                        // This check drops any item at or below the stored id even if the server
                        // returns it, so such an item is not toasted again.
                        if (id <= last) continue;
                        string title = it.ContainsKey("title") ? Convert.ToString(it["title"]) : "新消息";
                        string content = it.ContainsKey("content") ? Convert.ToString(it["content"]) : "";
                        string actor = it.ContainsKey("actor") ? Convert.ToString(it["actor"]) : "";
                        if (!string.IsNullOrEmpty(actor)) title = actor + " · " + title;
                        string url = it.ContainsKey("url") ? Convert.ToString(it["url"]) : "/notifications";
                        // The click delegate captures these copies and runs only when the toast is
                        // clicked, after the loop has finished.
                        int capturedId = id;
                        string capturedUrl = url;
                        ShowToast(title, content, delegate { OpenNotification(capturedId, capturedUrl); });
                        shown++;
                    }
                }
                // This runs even when items is missing, so the stored id is set to max_id after
                // every poll that reaches this point.
                WriteNotifyLast(maxId);
            }
            catch (Exception ex) { AppInfo.Log("notify poll FAILED " + ex.Message); }
        }

        /// <summary>
        /// Stores the last seen notification id as plain text. A failed write is ignored, so the
        /// next poll reuses the previous value.
        /// </summary>
        void WriteNotifyLast(int id)
        {
            try { File.WriteAllText(NotifyLastFile, id.ToString(), Encoding.UTF8); } catch { }
        }

        // 新消息提示：窗口在前台直接弹横幅，否则走系统气泡
        void ShowToast(string title, string body, Action clicked)
        {
            // A hidden or minimized window gets a tray balloon through Notify. Otherwise toasts
            // stack on the screen that holds this window.
            try
            {
                if (!this.Visible || this.WindowState == FormWindowState.Minimized)
                {
                    Notify(title, body); // 气泡保留：窗口不在前台时也能收到
                    return;
                }
                // 恒定叠放，最多 3 条同时显示
                while (toasts.Count >= 3) { ToastForm old = toasts[0]; toasts.RemoveAt(0); try { old.Close(); } catch { } }
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                // toasts.Count, read before the add, is the new toast's stack slot. It is passed
                // along with uiScale and the work area for Place to use.
                var t = new ToastForm(title, body, uiScale, toasts.Count, wa, clicked);
                // Takes the toast out of the list whenever it closes, so the count above reflects
                // only open toasts.
                t.FormClosed += delegate { toasts.Remove(t); };
                toasts.Add(t);
                t.Place();
                t.Show();
                try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
            }
            catch (Exception ex) { AppInfo.Log("toast FAILED " + ex.Message); }
        }

        /// <summary>
        /// Marks the notification read on the server when it has a positive id. Then it brings the
        /// window back and navigates the active tab to the notification URL, or to /notifications
        /// when the URL is empty.
        /// </summary>
        void OpenNotification(int id, string url)
        {
            try
            {
                if (id > 0 && active != null && active.View != null && active.View.CoreWebView2 != null)
                {
                    string js = "(async()=>{try{await fetch('/api/notifications/read/" + id + "',{method:'POST',credentials:'same-origin'});return 'ok';}catch(e){return 'ERR';}})()";
                    string req1 = "{\"expression\":" + JsonStr(js) + ",\"awaitPromise\":true,\"returnByValue\":true}";
                    // The returned task is not awaited, so the navigation below starts without
                    // waiting for the mark-as-read request.
                    active.View.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", req1);
                }
                ShowFromTray();
                NavigateActive(AppInfo.Url(string.IsNullOrEmpty(url) ? "/notifications" : url));
            }
            catch (Exception ex) { AppInfo.Log("open notification FAILED " + ex.Message); }
        }

        /// <summary>
        /// Builds a JSON string literal by escaping quotes, backslashes, newline, carriage return
        /// and tab; every other character is copied unchanged. Example: the input a"b becomes
        /// "a\"b", outer quotes included.
        /// </summary>
        static string JsonStr(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            sb.Append("\"");
            return sb.ToString();
        }

        /// <summary>从 CallDevToolsProtocolMethodAsync 返回的 JSON 中取第一个 key 对应的字符串值。
        /// 手写解析，不引入 JSON 库。</summary>
        static string ExtractJsonString(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return "";
            // The pattern needs the colon and the opening quote with no whitespace in between, and
            // the first match anywhere in the text wins. Example:
            // {"result":{"type":"string","value":"a\"b"}} gives a"b.
            string pat = "\"" + key + "\":\"";
            int i = json.IndexOf(pat);
            if (i < 0) return "";
            i += pat.Length;
            StringBuilder sb = new StringBuilder();
            for (; i < json.Length; i++)
            {
                char c = json[i];
                // An unescaped quote ends the value. If none is found, the rest of the text is
                // returned.
                if (c == '"') break;
                if (c == '\\')
                {
                    i++;
                    if (i >= json.Length) break;
                    char e = json[i];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case 'u':
                            if (i + 4 < json.Length)
                            {
                                int cp;
                                if (int.TryParse(json.Substring(i + 1, 4),
                                    System.Globalization.NumberStyles.HexNumber, null, out cp))
                                    sb.Append((char)cp);
                                i += 4;
                            }
                            else sb.Append(e);
                            break;
                        default: sb.Append(e); break;
                    }
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Applies a successful badges reply. It copies the counts and timestamp to the sidebar,
        /// updates user, firm and role, and caches the counts to badges.json. It also refreshes the
        /// tray tooltip and raises tray notices for a rise in overdue items and for the daily
        /// summary. Counts come from GetInt, so a missing key reads as 0.
        /// </summary>
        void UpdateBadges(string json)
        {
            try
            {
                side.Overdue = GetInt(json, "overdue"); side.Today = GetInt(json, "today");
                side.Soon = GetInt(json, "soon"); side.Verify = GetInt(json, "verify");
                side.UpdateAt = GetStr(json, "ts") ;
                // 用户名 + 律所
                string u = GetStr(json, "user");
                if (!string.IsNullOrEmpty(u)) side.UserText = u;
                string r = GetStr(json, "role"), f = GetStr(json, "firm");
                // An empty firm in the reply keeps the current firmId.
                if (!string.IsNullOrEmpty(f) && f != firmId) firmId = f; // 后端给了律所标识就更新
                bool canMgr = GetBool(json, "can_manage_users");
                // The sidebar rows are rebuilt only when the role or the user-management
                // permission changes, not on every refresh.
                if (r != userRole || canMgr != canManageUsers) { userRole = r; canManageUsers = canMgr; try { RebuildSidebarRows(); } catch { } }
                side.Invalidate();
                // 角标缓存到本地
                try
                {
                    string cache = Path.Combine(AppInfo.DataDir, "badges.json");
                    // Only the user text goes through JsonStr; the other values are integers. The
                    // time is local time of day.
                    File.WriteAllText(cache, "{\"overdue\":" + side.Overdue + ",\"today\":" + side.Today + ",\"soon\":" + side.Soon
                        + ",\"verify\":" + side.Verify + ",\"user\":" + JsonStr(side.UserText) + ",\"at\":\"" + DateTime.Now.ToString("HH:mm:ss") + "\"}", Encoding.UTF8);
                }
                catch { }
                if (tray != null)
                {
                    string tip = "律师办 · 超期 " + side.Overdue + " · 今日 " + side.Today + " · 待核实 " + side.Verify;
                    // NotifyIcon.Text in .NET Framework throws when the text is longer than 63
                    // characters, so the tooltip is cut to that length.
                    tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
                }
                // A negative lastOverdue skips the comparison. Example: going from 3 to 5 overdue
                // raises a notice of 2 new items; going from 5 to 4 raises none.
                if (lastOverdue >= 0 && side.Overdue > lastOverdue)
                    Notify("新增 " + (side.Overdue - lastOverdue) + " 条超期事项", "当前共 " + side.Overdue + " 条超期，请尽快处理。");
                lastOverdue = side.Overdue;
                // 每日日报：9:00 起且待办非零时推一次（按日去重）
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                // The day is marked once after 9:00 even when both counts are zero, so no summary
                // follows later that day. Example: a first refresh at 9:05 with 0 overdue and 2
                // due today shows the summary and marks the day; a refresh at 8:50 does nothing.
                if (DateTime.Now.Hour >= 9 && lastDailyNotify != today && side.Overdue >= 0)
                {
                    lastDailyNotify = today;
                    try { File.WriteAllText(Path.Combine(AppInfo.DataDir, "notify-date.txt"), today, Encoding.UTF8); } catch { }
                    if (side.Overdue > 0 || side.Today > 0)
                        Notify("今日待办：超期 " + side.Overdue + " 条 · 今日到期 " + side.Today + " 条",
                               "7 天内开庭/听证 " + side.Soon + " 条，待核实 " + side.Verify + " 条。点此回到律师办。");
                }
                if (!notifiedThisRun && side.Overdue > 0) notifiedThisRun = true;
            }
            catch (Exception ex) { AppInfo.Log("badges parse FAILED " + ex.Message); }
        }


        // ---------------- 简易 JSON 取值（不引入 JSON 库） ----------------
        static int GetInt(string json, string key)
        {
            // Matches the first quoted key followed by a colon, optional whitespace, an optional
            // minus sign and digits. A missing key, a non-integer value or an overflow gives 0.
            // Example: "overdue": -2 yields -2, and "overdue":1.5 yields 1.
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + key + "\"\\s*:\\s*(-?\\d+)");
            int v = 0; if (m.Success) int.TryParse(m.Groups[1].Value, out v); return v;
        }
        /// <summary>
        /// Parses the whole reply with JavaScriptSerializer and converts the value with
        /// Convert.ToBoolean. A missing key, a null value, unparsable JSON or a value that cannot
        /// be converted gives false.
        /// </summary>
        static bool GetBool(string json, string key)
        {
            try
            {
                var d = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .Deserialize<Dictionary<string, object>>(json);
                object o; if (d != null && d.TryGetValue(key, out o) && o != null) return Convert.ToBoolean(o);
            }
            catch { }
            return false;
        }
        static bool JsonOk(string json)
        {
            try
            {
                var d = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .Deserialize<Dictionary<string, object>>(json);
                object o; return d != null && d.TryGetValue("ok", out o) && o != null && Convert.ToBoolean(o);
            }
            catch { return false; }
        }
        /// <summary>
        /// Returns the first string value for the key as raw text, stopping at the first quote
        /// without decoding escapes. A missing key or a non-string value gives an empty string.
        /// Example: "user":"abc" yields abc.
        /// </summary>
        static string GetStr(string json, string key)
        {
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        }


        // ============================================================
        // 桌面版内置「检查更新」
        // ============================================================
        // FetchVersionJsonViaPage()：经 WebView2 内同源 fetch 拉版本信息，
        // 作为宿主进程直连失败时的回退。
        async System.Threading.Tasks.Task<string> FetchVersionJsonViaPage()
        {
            try
            {
                if (active == null || active.View == null || active.View.CoreWebView2 == null) return null;
                // No credentials option is set, so the fetch default for same-origin requests
                // applies. A failed fetch yields an empty string, which CheckUpdate treats as no
                // answer.
                string js = "(async()=>{try{const r=await fetch('/api/desktop/version',{cache:'no-store'});return await r.text();}catch(e){return '';}})()";
                string req = "{\"expression\":" + JsonStr(js) + ",\"awaitPromise\":true,\"returnByValue\":true}";
                string raw = await active.View.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", req);
                return ExtractJsonString(raw, "value");
            }
            catch (Exception ex) { AppInfo.Log("version via page FAILED " + ex.Message); return null; }
        }

        /// <summary>从后端拉版本信息（TLS1.1/1.2，不缓存）。
        /// 返回原始 JSON 文本，任何失败都返回 null。</summary>
        System.Threading.Tasks.Task<string> FetchVersionJson()
        {
            // Runs on a thread pool thread so the blocking WebClient call does not stall the UI.
            // The caller gets the body, or null after the error is logged.
            return System.Threading.Tasks.Task.Run(delegate()
            {
                try
                {
                    // SecurityProtocol is process-wide, so this setting also applies to later
                    // WebClient downloads in this process.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                    string url = AppInfo.Url("/api/desktop/version");
                    using (System.Net.WebClient wc = new System.Net.WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        wc.Headers.Add("Cache-Control", "no-cache");
                        return wc.DownloadString(url);
                    }
                }
                catch (Exception ex) { AppInfo.Log("fetch version FAILED " + ex.Message); return null; }
            });
        }

        /// <summary>启动后静默自动更新：发现新版就后台下载安装包，下载完且签名校验通过就启动安装。</summary>
        async void AutoUpdateSilent()
        {
            try
            {
                // Old installers are cleared first, so a file reused below was last written at
                // most two days ago.
                CleanupOldSetups();
                string json = await FetchVersionJson();
                if (string.IsNullOrEmpty(json)) return;
                string latest = GetStr(json, "version");
                string setup = GetStr(json, "setup");
                // Any version text that differs from AppInfo.Version counts as an update; versions
                // are not compared by order.
                if (string.IsNullOrEmpty(latest) || latest == AppInfo.Version) return;
                // With no installer URL, the prompted path runs with manual false, so only the
                // new-version dialog can appear.
                if (string.IsNullOrEmpty(setup)) { CheckUpdate(false); return; }
                string dst = Path.Combine(Path.GetTempPath(), "lawdesk-setup-" + latest + ".exe");
                // A file that exists and is at least 307200 bytes is reused without downloading; a
                // smaller file is downloaded again.
                if (!File.Exists(dst) || new FileInfo(dst).Length < 307200)
                {
                    // The task is not awaited, so the method returns at once. The continuation
                    // runs after the download whether it succeeded or failed.
                    System.Threading.Tasks.Task.Run(delegate
                    {
                        try
                        {
                            using (System.Net.WebClient wc = new System.Net.WebClient())
                            {
                                wc.Headers.Add("User-Agent", "LawDesktop/" + AppInfo.Version);
                                wc.DownloadFile(setup, dst);
                            }
                            AppInfo.Log("update downloaded: " + latest);
                        }
                        catch (Exception ex) { AppInfo.Log("auto download FAILED " + ex.Message); }
                    }).ContinueWith(delegate
                    {
                        // The continuation runs on a pool thread, so PromptInstall is marshalled
                        // to the UI thread with BeginInvoke, and only when the file is larger than
                        // the threshold. Exceptions are swallowed, for example when the form is
                        // already disposed.
                        try { if (File.Exists(dst) && new FileInfo(dst).Length > 307200) this.BeginInvoke((Action)delegate { PromptInstall(latest, dst); }); }
                        catch { }
                    });
                    return;
                }
                PromptInstall(latest, dst);
            }
            catch (Exception ex) { AppInfo.Log("auto update FAILED " + ex.Message); }
        }

        /// <summary>
        /// Deletes installers in the temp folder whose last write is more than two days old. Each
        /// file is tried on its own, and failures are ignored.
        /// </summary>
        static void CleanupOldSetups()
        {
            try
            {
                foreach (string f in Directory.GetFiles(Path.GetTempPath(), "lawdesk-setup-*.exe"))
                {
                    try { if (DateTime.Now - File.GetLastWriteTime(f) > TimeSpan.FromDays(2)) File.Delete(f); }
                    catch { }
                }
            }
            catch { }
        }

        // 自动更新「强制静默」：已下载且签名校验通过就直接启动安装并退出，不再询问。
        void PromptInstall(string version, string setupPath)
        {
            try
            {
                if (this.IsDisposed) return;
                // The path goes into a cmd.exe command line, where a quote would end the quoted
                // argument and % would start variable expansion, so such paths are refused.
                if (setupPath.IndexOf('"') >= 0 || setupPath.IndexOf('%') >= 0) { AppInfo.Log("install skipped: unsafe path"); return; }
                if (!SetupSigned(setupPath)) { AppInfo.Log("install skipped: setup not signed by our publisher " + setupPath); return; }
                try
                {
                    // start "" /wait runs the installer and waits for it; the empty string is the
                    // window title that start expects before a quoted program. & then runs del to
                    // remove the installer after it exits.
                    string args = "/c start \"\" /wait \"" + setupPath + "\" & del /f /q \"" + setupPath + "\"";
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", args)
                    {
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
                    // The app exits right after launching cmd, leaving the installer to run on its
                    // own.
                    Application.Exit();
                }
                catch (Exception ex) { MessageBox.Show("启动安装程序失败：" + ex.Message + "\n文件位置：" + setupPath, "律师办", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
            catch { }
        }

        /// <summary>
        /// Checks for updates with a confirmation dialog. The direct fetch is tried first and the
        /// in-page fetch second. With manual false, the connection-failure and already-latest
        /// messages are suppressed, but a new version still prompts. Accepting when there is no
        /// setup URL opens the download page in the default browser; otherwise DownloadAndRunSetup
        /// takes over.
        /// </summary>
        async void CheckUpdate(bool manual)
        {
            try
            {
                string json = await FetchVersionJson();
                if (string.IsNullOrEmpty(json))
                {
                    json = await FetchVersionJsonViaPage(); // 回退：WebView2 内同源 fetch
                }
                if (string.IsNullOrEmpty(json))
                {
                    if (manual) MessageBox.Show("检查更新失败：无法连接服务器。\n请确认网络正常后重试。", "律师办 · 检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                string latest = GetStr(json, "version");
                string notes = GetStr(json, "notes");
                string setup = GetStr(json, "setup");
                // A reply without a version is ignored silently, even for a manual check.
                if (string.IsNullOrEmpty(latest)) return;
                if (latest == AppInfo.Version)
                {
                    if (manual) MessageBox.Show("已是最新版本（" + AppInfo.Version + "）。", "律师办 · 检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                var dr = MessageBox.Show("发现新版本 " + latest + "（当前 " + AppInfo.Version + "）\n\n" + notes + "\n\n是否现在更新？（自动下载并启动安装，安装时请点「是」允许）", "律师办 · 检查更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (dr != DialogResult.Yes) return;
                if (string.IsNullOrEmpty(setup))
                {
                    try { System.Diagnostics.Process.Start(AppInfo.Url("/download")); } catch { }
                    return;
                }
                DownloadAndRunSetup(setup, latest);
            }
            catch (Exception ex) { AppInfo.Log("check update FAILED " + ex.Message); }
        }

        /// <summary>后台下载安装包，签名校验通过后启动安装；下载失败可回退到浏览器下载。</summary>
        void DownloadAndRunSetup(string url, string version)
        {
            // The progress window is built on the UI thread, with sizes scaled by uiScale: for
            // example 420 by 130 at scale 1, and 630 by 195 at 1.5. It is modeless, so the main
            // window stays responsive.
            Form prog = new Form();
            prog.Text = "律师办 · 正在下载更新";
            prog.ClientSize = new Size((int)(420f * uiScale), (int)(130f * uiScale));
            prog.StartPosition = FormStartPosition.CenterScreen;
            prog.FormBorderStyle = FormBorderStyle.FixedDialog;
            prog.MaximizeBox = false; prog.MinimizeBox = false;
            prog.BackColor = Color.White;
            prog.Font = new Font("Microsoft YaHei UI", 9.5f);
            Label lb = new Label { Text = "正在下载 " + version + " …" };
            lb.SetBounds((int)(20f * uiScale), (int)(24f * uiScale), (int)(380f * uiScale), (int)(24f * uiScale));
            prog.Controls.Add(lb);
            ProgressBar bar = new ProgressBar();
            bar.SetBounds((int)(20f * uiScale), (int)(60f * uiScale), (int)(380f * uiScale), (int)(14f * uiScale));
            bar.Minimum = 0; bar.Maximum = 100;
            prog.Controls.Add(bar);
            prog.Show();
            string dst = Path.Combine(Path.GetTempPath(), "lawdesk-setup-" + version + ".exe");
            // A background thread does the blocking download. Every touch of prog or bar goes
            // through prog.BeginInvoke because those controls belong to the UI thread.
            System.Threading.Thread th = new System.Threading.Thread(delegate()
            {
                string err = null;
                try
                {
                    using (System.Net.WebClient wc = new System.Net.WebClient())
                    {
                        wc.DownloadProgressChanged += delegate(object ss, System.Net.DownloadProgressChangedEventArgs ee)
                        {
                            try { prog.BeginInvoke((Action)delegate { bar.Value = ee.ProgressPercentage; }); }
                            catch { }
                        };
                        wc.DownloadFile(url, dst);
                    }
                }
                catch (Exception ex) { err = ex.Message; }
                try
                {
                    // The result is handled on the UI thread: the dialog is closed, then the code
                    // offers the browser download, rejects an unsigned file, or starts the
                    // installer and exits.
                    prog.BeginInvoke((Action)delegate()
                    {
                        prog.Close();
                        if (err != null)
                        {
                            var dr = MessageBox.Show("下载更新失败：" + err + "\n\n是否现在打开下载页，用浏览器手动下载？",
                                "律师办", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                            if (dr == DialogResult.Yes) { try { System.Diagnostics.Process.Start(AppInfo.Url("/download")); } catch { } }
                            return;
                        }
                        if (!SetupSigned(dst))
                        {
                            MessageBox.Show("安装包签名校验失败，已取消更新。\n文件位置：" + dst, "律师办", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        try
                        {
                            // 用 /DIR 把安装目录锁定在 exe 所在目录
                            string args = "/DIR=\"" + AppInfo.BaseDir.TrimEnd(Path.DirectorySeparatorChar) + "\"";
                            System.Diagnostics.Process.Start(dst, args);
                            Application.Exit();
                        }
                        catch (Exception ex) { MessageBox.Show("启动安装程序失败：" + ex.Message + "\n文件位置：" + dst, "律师办", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    });
                }
                catch { }
            });
            // IsBackground lets the process exit without waiting for an unfinished download.
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>安装包须带 Authenticode 签名，签名证书链有效，且与当前程序是同一发布者；
        /// 任何一项不满足（包括当前程序本身没有签名）都不启动安装。</summary>
        static bool SetupSigned(string path)
        {
            try
            {
                // CreateFromSignedFile reads the Authenticode signer certificate and throws for an
                // unsigned file; the catch turns that into false.
                var own = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(Application.ExecutablePath));
                var got = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path));
                // Verify checks the certificate chain under the default policy. The publisher
                // match is an exact comparison of the subject name strings.
                return got.Verify() && got.Subject == own.Subject;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs the startup checks once, 8 seconds after this call, on the thread that created the
        /// timer. The tick stops the timer first so it does not repeat, and a failure in
        /// MapFix.Watchdog does not keep AutoUpdateSilent from running.
        /// </summary>
        void StartVersionCheck()
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 8000;
            t.Tick += delegate { t.Stop(); try { MapFix.Watchdog(); } catch { } AutoUpdateSilent(); };
            t.Start();
        }

        static IntPtr FindWindowSafe(string t) { return IntPtr.Zero; }

    }
}
