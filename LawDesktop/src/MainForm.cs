/*
 * Builds and runs the main desktop window: a scaled sidebar of navigation rows, a custom title bar
 * with action buttons, and a right-hand area for web tabs. The JavaScript constants are page-side
 * hooks. They hide the web app's own sidebar and top bar, turn dropped files into file-input
 * changes, expose a LawBridge promise wrapper over the host object, redirect clipboard writes and
 * page errors, and add buttons that post messages such as "cache:", "openfolder:" and
 * "reveal:<path>" to the host. The constructor computes uiScale first, because every size after it
 * is a 96-dpi base number multiplied by uiScale. It then builds the controls, loads saved state,
 * and starts the badge, notification and self-test timers. Settings, recent proceedings and the
 * self-test report live as small files under AppInfo.DataDir.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LawDesktop {
    partial class MainForm : Form {
        /// <summary>
        /// Adds a style rule hiding .sidebar, .sidebar-mask and .topbar and clearing the left
        /// margin of .main-wrapper. It then replaces window.toggleSidebar with a getter that always
        /// returns a no-op and a setter that ignores assignments, so page code cannot restore it.
        /// The hiding is reapplied on every DOM mutation, throttled by _obsTimer to at most one run
        /// per 120 ms, at fixed delays of 60 to 3500 ms, and on DOMContentLoaded and load, because
        /// the page can render those elements late. The window.__lawdeskObs check keeps a second
        /// run from adding another observer.
        /// </summary>
        const string HideWebChromeJs = "(function(){try{var _st=document.createElement('style');_st.id='lawdesk-embed-css';_st.textContent='.sidebar,.sidebar-mask,.topbar{display:none!important}.main-wrapper{margin-left:0!important;padding-left:0!important}html,body{background:#f8fafc}';(document.head||document.documentElement).appendChild(_st);}catch(e){}})();(function(){try{function embed(){try{if(document.body){document.body.classList.add('embed');}}catch(e){}}function killChrome(){try{document.querySelectorAll('.sidebar,.sidebar-mask,.topbar').forEach(function(e){e.style.setProperty('display','none','important');});document.querySelectorAll('[onclick*=\"toggleSidebar\"]').forEach(function(b){b.style.setProperty('display','none','important');});var m=document.querySelector('.main-wrapper');if(m){m.style.setProperty('margin-left','0','important');m.style.setProperty('padding-left','0','important');}}catch(e){}}function noop(){return false;}try{Object.defineProperty(window,'toggleSidebar',{configurable:true,get:function(){return noop;},set:function(){}});}catch(e){window.toggleSidebar=noop;}embed();killChrome();if(!window.__lawdeskObs){var _obsTimer=null;window.__lawdeskObs=new MutationObserver(function(){if(_obsTimer)return;_obsTimer=setTimeout(function(){_obsTimer=null;embed();killChrome();},120);});try{window.__lawdeskObs.observe(document.documentElement,{childList:true,subtree:true});}catch(e){}}[60,200,500,1000,2000,3500].forEach(function(t){setTimeout(function(){embed();killChrome();},t);});document.addEventListener('DOMContentLoaded',function(){embed();killChrome();});window.addEventListener('load',function(){embed();killChrome();});}catch(e){}})();";
        // 自测：长任务统计（用于判断性能/卡顿）
        const string PerfProbeJs = "(function(){try{if(window.__dshPerf)return;window.__dshPerf={start:performance.now(),longs:[]};try{new PerformanceObserver(function(l){var es=l.getEntries();for(var i=0;i<es.length;i++){window.__dshPerf.longs.push(Math.round(es[i].duration));}}).observe({entryTypes:['longtask']});}catch(e){}}catch(e){}})();";
        // 拖放：捕获阶段先于页面脚本 preventDefault，阻止原生导航；
        // 改为填入暂存区当前显示的文件输入（input.files 赋值）并触发 change。
        const string DragDropJs = "(function(){try{function stagingInput(t){try{if(t.closest){var b=t.closest('.file-upload-box');if(b){var i=b.querySelector('input[type=file]');if(i)return i;}}}catch(e){}return null;}function quickZone(t){try{return !!(t.closest&&(t.closest('#quickDropZone')||t.closest('[ondrop]')||t.id==='quickFileInput'));}catch(e){return false;}}function fallbackInput(){try{var all=document.querySelectorAll('.file-upload-box input[type=file]');for(var i=0;i<all.length;i++){var el=all[i];if(el.id==='quickFileInput'||el.id==='dispatch_file_input')continue;var r=el.getBoundingClientRect();if(r.width>0||el.closest('.file-upload-box'))return el;}var m=document.querySelectorAll('input[type=file][multiple]');for(var j=0;j<m.length;j++){if(m[j].id!=='quickFileInput'&&m[j].id!=='dispatch_file_input'&&m[j].form)return m[j];}}catch(e){}return null;}document.addEventListener('dragover',function(e){try{var ts=e.dataTransfer&&e.dataTransfer.types;if(ts&&Array.prototype.indexOf.call(ts,'Files')>=0){e.preventDefault();}}catch(x){}},true);document.addEventListener('drop',function(e){try{if(!e.dataTransfer||!e.dataTransfer.files||!e.dataTransfer.files.length)return;var inp=stagingInput(e.target)||fallbackInput();if(!inp){e.preventDefault();return;}e.preventDefault();e.stopPropagation();var dt=new DataTransfer();for(var i=0;i<e.dataTransfer.files.length;i++){var f=e.dataTransfer.files[i];dt.items.add(f);}inp.files=dt.files;inp.dispatchEvent(new Event('change',{bubbles:true}));}catch(x){}},true);}catch(e){}})();";
        // 内置精简客户端的本地工具：页面调用 window.LawBridge.call(命令,参数)
        const string LawBridgeJs = "(function(){try{if(window.LawBridge)return;window.LawBridge={available:function(){try{return !!(window.chrome&&window.chrome.webview&&window.chrome.webview.hostObjects&&window.chrome.webview.hostObjects.lawdesk);}catch(e){return false;}},status:function(){try{if(!(window.chrome&&window.chrome.webview))return '不在客户端内';if(!window.chrome.webview.hostObjects)return '宿主对象不可用';if(!window.chrome.webview.hostObjects.lawdesk)return 'lawdesk 未注册';return 'ok';}catch(e){return '异常:'+e.message;}},call:function(cmd,a,b){return new Promise(function(resolve,reject){var st=window.LawBridge.status();if(st!=='ok'){reject(new Error('客户端桥接未就绪（'+st+'）'));return;}try{var o=window.chrome.webview.hostObjects.lawdesk;var pr=(typeof b==='undefined')?o[cmd](a):o[cmd](a,b);pr.then(resolve,function(e){reject(e);});}catch(e){reject(e);}});}};}catch(e){}})();";
        // 桥接：剪贴板写入改发 clip:<文本>；页面错误回传 jserr:<...>
        const string BridgeJs = "(function(){try{if(window.__lawdeskBridge)return;window.__lawdeskBridge=true;var post=function(m){try{window.chrome.webview.postMessage(m);}catch(e){}};try{if(navigator.clipboard){navigator.clipboard.writeText=function(t){post('clip:'+t);return Promise.resolve();};}}catch(e){}window.addEventListener('error',function(ev){post('jserr:'+(ev.message||'')+' @ '+(ev.filename||'').split('/').pop()+':'+(ev.lineno||''));});window.addEventListener('unhandledrejection',function(ev){var r=ev.reason;post('jserr:promise '+(r&&r.message?r.message:r));});}catch(e){}})();";
        // 「打开本地卷宗」：替换网页按钮，捕获阶段点击改发 openfolder:
        const string OpenFolderHookJs = "(function(){try{function bind(){var b=document.getElementById('localFolderBtn');if(!b||b.__lawdeskBound)return;var nb=b.cloneNode(true);b.parentNode.replaceChild(nb,b);nb.__lawdeskBound=true;nb.title='在资源管理器中打开本地卷宗文件夹';nb.innerHTML='📂 打开本地映射';nb.addEventListener('click',function(e){e.preventDefault();e.stopPropagation();try{window.chrome.webview.postMessage('openfolder:');}catch(err){}},true);}document.addEventListener('DOMContentLoaded',bind);setTimeout(bind,800);setTimeout(bind,2500);}catch(e){}})();";
        // 顶部操作条：「缓存当前程序」+「本地卷宗」
        const string TopActionsJs = "(function(){function build(){try{if(!(window.chrome&&window.chrome.webview))return;if(document.getElementById('lawdeskTopActions'))return;var box=document.createElement('div');box.id='lawdeskTopActions';box.style.cssText='position:fixed;top:8px;right:14px;z-index:2147483647;display:flex;gap:6px;font-family:Microsoft YaHei UI,sans-serif;';function mk(t,bg,fg,bd,msg){var b=document.createElement('button');b.type='button';b.textContent=t;b.style.cssText='height:28px;padding:0 11px;border-radius:7px;border:1px solid '+bd+';background:'+bg+';color:'+fg+';font-size:12px;font-weight:600;cursor:pointer;';b.onclick=function(e){e.preventDefault();e.stopPropagation();try{window.chrome.webview.postMessage(msg);}catch(x){}};return b;}box.appendChild(mk('\\ud83d\\udce5 缓存当前程序','#EFF6FF','#1D4ED8','#BFDBFE','cache:'));box.appendChild(mk('\\ud83d\\udcc2 本地卷宗','#FFFBEB','#B45309','#FDE68A','openfolder:'));document.body.appendChild(box);}catch(e){}}if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',build);else build();setTimeout(build,800);setTimeout(build,2000);})();";
        // 文件链接旁加「📂」按钮：reveal:<路径>
        const string RevealHookJs = "(function(){try{function bind(){var links=document.querySelectorAll('.file-link[data-path]');for(var i=0;i<links.length;i++){var el=links[i];if(el.__lawMark)continue;el.__lawMark=1;var b=document.createElement('span');b.textContent='📂';b.title='在本地文件夹中显示（映射盘）';b.style.cssText='cursor:pointer;margin-left:6px;font-size:12px;opacity:.75;';(function(p){b.addEventListener('click',function(e){e.preventDefault();e.stopPropagation();try{window.chrome.webview.postMessage('reveal:'+p);}catch(err){}},true);})(el.getAttribute('data-path'));el.parentNode.insertBefore(b,el.nextSibling);}}document.addEventListener('DOMContentLoaded',bind);setTimeout(bind,700);setTimeout(bind,2000);setTimeout(bind,4000);}catch(e){}})();";

        /// <summary>
        /// The sidebar control; its Rows list is rebuilt in place by the two row-building methods,
        /// and LayoutMain clamps its width.
        /// </summary>
        SidebarView side;
        /// <summary>
        /// LayoutMain does nothing until this exists, and its height is the top offset for the
        /// sidebar and the right panel.
        /// </summary>
        ModernTitleBar titleBar;
        Panel rightPanel;
        Panel tabBarPanel;
        Panel actionBar;
        /// <summary>
        /// This button and cacheBtn are kept hidden, but LayoutMain still positions them right to
        /// left at the title bar's height.
        /// </summary>
        Label openFolderBtn;
        Label cacheBtn;
        FlowLayoutPanel topActions;
        Button topCacheButton, topFolderButton;
        bool caching;
        bool cancelCache;
        bool previewRootPrompting;
        bool previewRootDeclined;
        bool cacheDirPromptShown;
        bool cacheDirOnboardingSkipped;
        PreviewProgressForm previewProgressForm;
        FlowLayoutPanel tabFlow;
        Panel host;
        Panel emptyPanel;
        NotifyIcon tray;
        TabItem active;
        CoreWebView2Environment env;
        bool reallyExit;
        bool notifiedThisRun;
        bool trayTipShown;
        /// <summary>
        /// badgeTimer refreshes badges every 60 s and notifyTimer polls notifications every 20 s,
        /// both on the UI thread.
        /// </summary>
        Timer badgeTimer, notifyTimer;
        bool canManageUsers;
        /// <summary>
        /// Each path is recomputed from AppInfo.DataDir on every access, and each setting has a
        /// text file of its own.
        /// </summary>
        string NotifyLastFile { get { return Path.Combine(AppInfo.DataDir, "notify-last.txt"); } }
        string RecentFile { get { return Path.Combine(AppInfo.DataDir, "recent.txt"); } }
        string LocalRootFile { get { return Path.Combine(AppInfo.DataDir, "local-root.txt"); } }
        string CacheRootFile { get { return Path.Combine(AppInfo.DataDir, "cache-root.txt"); } }
        string CacheOnboardingFile { get { return Path.Combine(AppInfo.DataDir, "cache-onboarding.txt"); } }
        string AutoStartFile { get { return Path.Combine(AppInfo.DataDir, "autostart.txt"); } }
        string BoundsFile { get { return Path.Combine(AppInfo.DataDir, "window.txt"); } }
        string ZoomFile { get { return Path.Combine(AppInfo.DataDir, "zoom.txt"); } }
        string SidebarWidthFile { get { return Path.Combine(AppInfo.DataDir, "sidebar.txt"); } }
        string LastUrlFile { get { return Path.Combine(AppInfo.DataDir, "last-url.txt"); } }
        string FontScaleFile { get { return Path.Combine(AppInfo.DataDir, "font-scale.txt"); } }
        /// <summary>
        /// Empty perm means always shown. "manage" needs canManageUsers or one of the firm_admin,
        /// director or team_leader roles, and "boss" needs firm_admin or director. Any other value
        /// is allowed. For example, a team_leader sees "manage" items but not "boss" items.
        /// </summary>
        bool NavAllowed(string perm) {
            if (string.IsNullOrEmpty(perm)) return true;
            if (perm == "manage") return canManageUsers || userRole == "firm_admin" || userRole == "director" || userRole == "team_leader";
            if (perm == "boss") return userRole == "firm_admin" || userRole == "director";
            return true;
        }
        string cacheRoot = "";
        /// <summary>
        /// Each entry is {proceeding id, display title}, newest first, with at most five entries
        /// kept.
        /// </summary>
        List<string[]> recents = new List<string[]>();
        MirrorConfig mirrorCfg = MirrorConfig.Load();
        DateTime previewHeadFailedAt = DateTime.MinValue;
        readonly HashSet<string> previewCaching = new HashSet<string>();
        readonly List<Stream> previewResponseStreams = new List<Stream>();
        readonly Dictionary<string, DateTime> previewValidatedAt = new Dictionary<string, DateTime>();
        string firmId = "";
        int lastOverdue = -1;
        string lastDailyNotify = "";
        List<TabItem> tabs = new List<TabItem>();
        readonly List<ToastForm> toasts = new List<ToastForm>();

        // DPI：按 96dpi 的基准尺寸乘以 uiScale
        float uiScale = 1f, zoomFactor = 1f;
        /// <summary>
        /// Stays empty until something assigns it, so NavAllowed then hides every "boss" row and
        /// shows "manage" rows only if canManageUsers is true.
        /// </summary>
        string userRole = "";
        int fontStep = 1; // 0小 1标准 2大

        /// <summary>
        /// The order matters. ApplyDpiScale must come first, because MinimumSize, FitToScreen and
        /// every Build step multiply base sizes by uiScale, and the Load steps run only after the
        /// controls they apply to exist.
        /// </summary>
        public MainForm() {
            Text = "律师办 " + AppInfo.Version;
            // If the icon cannot be extracted from the executable, the form keeps its default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // 关键：不用 WinForms 的 DPI 自动缩放（它会重算每个控件大小并抖动布局）
            // 只读取 DPI，再把控件尺寸乘以 uiScale
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.White;
            ApplyDpiScale();
            // Minimum size is 980x640 at 96 dpi, so at uiScale 1.5 it becomes 1470x960.
            MinimumSize = new Size((int)(980 * uiScale), (int)(640 * uiScale));
            FitToScreen();
            BuildSidebar();
            BuildRight();
            BuildChrome();
            BuildTray();
            LoadWindowBounds();
            LoadZoom();
            LoadSidebarWidth();
            LoadFontScale();
            LoadRecents();
            // One-shot debug timer: after 1.8 s it stops itself and opens MirrorForm with stub
            // delegates that return an empty string or false, so nothing real is fetched or
            // downloaded.
            if (MirrorDebug) { // 自测：弹映射盘窗（视觉留证）
                Timer mirrorTimer = new Timer();
                mirrorTimer.Interval = 1800;
                mirrorTimer.Tick += delegate {
                    mirrorTimer.Stop();
                    try {
                        MirrorForm mf = new MirrorForm(mirrorCfg, uiScale,
                            null,
                            delegate(string u) { return Task.FromResult(""); },
                            delegate(string u, string d) { return Task.FromResult(false); },
                            null, null);
                        mf.Show(this);
                    } catch (Exception ex) { AppInfo.Log("mirror debug failed " + ex.Message); }
                };
                mirrorTimer.Start();
            }
            // Same one-shot pattern: after 1.5 s it opens the settings window once and swallows
            // any error.
            if (SettingsDebug) { // 自测：弹设置窗（视觉回归用）
                Timer settingsTimer = new Timer();
                settingsTimer.Interval = 1500;
                settingsTimer.Tick += delegate { settingsTimer.Stop(); try { ShowSettings(); } catch { } };
                settingsTimer.Start();
            }
            // Not awaited, so construction carries on while the mirror check runs.
            try { AutoCheckMirrorAsync(); } catch { }// 启动时自动检查映射
            try {
                // Restores the date of the last daily notification; a missing or unreadable file
                // leaves lastDailyNotify as "".
                string nd = Path.Combine(AppInfo.DataDir, "notify-date.txt");
                if (File.Exists(nd)) lastDailyNotify = File.ReadAllText(nd).Trim();
            } catch { }
            // The title-bar and corner styling is deferred until the native window handle exists,
            // and its failures are ignored.
            HandleCreated += delegate { try { UiTheme.ApplyDarkTitleBar(this); UiTheme.ApplyRoundedCorners(this); } catch { } };
            Load += delegate { InitAsync(); };
            FormClosing += OnClosing;
            // On maximise, MaximizedBounds is reset to the working area of the screen the window
            // is on, so a window moved to another monitor fills that monitor's working area.
            Resize += delegate { LayoutMain(); LayoutWeb(); if (titleBar != null) titleBar.UpdateMaxGlyph(); if (WindowState == FormWindowState.Maximized) { try { MaximizedBounds = Screen.FromControl(this).WorkingArea; } catch { } } };
            // Recomputes the default centred size against the primary screen once the form is
            // visible, lays everything out again and logs the final size.
            Shown += delegate { FitToScreen(); LayoutMain(); LayoutWeb(); AppInfo.Log("shown " + Width + "x" + Height); };
            StartSelfTest();
            StartVersionCheck();
            badgeTimer = new Timer();
            badgeTimer.Interval = 60000;
            // The async handler runs on the UI thread; a slow refresh can overlap the next tick,
            // because the timer keeps running while it awaits.
            badgeTimer.Tick += async delegate { await RefreshBadgesAsync(); };
            badgeTimer.Start();
            notifyTimer = new Timer();
            notifyTimer.Interval = 20000;
            notifyTimer.Tick += async delegate { await PollNotificationsAsync(false); };
            notifyTimer.Start();
            // Queues the first poll, with true, onto the UI message loop so it runs soon after
            // construction instead of 20 s later on the first notifyTimer tick.
            try { this.BeginInvoke((Action)(async () => { await PollNotificationsAsync(true); })); } catch { }
        }

        /// <summary>
        /// Polls every 2 s until the active tab shows a real page, then writes selftest.json, and
        /// exits the app if SelfTest is set.
        /// </summary>
        void StartSelfTest() {
            // 等登录页跳转完成后写一份自测结果
            Timer wait = new Timer();
            wait.Interval = 2000;
            // Captured by the tick closure and advanced by 2 per tick, so it approximates elapsed
            // seconds.
            int waited = 0;
            wait.Tick += async delegate {
                waited += 2;
                string u = "";
                try { if (active != null && active.View != null) u = active.View.Source == null ? "" : active.View.Source.ToString(); } catch { }
                // Stops when the URL is non-empty and has no "/login", or after 30 ticks (waited
                // >= 60). So ".../login?next=..." or "" keeps waiting, and at 60 s the report is
                // written with whatever URL is current.
                if ((u.IndexOf("/login", StringComparison.OrdinalIgnoreCase) < 0 && u != "") || waited >= 60) {
                    // The timer stops before the await, so a later tick cannot start a second
                    // report while this one is still being written.
                    wait.Stop();
                    await WriteSelfTestAsync(u);
                    if (SelfTest) ExitApp();
                }
            };
            wait.Start();
        }

        /// <summary>
        /// Builds the report JSON by hand. Double quotes inside values become single quotes instead
        /// of being escaped, and DataDir backslashes become '/', so the output stays parseable.
        /// LayoutWeb runs first so the host size reflects the current window.
        /// </summary>
        async Task WriteSelfTestAsync(string url) {
            LayoutWeb();
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"version\": \"" + AppInfo.Version + "\",\n");
            sb.Append("  \"dpi\": " + uiScale.ToString("0.00") + ",\n");
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            sb.Append("  \"screen\": {\"w\": " + wa.Width + ", \"h\": " + wa.Height + "},\n");
            sb.Append("  \"form\": {\"w\": " + Width + ", \"h\": " + Height + "},\n");
            sb.Append("  \"client\": {\"w\": " + ClientSize.Width + ", \"h\": " + ClientSize.Height + "},\n");
            sb.Append("  \"sideW\": " + (side != null ? side.Width : 0) + ",\n");
            sb.Append("  \"layout\": {\"tabBarH\": " + (tabBarPanel != null ? tabBarPanel.Height : 0) + ", \"hostW\": " + (host != null ? host.Width : 0) + ", \"hostH\": " + (host != null ? host.Height : 0) + "},\n");
            sb.Append("  \"url\": \"" + (url ?? "").Replace("\"", "'") + "\",\n");
            sb.Append("  \"tabs\": " + tabs.Count + ",\n");
            // "?" and "false" remain when there is no active tab with an initialised CoreWebView2.
            string jsNum = "?", sideCss = "?", badge = "?", badgeOk = "false";
            try {
                if (active != null && active.View != null && active.View.CoreWebView2 != null) {
                    // Runs 2+2 through the DevTools Runtime.evaluate method and pulls "value" from
                    // the reply, so "4" shows that script execution works.
                    jsNum = ExtractJsonNumber(await active.View.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", "{\"expression\":\"2+2\",\"returnByValue\":true}"), "value");
                    // Reports the computed display of the page's .sidebar, or "no-sidebar", to
                    // show whether the hiding style took effect.
                    sideCss = ExtractJsonString(await active.View.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", "{\"expression\":\"(function(){var e=document.querySelector('.sidebar');if(!e)return 'no-sidebar';return getComputedStyle(e).display;})()\",\"returnByValue\":true}"), "value");
                    // Fetches the badge endpoint inside the page, with same-origin credentials so
                    // the page session is used, and returns "status|first 80 chars of body".
                    // awaitPromise makes the DevTools call wait for the async result, and newlines
                    // are flattened.
                    badge = ExtractJsonString(await active.View.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", "{\"expression\":\"(async()=>{try{const r=await fetch('/api/desktop/badges',{credentials:'same-origin',cache:'no-store'});const t=await r.text();return r.status+'|'+t.slice(0,80);}catch(e){return 'ERR|'+e;}})()\",\"awaitPromise\":true,\"returnByValue\":true}"), "value").Replace("\n", " ");
                    // Counts as OK only when the status is 200 and the body contains the quoted
                    // text "ok".
                    if (badge.StartsWith("200|") && badge.Contains("\"ok\"")) badgeOk = "true";
                }
            } catch (Exception ex) { jsNum = "ERR " + ex.Message; }
            sb.Append("  \"jsEval\": \"" + jsNum.Replace("\"", "'") + "\",\n");
            sb.Append("  \"sidebarDisplay\": \"" + sideCss.Replace("\"", "'") + "\",\n");
            sb.Append("  \"badgesFetch\": \"" + badge.Replace("\"", "'") + "\",\n");
            sb.Append("  \"badgesOk\": " + badgeOk + ",\n");
            // -9 marks that the sidebar did not exist, so it cannot be confused with a real count
            // of zero.
            sb.Append("  \"paint\": {\"overdue\": " + (side == null ? -9 : side.Overdue) + ", \"today\": " + (side == null ? -9 : side.Today) + ", \"verify\": " + (side == null ? -9 : side.Verify) + "},\n");
            sb.Append("  \"dataDir\": \"" + AppInfo.DataDir.Replace("\\", "/") + "\"\n");
            sb.Append("}\n");
            try {
                // Encoding.UTF8 with File.WriteAllText writes a byte-order mark before the JSON.
                File.WriteAllText(Path.Combine(AppInfo.DataDir, "selftest.json"), sb.ToString(), Encoding.UTF8);
                AppInfo.Log("selftest written (url=" + url + ")");
            } catch (Exception ex) { AppInfo.Log("selftest write FAILED " + ex.Message); }
        }

        /// <summary>
        /// Regex lookup rather than a JSON parser: it returns the first "key": number match
        /// anywhere in the text, or "" if there is none. For example,
        /// {"result":{"type":"number","value":4}} with key "value" gives "4". The key is inserted
        /// into the pattern unescaped.
        /// </summary>
        static string ExtractJsonNumber(string json, string key) {
            Match m = Regex.Match(json ?? "", "\"" + key + "\"\\s*:\\s*(-?[0-9.]+)");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Scale is horizontal DPI over 96, so 144 dpi gives 1.5. Values below 0.9 fall back to 1,
        /// the cap is 3, and any failure leaves 1.
        /// </summary>
        void ApplyDpiScale() {
            try {
                using (Graphics g = CreateGraphics()) uiScale = g.DpiX / 96f;
                if (uiScale < 0.9f) uiScale = 1f;
                if (uiScale > 3f) uiScale = 3f;
                AppInfo.Log("dpi=" + uiScale.ToString("0.00"));
            } catch { uiScale = 1f; }
        }

        /// <summary>
        /// The base size is 1500x940 times uiScale, capped at 92% of the primary screen's working
        /// area and centred there. For example, at scale 1.5 (2250x1410) on a 1920x1040 working
        /// area, the window becomes 1766x956 at offset (77, 42).
        /// </summary>
        void FitToScreen() {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int w = (int)Math.Round(1500 * uiScale), h = (int)Math.Round(940 * uiScale);
            if (w > wa.Width * 0.92) w = (int)(wa.Width * 0.92);
            if (h > wa.Height * 0.92) h = (int)(wa.Height * 0.92);
            // Manual start position keeps the form from replacing these bounds with its default
            // placement.
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(wa.X + (wa.Width - w) / 2, wa.Y + (wa.Height - h) / 2, w, h);
        }

        /// <summary>
        /// Each line is "id|title", split only at the first '|' so titles may contain '|'. Blank
        /// lines and empty ids are skipped, and reading stops at five entries. On an error, entries
        /// read so far are kept.
        /// </summary>
        void LoadRecents() {
            try {
                recents.Clear();
                if (!File.Exists(RecentFile)) return;
                foreach (string l in File.ReadAllLines(RecentFile, Encoding.UTF8)) {
                    if (string.IsNullOrWhiteSpace(l)) continue;
                    string[] p = l.Split(new char[]{'|'}, 2);
                    if (p.Length == 2 && p[0].Trim().Length > 0) recents.Add(new string[]{p[0].Trim(), p[1].Trim()});
                    if (recents.Count >= 5) break;
                }
            } catch { }
        }

        /// <summary>
        /// Writes entries in list order, newest first, in the same "id|title" format LoadRecents
        /// reads; write errors are ignored.
        /// </summary>
        void SaveRecents() {
            try {
                List<string> lines = new List<string>();
                foreach (string[] r in recents) lines.Add(r[0] + "|" + r[1]);
                File.WriteAllLines(RecentFile, lines.ToArray(), Encoding.UTF8);
            } catch { }
        }

        /// <summary>
        /// Records a visit to /proceeding/&lt;numeric id&gt;: it shortens the title, moves the id
        /// to the front of recents, keeps five entries, saves them and refreshes the sidebar. URLs
        /// without a numeric id, or with an empty title, are ignored.
        /// </summary>
        void RememberProceeding(string url, string title) {
            try {
                int i = url.IndexOf("/proceeding/", StringComparison.OrdinalIgnoreCase);
                if (i < 0) return;
                // 12 is the length of "/proceeding/", so the id starts just after it; it is then
                // cut at the first '/', '?' or '#'.
                string id = url.Substring(i + 12);
                int q = id.IndexOfAny(new char[] { '/', '?', '#' });
                if (q >= 0) id = id.Substring(0, q);
                // Rejects ids such as "new", but stores the original text, so "0123" stays "0123"
                // rather than becoming 123.
                int n; if (!int.TryParse(id, out n)) return;
                string t = (title ?? "").Trim();
                if (t.Length == 0) return;
                int dash = t.LastIndexOf(" - ", StringComparison.Ordinal);
                // Drops a trailing " - suffix" only when more than six characters come before it,
                // so "Contract dispute X - Site" is cut but "A - B" is kept whole.
                if (dash > 6) t = t.Substring(0, dash);
                if (t.Length > 14) t = t.Substring(0, 14) + "…";
                // Removing any earlier entry with the same id first keeps each proceeding in the
                // list only once.
                recents.RemoveAll(x => x[0] == id);
                recents.Insert(0, new string[]{ id, t });
                while (recents.Count > 5) recents.RemoveAt(recents.Count - 1);
                SaveRecents(); RefreshSidebarRows();
            } catch { }
        }

        /// <summary>
        /// Rebuilds the sidebar rows: a "工作" header, then NavDef entries, where a first element
        /// starting with "---H" becomes a header with text n[1] and other entries are filtered by
        /// NavAllowed on the optional fourth element. A "最近" section with titles cut to 14
        /// characters follows if there are any recents. Errors are swallowed.
        /// </summary>
        void RefreshSidebarRows() {
            try {
                if (side == null) return;
                // 非破坏性重建：只刷新行，不重建侧栏
                side.Rows.Clear();
                side.Rows.Add(new SideRow{ Header = true, Text = "工作" });
                foreach (string[] n in NavDef) {
                    if (n[0].StartsWith("---H")) { side.Rows.Add(new SideRow{ Header = true, Text = n[1] }); continue; }
                    if (!NavAllowed(n.Length > 3 ? n[3] : "")) continue;
                    side.Rows.Add(new SideRow{ Icon = n[0], Text = n[1], Path = n[2] });
                }
                if (recents.Count > 0) {
                    side.Rows.Add(new SideRow{ Header = true, Text = "最近" });
                    foreach (string[] r in recents) {
                        string t = r[1] ?? "";
                        if (t.Length > 14) t = t.Substring(0, 14) + "…";
                        side.Rows.Add(new SideRow{ Icon = "🕘", Text = t, Path = "/proceeding/" + r[0] });
                    }
                }
                side.Invalidate();
            } catch { }
        }

        /// <summary>
        /// Same row order as RefreshSidebarRows, but the recents header reads "最近访问" and exceptions
        /// are not caught here.
        /// </summary>
        void RebuildSidebarRows() {
            if (side == null) return;
            side.Rows.Clear();
            side.Rows.Add(new SideRow{ Header = true, Text = "工作" });
            foreach (string[] n in NavDef) {
                if (n[0].StartsWith("---H")) { side.Rows.Add(new SideRow{ Header = true, Text = n[1] }); continue; }
                if (!NavAllowed(n.Length > 3 ? n[3] : "")) continue;
                side.Rows.Add(new SideRow{ Icon = n[0], Text = n[1], Path = n[2] });
            }
            if (recents.Count > 0) {
                side.Rows.Add(new SideRow{ Header = true, Text = "最近访问" });
                foreach (string[] r in recents) {
                    string t = r[1] ?? "";
                    if (t.Length > 14) t = t.Substring(0, 14) + "…";
                    side.Rows.Add(new SideRow{ Icon = "🕘", Text = t, Path = "/proceeding/" + r[0] });
                }
            }
            side.Invalidate();
        }

        /// <summary>
        /// Creates the sidebar with only the navigation rows, because LoadRecents runs later in the
        /// constructor. It also wires the sidebar's events to host actions.
        /// </summary>
        void BuildSidebar() {
            side = new SidebarView();
            side.S = uiScale;
            side.Dock = DockStyle.Left;
            // 216 px base width, scaled; LayoutMain later clamps it.
            side.Width = (int)(216 * uiScale);
            side.Rows.Add(new SideRow{ Header = true, Text = "工作" });
            foreach (string[] n in NavDef) {
                if (n[0].StartsWith("---H")) { side.Rows.Add(new SideRow{ Header = true, Text = n[1] }); continue; }
                // At construction userRole is "" and canManageUsers is false, so "boss" rows are
                // left out and "manage" rows are too until a later rebuild.
                if (!NavAllowed(n.Length > 3 ? n[3] : "")) continue;
                side.Rows.Add(new SideRow{ Icon = n[0], Text = n[1], Path = n[2] });
            }
            side.NavClicked += delegate(string path) {
                // Paths wrapped in double underscores are local commands, not web routes, and
                // "__cache__" and "__mirror__" both open the mirror center. Any other path
                // navigates the active tab through AppInfo.Url.
                if (path == "__cache__") { ShowMirrorCenter(); return; }
                if (path == "__cachecase__") { CacheCurrentProc(); return; }
                if (path == "__openproc__") { OpenCurrentProcFolder(); return; }
                if (path == "__mirrorfolder__") { OpenMirrorFolder(); return; }
                if (path == "__mirror__") { ShowMirrorCenter(); return; }
                if (path == "__settings__") { ShowSettings(); return; }
                NavigateActive(AppInfo.Url(path));
            };
            side.StatsClicked += delegate(string kind) { ShowTodoCenter(kind); };
            side.ExitClicked += delegate { ExitApp(); };
            side.AccountClicked += delegate { ShowAccountMenu(); };
            side.FontClicked += delegate { CycleFontScale(); };
            // Applies the dragged width and saves it to sidebar.txt on every change; write
            // failures are ignored.
            side.WidthChanged += delegate(int w) {
                side.Width = w;
                try { File.WriteAllText(SidebarWidthFile, w.ToString(), Encoding.UTF8); } catch { }
            };
            Controls.Add(side);
        }

        /// <summary>
        /// Lays out the title bar across the full width, then the sidebar and the right panel below
        /// it. It returns early until all three exist.
        /// </summary>
        void LayoutMain() {
            if (side == null || rightPanel == null) return;
            if (titleBar == null) return;
            int top = Math.Max(0, titleBar.Height);
            if (titleBar != null) titleBar.SetBounds(0, 0, ClientSize.Width, top);
            // Sidebar width is clamped between 150*uiScale and client width minus 200. A client
            // width of 1000 with a 900-wide sidebar gives 800, and a 300-wide client at scale 1
            // gives 150. SetBounds writes the clamped width back into side.Width.
            int sideW = Math.Max((int)(150 * uiScale), Math.Min(side.Width, ClientSize.Width - 200));
            side.SetBounds(0, top, sideW,
                Math.Max(0, ClientSize.Height - top));
            rightPanel.SetBounds(sideW, top,
                Math.Max(0, ClientSize.Width - sideW),
                Math.Max(0, ClientSize.Height - top));
            // The buttons are 26*uiScale high and vertically centred in the title bar. They are
            // placed leftwards from 150*uiScale inside the right edge with a 6*uiScale gap, so at
            // scale 1 in a 1200-wide client openFolderBtn sits at x=1050 and cacheBtn at x=940.
            int bh = (int)(26 * uiScale);
            int by = Math.Max(0, (top - bh) / 2);
            int right = ClientSize.Width - (int)(150 * uiScale);
            if (openFolderBtn != null) {
                openFolderBtn.SetBounds(right, by, openFolderBtn.Width, bh);
                openFolderBtn.BringToFront();
                right -= openFolderBtn.Width + (int)(6 * uiScale);
            }
            if (cacheBtn != null) {
                cacheBtn.SetBounds(right, by, cacheBtn.Width, bh);
                cacheBtn.BringToFront();
            }
        }

        /// <summary>
        /// Adds the title bar with the two action buttons and brings it to the front so it draws
        /// over the docked sidebar. The older standalone buttons are styled but kept hidden, and
        /// the layout and maximised bounds are then computed.
        /// </summary>
        void BuildChrome() {
            titleBar = new ModernTitleBar(this, uiScale);
            titleBar.AddAction("📥 缓存当前程序", () => CacheCurrentProc());
            titleBar.AddAction("📂 本地卷宗", () => OpenCurrentProcFolder());
            Controls.Add(titleBar);
            titleBar.BringToFront();

            openFolderBtn.Parent = this;
            openFolderBtn.BackColor = Color.FromArgb(30, 41, 59);
            openFolderBtn.ForeColor = Color.White;
            openFolderBtn.Width = (int)(104 * uiScale);
            openFolderBtn.Height = (int)(26 * uiScale);
            openFolderBtn.Visible = false;  // 迁移至 titleBar 右侧，避免遮挡页面顶部

            cacheBtn.Parent = this;
            cacheBtn.BackColor = Color.FromArgb(30, 41, 59);
            cacheBtn.ForeColor = Color.White;
            cacheBtn.Width = (int)(104 * uiScale);
            cacheBtn.Height = (int)(26 * uiScale);
            cacheBtn.Visible = false;  // 迁移至 titleBar 右侧，避免遮挡页面顶部

            LayoutMain();
            try { MaximizedBounds = Screen.FromControl(this).WorkingArea; } catch { }
        }
    }
}
