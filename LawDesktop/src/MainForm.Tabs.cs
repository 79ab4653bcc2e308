/*
 * Runs the main window's right-hand browser area: a borderless window that can still be resized
 * from its edges, a strip of tab headers with a "+" label and folder and cache buttons, and a host
 * panel that holds one WebView2 per tab. InitAsync creates the shared WebView2 environment and
 * opens the first tab, and later NewTabAsync calls pass that env field to EnsureCoreWebView2Async.
 * Tab state lives in the tabs list and the active field. ActivateTab shows one view and highlights
 * its header, and CloseTab picks a neighbouring tab or shows the empty panel. Pages talk back
 * through the lawdesk host object, injected scripts and postMessage strings, while
 * OnNavigationCompleted records the last URL and visited proceedings and OnDownload takes over
 * downloads.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Drawing.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LawDesktop
{
    // 无标题栏窗口：带窗口投影，并在正常状态下提供边缘缩放命中测试。
    partial class MainForm : Form
    {
        protected override CreateParams CreateParams
        {
            // Adds one class-style bit to what the base class already set, so other styles are
            // kept; per the class comment this gives the borderless window its drop shadow.
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }

        protected override void WndProc(ref Message m)
        {
            // Only the hit-test message is reworked, and only in the Normal window state, so a
            // maximized window cannot be resized from its edges. The default handler runs first so
            // its result can be inspected.
            if (m.Msg == 0x0084 && WindowState == FormWindowState.Normal)
            {
                base.WndProc(ref m);
                // A result of 1 means the default handler reported plain client area. Any other
                // result is left untouched.
                if ((int)m.Result == 1) {
                    int hit = unchecked((int)m.LParam.ToInt64());
                    // LParam packs the screen X and Y into the two 16-bit halves of its low 32 bits
                    // (read unchecked, as a 64-bit LParam can exceed int). The short casts keep
                    // negative coordinates on monitors left of or above the primary one, for
                    // example 0xFFF6 becomes -10.
                    Point pt = new Point((short)(hit & 0xFFFF), (short)((hit >> 16) & 0xFFFF));
                    Point cp = PointToClient(pt);
                    // Width of the resize band in client pixels: 6 scaled by uiScale, never below
                    // 4. At uiScale 1.5 this is 9, so a cursor within 9 px of a side counts as
                    // that edge.
                    int b = Math.Max(4, (int)(6 * uiScale));
                    bool left = cp.X <= b, right = cp.X >= ClientSize.Width - b, top = cp.Y <= b, bottom = cp.Y >= ClientSize.Height - b;
                    // Corners are tested before single edges, so a point in both the left and top
                    // bands gets the corner code rather than the left one. A point in no band
                    // keeps the client result. Returning here skips the second base call at the
                    // end.
                    if (left && top) m.Result = (IntPtr)13; else if (right && top) m.Result = (IntPtr)14; else if (left && bottom) m.Result = (IntPtr)16; else if (right && bottom) m.Result = (IntPtr)17;
                    else if (left) m.Result = (IntPtr)10; else if (right) m.Result = (IntPtr)11; else if (top) m.Result = (IntPtr)12; else if (bottom) m.Result = (IntPtr)15;
                    return;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Builds the whole right pane in one pass: the tab strip and its flow panel, the folder
        /// and cache buttons, the right-aligned action strip, the host panel for the web views, the
        /// hidden empty-state panel, the tab context menu and the "+" label. Nothing here is docked
        /// except rightPanel and emptyPanel, so LayoutWeb has to place the rest.
        /// </summary>
        void BuildRight()
        {
            rightPanel = new Panel(); rightPanel.Dock = DockStyle.Fill; rightPanel.BackColor = Color.White;
            Controls.Add(rightPanel); rightPanel.BringToFront();
            actionBar = new Panel(); actionBar.BackColor = Color.FromArgb(241, 245, 249); rightPanel.Controls.Add(actionBar);
            tabBarPanel = new Panel(); tabBarPanel.BackColor = Color.FromArgb(241, 245, 249); tabBarPanel.Padding = new Padding((int)(6 * uiScale), (int)(6 * uiScale), (int)(6 * uiScale), 0); rightPanel.Controls.Add(tabBarPanel);
            // The flow panel is sized by LayoutWeb. Its 36 px left padding leaves room for the "+"
            // label, which LayoutWeb puts at x 6 with width 30. The 236 px right padding keeps
            // headers clear of the buttons on the right.
            tabFlow = new FlowLayoutPanel(); tabFlow.Dock = DockStyle.None; tabFlow.Padding = new Padding((int)(36 * uiScale), 0, (int)(236 * uiScale), 0);
            tabFlow.FlowDirection = FlowDirection.LeftToRight; tabFlow.WrapContents = false; tabFlow.AutoScroll = true; tabFlow.BackColor = Color.Transparent;
            tabBarPanel.Controls.Add(tabFlow);

            // 影像目录按钮（右上角）
            openFolderBtn = new Label(); openFolderBtn.Text = "📂 本地卷宗"; openFolderBtn.TextAlign = ContentAlignment.MiddleCenter;
            openFolderBtn.BackColor = Color.FromArgb(255, 251, 235); openFolderBtn.ForeColor = Color.FromArgb(180, 83, 9);
            openFolderBtn.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold); openFolderBtn.Cursor = Cursors.Hand;
            openFolderBtn.Click += delegate { OpenCurrentProcFolder(); };
            tabBarPanel.Controls.Add(openFolderBtn);
            openFolderBtn.Visible = false;
            openFolderBtn.BringToFront();

            cacheBtn = new Label(); cacheBtn.Text = "📥 缓存当前程序"; cacheBtn.TextAlign = ContentAlignment.MiddleCenter;
            cacheBtn.BackColor = Color.FromArgb(239, 246, 255); cacheBtn.ForeColor = Color.FromArgb(29, 78, 216);
            cacheBtn.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold); cacheBtn.Cursor = Cursors.Hand;
            cacheBtn.Click += delegate { CacheCurrentProc(); };
            tabBarPanel.Controls.Add(cacheBtn);
            cacheBtn.Visible = false;
            cacheBtn.BringToFront();

            topCacheButton = new Button(); topCacheButton.Text = "📥 缓存当前程序"; topCacheButton.FlatStyle = FlatStyle.Flat;
            topCacheButton.FlatAppearance.BorderColor = Color.FromArgb(191, 219, 254); topCacheButton.BackColor = Color.FromArgb(239, 246, 255); topCacheButton.ForeColor = Color.FromArgb(29, 78, 216);
            topCacheButton.Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold); topCacheButton.Cursor = Cursors.Hand;
            topCacheButton.Click += delegate { CacheCurrentProc(); };
            tabBarPanel.Controls.Add(topCacheButton);
            topFolderButton = new Button(); topFolderButton.Text = "📂 本地卷宗"; topFolderButton.FlatStyle = FlatStyle.Flat;
            topFolderButton.FlatAppearance.BorderColor = Color.FromArgb(253, 230, 138); topFolderButton.BackColor = Color.FromArgb(255, 251, 235); topFolderButton.ForeColor = Color.FromArgb(180, 83, 9);
            topFolderButton.Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold); topFolderButton.Cursor = Cursors.Hand;
            topFolderButton.Click += delegate { ShowMirrorCenter(); };
            actionBar.Controls.Add(topFolderButton);
            topCacheButton.Visible = false;
            topFolderButton.Visible = true;

            // 右上角轻量操作条
            topActions = new FlowLayoutPanel(); topActions.Dock = DockStyle.None; topActions.Width = (int)(228 * uiScale); topActions.FlowDirection = FlowDirection.RightToLeft;
            topActions.WrapContents = false; topActions.BackColor = Color.FromArgb(241, 245, 249); topActions.Padding = new Padding(0, (int)(7 * uiScale), (int)(6 * uiScale), 0);
            topActions.Visible = false; topActions.Height = (int)(40 * uiScale); rightPanel.Controls.Add(topActions); topActions.BringToFront(); topActions.BringToFront(); topActions.Visible = false;
            // Both labels are moved out of tabBarPanel into topActions here. After BuildRight
            // finishes, the LayoutWeb branch that positions them only while their parent is
            // tabBarPanel is skipped.
            openFolderBtn.Parent = topActions; openFolderBtn.Dock = DockStyle.None; openFolderBtn.Width = (int)(104 * uiScale); openFolderBtn.Height = (int)(26 * uiScale); openFolderBtn.Margin = new Padding(0, 0, (int)(6 * uiScale), 0);
            cacheBtn.Parent = topActions; cacheBtn.Dock = DockStyle.None; cacheBtn.Width = (int)(104 * uiScale); cacheBtn.Height = (int)(26 * uiScale); cacheBtn.Margin = new Padding(0, 0, (int)(6 * uiScale), 0);
            topActions.Controls.Add(openFolderBtn); topActions.Controls.Add(cacheBtn);
            host = new Panel(); host.BackColor = Color.White; rightPanel.Controls.Add(host);

            // 空状态：所有标签都已关闭
            emptyPanel = new Panel(); emptyPanel.BackColor = Color.FromArgb(248, 250, 252); emptyPanel.Dock = DockStyle.Fill; emptyPanel.Visible = false;
            var eTitle = new Label(); eTitle.Text = "律师办"; eTitle.Font = new Font("Microsoft YaHei UI", 24f, FontStyle.Bold);
            eTitle.ForeColor = Color.FromArgb(11, 18, 38); eTitle.AutoSize = true; eTitle.TextAlign = ContentAlignment.MiddleCenter;
            var eHint = new Label(); eHint.Text = "所有页面已关闭"; eHint.Font = new Font("Microsoft YaHei UI", 11f);
            eHint.ForeColor = Color.FromArgb(100, 116, 139); eHint.AutoSize = true; eHint.TextAlign = ContentAlignment.MiddleCenter;
            var eBtn1 = new Button(); eBtn1.Text = "打开个人工作台"; eBtn1.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            eBtn1.BackColor = Color.FromArgb(29, 78, 216); eBtn1.ForeColor = Color.White; eBtn1.FlatStyle = FlatStyle.Flat;
            eBtn1.FlatAppearance.BorderSize = 0; eBtn1.Cursor = Cursors.Hand; eBtn1.Size = new Size((int)(180 * uiScale), (int)(40 * uiScale));
            eBtn1.Click += delegate { NewTabAsync(AppInfo.Url("/dashboard"), "个人工作台"); };
            var eBtn2 = new Button(); eBtn2.Text = "从最近案件打开"; eBtn2.Font = new Font("Microsoft YaHei UI", 10f);
            eBtn2.BackColor = Color.White; eBtn2.ForeColor = Color.FromArgb(51, 65, 85); eBtn2.FlatStyle = FlatStyle.Flat;
            eBtn2.FlatAppearance.BorderColor = Color.FromArgb(213, 224, 236); eBtn2.Cursor = Cursors.Hand;
            eBtn2.Size = new Size((int)(180 * uiScale), (int)(40 * uiScale));
            eBtn2.Click += delegate {
                // A recents entry is read as a pair: r[0] builds the /proceeding/ path and r[1]
                // becomes the tab title. With no recent entries the case list opens instead.
                if (recents.Count > 0) { var r = recents[0]; NewTabAsync(AppInfo.Url("/proceeding/" + r[0]), r[1]); }
                else NewTabAsync(AppInfo.Url("/cases"), "案件中心");
            };
            emptyPanel.Controls.Add(eTitle); emptyPanel.Controls.Add(eHint); emptyPanel.Controls.Add(eBtn1); emptyPanel.Controls.Add(eBtn2);
            // Centres the title and hint above the panel's midpoint and puts the two buttons side
            // by side below it, 8 scaled px either side of centre. Because this runs on Resize,
            // the layout follows the panel without docking.
            emptyPanel.Resize += delegate {
                int cx = emptyPanel.ClientSize.Width / 2, cy = emptyPanel.ClientSize.Height / 2;
                eTitle.Location = new Point(cx - eTitle.Width / 2, cy - (int)(110 * uiScale));
                eHint.Location = new Point(cx - eHint.Width / 2, cy - (int)(48 * uiScale));
                eBtn1.Location = new Point(cx - eBtn1.Width - (int)(8 * uiScale), cy + (int)(10 * uiScale));
                eBtn2.Location = new Point(cx + (int)(8 * uiScale), cy + (int)(10 * uiScale));
            };
            rightPanel.Controls.Add(emptyPanel); emptyPanel.BringToFront();

            // 标签页右键菜单
            var tabMenu = new ContextMenuStrip();
            tabMenu.Items.Add("新建标签页", null, (s, ev) => NewTabAsync(AppInfo.Url("/dashboard"), "个人工作台"));
            tabMenu.Items.Add("关闭当前", null, (s, ev) => { if (active != null) CloseTab(active); });
            // Iterates over a copy because CloseTab removes entries from tabs. With no active tab
            // the keep list is empty, so every tab closes and the empty state appears.
            tabMenu.Items.Add("关闭其他", null, (s, ev) => {
                var keep = new List<TabItem>(); if (active != null) keep.Add(active);
                foreach (var x in tabs.ToArray()) if (!keep.Contains(x)) CloseTab(x);
            });
            tabMenu.Items.Add(new ToolStripSeparator());
            // CoreWebView2 is null until a tab's initialisation has finished. The empty catch
            // covers that case as well as any other failure.
            tabMenu.Items.Add("刷新", null, (s, ev) => { try { if (active != null) active.View.CoreWebView2.Reload(); } catch { } });
            UiTheme.StyleMenu(tabMenu);
            tabBarPanel.ContextMenuStrip = tabMenu;

            // 新建标签"+"按钮
            var plus = new Label(); plus.Text = "+"; plus.TextAlign = ContentAlignment.MiddleCenter;
            plus.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold); plus.ForeColor = Color.FromArgb(71,85,105);
            plus.BackColor = Color.FromArgb(226,232,240); plus.Cursor = Cursors.Hand; plus.Name = "plusTab";
            plus.Click += delegate { NewTabAsync(AppInfo.Url("/dashboard"), "个人工作台"); };
            tabBarPanel.Controls.Add(plus); plus.BringToFront();

            LayoutWeb();
        }

        /// <summary>
        /// Places the right pane by hand and may run before BuildRight has created the panels,
        /// hence the early return. actionBar is at y 0 with height tabH, tabBarPanel is below it
        /// with height actionH, and host fills the rest. At uiScale 1.5, tabH is 54 and actionH is
        /// 60, so host starts at y 114 and a 900 px pane leaves it 786 px tall.
        /// </summary>
        void LayoutWeb()
        {
            if (rightPanel == null || tabBarPanel == null || host == null) return;
            int actionH = (int)(40 * uiScale), tabH = (int)(36 * uiScale);
            int wW = rightPanel.ClientSize.Width, wH = rightPanel.ClientSize.Height;

            if (actionBar != null) actionBar.SetBounds(0, 0, wW, tabH);
            tabBarPanel.SetBounds(0, tabH, wW, actionH);
            // The flow panel stops 150 scaled px short of the right edge. On very narrow panes the
            // width is clamped to 0.
            if (tabFlow != null) tabFlow.SetBounds(0, 0, Math.Max(0, wW - (int)(150 * uiScale)), actionH);
            host.SetBounds(0, tabH + actionH, wW, Math.Max(0, wH - tabH - actionH));
            Control plus = tabBarPanel.Controls["plusTab"];
            if (plus != null) { plus.SetBounds((int)(6 * uiScale), (int)(7 * uiScale), (int)(30 * uiScale), (int)(26 * uiScale)); plus.BringToFront(); }

            if (openFolderBtn != null && ReferenceEquals(openFolderBtn.Parent, tabBarPanel)) {
                int bw = (int)(104 * uiScale), bh = (int)(26 * uiScale), gap = (int)(6 * uiScale);
                // Right-aligns the folder button 8 px from the edge and puts the cache button one
                // button width plus the gap to its left. Math.Max keeps both from going negative
                // when the pane is narrower than the buttons.
                int right = Math.Max(0, wW - bw - (int)(8 * uiScale));
                openFolderBtn.SetBounds(right, (int)(7 * uiScale), bw, bh);
                openFolderBtn.BringToFront();
                if (cacheBtn != null) { cacheBtn.SetBounds(Math.Max(0, right - bw - gap), (int)(7 * uiScale), bw, bh); cacheBtn.BringToFront(); }
            }
            if (topActions != null) {
                int tw = (int)(228 * uiScale);
                topActions.SetBounds(Math.Max(0, wW - tw), 0, tw, actionH);
                topActions.BringToFront();
            }

            // tabBarPanel comes forward, then tabFlow goes behind its siblings, so the "+" label
            // and buttons drawn over the flow area stay visible and clickable.
            tabBarPanel.BringToFront();
            if (tabFlow != null) tabFlow.SendToBack();

            // topFolderButton sits in actionBar, 112 scaled px wide and 10 px from the right edge.
            if (topCacheButton != null) {
                int bw = (int)(112 * uiScale), bh = (int)(26 * uiScale);
                topFolderButton.SetBounds(wW - bw - (int)(10 * uiScale), (int)(5 * uiScale), bw, bh); topFolderButton.BringToFront();
            }

            // 当前 WebView2 铺满宿主区
            if (active != null && active.View != null) active.View.Bounds = new Rectangle(0, 0, host.ClientSize.Width, host.ClientSize.Height);
        }

        /// <summary>
        /// Creates the one WebView2 environment used by every tab, first in a WebView2 folder under
        /// AppInfo.DataDir and, if that creation throws, under the temp folder. Any exception
        /// reaching the outer catch is logged and shown in a message box instead of escaping this
        /// async void method.
        /// </summary>
        async void InitAsync()
        {
            try
            {
                string udf = Path.Combine(AppInfo.DataDir, "WebView2");
                try { Directory.CreateDirectory(udf); } catch { }
                bool udfOk = true;
                try { env = await CoreWebView2Environment.CreateAsync(null, udf, null); }
                catch (Exception ex) {
                    udfOk = false;
                    AppInfo.Log("WebView2 数据目录失败(" + udf + "): " + ex.Message + " -> 改用 TEMP");
                }
                if (!udfOk) {
                    string udf2 = Path.Combine(Path.GetTempPath(), "LawDesktop", "WebView2");
                    // Unlike the first attempt, a failure here is not caught locally and goes
                    // straight to the outer handler.
                    Directory.CreateDirectory(udf2);
                    env = await CoreWebView2Environment.CreateAsync(null, udf2, null);
                }
                AppInfo.Log("env ready");
                // 恢复上次会话中打开的页面；如果没有记录或页面不可用就回到个人工作台
                string startUrl = AppInfo.Url("/dashboard"); string startTitle = "个人工作台";
                try {
                    if (File.Exists(LastUrlFile)) {
                        string saved = File.ReadAllText(LastUrlFile).Trim();
                        // A saved URL is reused only if it starts with "http" and contains no
                        // "/login", the same rule OnNavigationCompleted uses when writing the
                        // file. Any read error falls back to the dashboard.
                        if (saved.StartsWith("http") && saved.IndexOf("/login", StringComparison.OrdinalIgnoreCase) < 0) {
                            startUrl = saved; startTitle = "上次页面";
                        }
                    }
                } catch { }
                await NewTabAsync(startUrl, startTitle);
                // In screenshot mode the app waits 4 seconds for the first page, captures, then
                // exits whether or not the capture succeeded.
                if (ShotMode.On) {
                    try { await Task.Delay(4000); await CaptureShots(); Application.Exit(); }
                    catch (Exception ex) { AppInfo.Log("shots FAILED " + ex.Message); Application.Exit(); }
                }
                // Selects the first side-list row that is not a header. If every row is a header,
                // the selection is left unchanged.
                for (int i = 0; i < side.Rows.Count; i++) { if (!side.Rows[i].Header) { side.Selected = i; break; } }
                side.Invalidate();
            }
            catch (Exception e) { AppInfo.Log("init FAILED " + e); MessageBox.Show("界面内核初始化失败：" + e.Message, "律师办"); }
        }

        /// <summary>新建一个标签页并加载 URL。</summary>
        async Task NewTabAsync(string url, string title)
        {
            HideEmptyState();
            var item = new TabItem();
            item.Header = new Panel();
            // Header width depends on how many tabs are already open: 214 scaled px for 0 to 3,
            // 150 for 4 to 6, and 110 from 7 on. Headers already open keep their width. At uiScale
            // 1 the fifth tab (thc 4) gets 150 px, a label 150 - 42 = 108 px wide and a close mark
            // at x 122.
            int thW = (int)(214 * uiScale); int thc = tabs.Count;
            if (thc >= 4) thW = (int)(150 * uiScale);
            if (thc >= 7) thW = (int)(110 * uiScale);
            item.Header.Width = thW; item.Header.Height = (int)(32 * uiScale);
            item.Header.Margin = new Padding(0, 0, (int)(4 * uiScale), 0);
            item.Header.BackColor = Color.FromArgb(224, 231, 240); item.Header.Cursor = Cursors.Hand;
            item.Label = new Label();
            item.Label.Text = title;
            item.Label.AutoEllipsis = true; item.Label.Font = new Font("Microsoft YaHei UI", 9.5f);
            item.Label.ForeColor = Color.FromArgb(30, 41, 59);
            item.Label.SetBounds((int)(10 * uiScale), (int)(7 * uiScale), thW - (int)(42 * uiScale), (int)(20 * uiScale));
            item.Header.Controls.Add(item.Label);
            var closeBtn = new Label(); closeBtn.Text = "✕";
            closeBtn.SetBounds(thW - (int)(28 * uiScale), (int)(6 * uiScale), (int)(20 * uiScale), (int)(20 * uiScale));
            closeBtn.TextAlign = ContentAlignment.MiddleCenter;
            closeBtn.ForeColor = Color.FromArgb(100, 116, 139); closeBtn.Cursor = Cursors.Hand;
            item.Header.Controls.Add(closeBtn);
            // Both the header and its label activate the tab, because the label covers most of the
            // header and would otherwise take the click.
            EventHandler sel = (s, e) => ActivateTab(item);
            item.Header.Click += sel; item.Label.Click += sel;
            closeBtn.Click += delegate { CloseTab(item); };
            tabFlow.Controls.Add(item.Header);

            // The view is added hidden and appended to tabs before ActivateTab, which is what
            // makes it the visible one. The tab becomes active before its core exists, so code
            // reading active.View.CoreWebView2 has to allow for null, as NavigateActive does.
            var w = new WebView2();
            w.Dock = DockStyle.Fill; w.Visible = false;
            host.Controls.Add(w);
            item.View = w;
            tabs.Add(item);
            ActivateTab(item);
            // 强制内容区按宿主尺寸铺满（处理 HiDPI + Dock 重排时序问题）
            try { w.Bounds = new Rectangle(0, 0, host.ClientSize.Width, host.ClientSize.Height); } catch { }
            try
            {
                // Waits for the core using the shared environment from InitAsync. All setup below
                // runs after that, and Navigate comes last so scripts and handlers are in place
                // before the first page loads.
                await w.EnsureCoreWebView2Async(env);
                SetupPreviewCache(w.CoreWebView2, item);
                var bridge = new LawDeskBridge();
                // A failed host object registration is logged with its HRESULT, but the rest of
                // the tab setup still runs.
                try { w.CoreWebView2.AddHostObjectToScript("lawdesk", bridge); AppInfo.Log("AddHostObject ok"); }
                catch (Exception hex) { AppInfo.Log("AddHostObject FAILED: " + hex.GetType().Name + " 0x" + hex.HResult.ToString("X8") + " " + hex.Message); }
                // 仅站内页面可访问 lawdesk 桥接对象
                w.CoreWebView2.NavigationStarting += (s, ev) =>
                {
                    // Re-checks on every navigation: the lawdesk object is re-added for pages
                    // whose host matches the app host and removed for any other site, so a tab
                    // that follows a link elsewhere loses the bridge.
                    try {
                        if (IsAppUri(ev.Uri)) w.CoreWebView2.AddHostObjectToScript("lawdesk", bridge);
                        else w.CoreWebView2.RemoveHostObjectFromScript("lawdesk");
                    } catch { }
                };
                try { w.CoreWebView2.NavigationCompleted += (s, ev) => { }; }
                catch { }
                // 把客户端标记追加进 WebView2 自带的 UA，供服务器识别
                try { string ua = w.CoreWebView2.Settings.UserAgent; if (ua != null && ua.IndexOf("LawDesk/", StringComparison.Ordinal) < 0) ua += " LawDesk/" + AppInfo.Version; try { string hm = ""; using (var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS")) { if (rk != null) { string mf = ((rk.GetValue("SystemManufacturer") as string) ?? "").Trim(); string pn = ((rk.GetValue("SystemProductName") as string) ?? "").Trim(); hm = (mf + " " + pn).Trim(); } } if (!string.IsNullOrEmpty(hm) && ua.IndexOf("LawDeskModel/", StringComparison.Ordinal) < 0) ua = ua + " LawDeskModel/" + Uri.EscapeDataString(hm); if (ua.IndexOf("LawDeskName/", StringComparison.Ordinal) < 0) ua = ua + " LawDeskName/" + Uri.EscapeDataString(Environment.MachineName ?? ""); } catch { } w.CoreWebView2.Settings.UserAgent = ua; } catch { }
                w.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Asks the DevTools protocol for system info and logs at most its first 300
                // characters. A failure only skips the log line.
                try { string gpu = await w.CoreWebView2.CallDevToolsProtocolMethodAsync("SystemInfo.getInfo", "{}"); AppInfo.Log("GPU " + (gpu.Length > 300 ? gpu.Substring(0, 300) : gpu)); } catch { }
                try { w.AllowExternalDrop = true; }
                catch { }
                // 内容背景沿用页面原有底色
                try { w.DefaultBackgroundColor = Color.FromArgb(248, 250, 252); } catch { }
                // Each new tab starts at the current zoomFactor field.
                try { w.ZoomFactor = zoomFactor; } catch { }
                // Document-created scripts run in registration order on every document this tab
                // loads later, including the first, because they are all added before Navigate.
                await w.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(HideWebChromeJs);
                await w.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(LawBridgeJs);
                await w.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(PerfProbeJs);
                await w.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(DragDropJs);
                await w.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BridgeJs);
                // 影像目录按钮点击强制转交 C#：避免页面按钮因遮挡/失焦未触发
                await w.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("(function(){try{function bind(){var b=document.getElementById('localFolderBtn');if(!b||b.__lawdeskBound)return;var nb=b.cloneNode(true);b.parentNode.replaceChild(nb,b);nb.__lawdeskBound=true;nb.title='在资源管理器中打开本地卷宗文件夹';nb.addEventListener('click',function(e){e.preventDefault();e.stopPropagation();try{window.chrome.webview.postMessage('openfolder:');}catch(err){}},true);}document.addEventListener('DOMContentLoaded',bind);setTimeout(bind,800);setTimeout(bind,2500);}catch(e){}})();");
                await w.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(RevealHookJs);
                // 页面 → C#：转发 postMessage 事件
                w.WebMessageReceived += (s, ev) =>
                {
                    // String messages starting with openfolder:, which the injected localFolderBtn
                    // script posts, are handled here. All other messages go to OnPageMessage.
                    string a = ev.TryGetWebMessageAsString();
                    if (a != null && a.StartsWith("openfolder:", StringComparison.Ordinal)) { OpenCurrentProcFolder(); return; }
                    OnPageMessage(ev);
                };
                // 下载由 LawDesk 全权处理
                w.CoreWebView2.DownloadStarting += (s, ev) => OnDownload(ev);
                // Renderer or browser process failures are only logged; the tab is not recreated.
                try { w.CoreWebView2.ProcessFailed += (s, pe) => AppInfo.Log("WEBVIEW FAILED: " + pe.ProcessFailedKind + " "); } catch { }
                // A second listener on the core's own message event logs any message whose JSON
                // text contains JSDIAG, trimmed to 300 characters. It runs alongside the
                // control-level handler above, not instead of it.
                try { w.CoreWebView2.WebMessageReceived += (ws, we) => { try { string j = we.WebMessageAsJson ?? ""; if (j.IndexOf("JSDIAG", StringComparison.OrdinalIgnoreCase) >= 0) AppInfo.Log("PAGE " + (j.Length > 300 ? j.Substring(0, 300) : j)); } catch { } }; } catch { }
                // 站内链接一律在当前标签页打开，不再弹白色系统窗口。
                w.CoreWebView2.NewWindowRequested += (s, ev) =>
                {
                    // Pop-up requests for app hosts load in this tab and are marked handled. For
                    // other hosts Handled stays false, so WebView2's default new-window behaviour
                    // applies.
                    try { string uri = ev.Uri ?? ""; if (IsAppUri(uri)) { w.CoreWebView2.Navigate(uri); ev.Handled = true; return; } } catch { }
                };
                w.CoreWebView2.DocumentTitleChanged += (s, ev) =>
                {   // 用页面标题更新标签名
                    // Empty titles are ignored, so the tab keeps its previous name. item.Shell is
                    // renamed too when present.
                    string t = w.CoreWebView2.DocumentTitle;
                    if (!string.IsNullOrEmpty(t)) { item.Label.Text = t; if (item.Shell != null) item.Shell.Text = t; }
                };
                w.CoreWebView2.NavigationCompleted += (s,e)=>OnNavigationCompleted(item,e);
                // If any step above throws, the catch below skips the remaining setup and falls
                // back to setting Source to the URL.
                w.CoreWebView2.Navigate(url);
            }
            catch (Exception e) { AppInfo.Log("tab FAILED " + e);
                // 初始化失败时直接通过 Source 加载页面
                try { w.Source = new Uri(url); } catch { }
            }
        }

        /// <summary>
        /// Makes only the given tab's view visible, paints its header white and every other header
        /// grey, then sizes the view to the host and brings it to the front.
        /// </summary>
        void ActivateTab(TabItem t)
        {
            active = t;
            foreach (var x in tabs)
            {
                if (x.View != null) x.View.Visible = (x == t);
                if (x.Header != null) x.Header.BackColor = (x == t) ? Color.White : Color.FromArgb(224, 231, 240);
            }
            if (t.View != null) { try { t.View.Bounds = new Rectangle(0, 0, host.ClientSize.Width, host.ClientSize.Height); } catch { } t.View.BringToFront(); }
        }

        void CloseTab(TabItem t)
        {
            // The index is read before removal so a neighbour can be chosen. With tabs A, B, C and
            // active B closed (idx 1), A at index 0 is activated. Closing the first tab (idx 0)
            // clamps to 0 and activates what was the second tab.
            int idx = tabs.IndexOf(t);
            tabs.Remove(t);
            // Removal or disposal errors are swallowed, so the tab stays dropped from the list
            // either way.
            try { tabFlow.Controls.Remove(t.Header); t.Header.Dispose(); } catch { }
            try { host.Controls.Remove(t.View); t.View.Dispose(); } catch { }
            if (tabs.Count == 0) { active = null; ShowEmptyState(); return; }
            // Closing a tab that was not active leaves the current tab alone. The active == null
            // branch picks the first tab only when nothing was active.
            if (active == t) ActivateTab(tabs[Math.Min(Math.Max(0, idx - 1), tabs.Count - 1)]);
            else if (active == null) ActivateTab(tabs[0]);
        }
        /// <summary>显示空状态提示</summary>
        void ShowEmptyState()
        {
            try { if (emptyPanel != null) { emptyPanel.Visible = true; emptyPanel.BringToFront(); emptyPanel.PerformLayout(); } } catch { }
        }
        /// <summary>隐藏空状态提示</summary>
        void HideEmptyState()
        {
            try { if (emptyPanel != null) emptyPanel.Visible = false; } catch { }
        }
        private bool IsAppUri(string uri)
        {
            Uri u, b;
            // The candidate URI and the base built from AppInfo.Url("/") must both parse as
            // absolute URIs. Otherwise the result is false, as it also is for null or relative
            // input.
            if (!Uri.TryCreate(uri ?? "", UriKind.Absolute, out u) || !Uri.TryCreate(AppInfo.Url("/"), UriKind.Absolute, out b)) return false;
            string h = u.Host, bh = b.Host;
            if (string.IsNullOrEmpty(h) || string.IsNullOrEmpty(bh)) return false;
            // Matches the app host exactly or any subdomain of it, ignoring case. With base host
            // app.x, "APP.X" and "files.app.x" match, but "myapp.x" does not, because the suffix
            // includes the leading dot.
            return string.Equals(h, bh, StringComparison.OrdinalIgnoreCase) || h.EndsWith("." + bh, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Does nothing when there is no active tab or its core is not ready yet.
        /// </summary>
        void NavigateActive(string url)
        {
            if (active == null || active.View == null) return;
            try { if (active.View.CoreWebView2 != null) active.View.CoreWebView2.Navigate(url); }
            catch { }
        }

        /// <summary>导航成功后：记住上次页面（登录页除外）、最近程序与访问记录，并按需引导设置缓存目录。</summary>
        void OnNavigationCompleted(TabItem tab, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                // Failed navigations and tabs whose view or core is gone or not yet created are
                // ignored.
                if (!e.IsSuccess || tab.View == null || tab.View.CoreWebView2 == null) return;
                CoreWebView2 core = tab.View.CoreWebView2;
                string url = core.Source ?? "";
                // Any tab's successful navigation overwrites the last-page file, so the most
                // recent one wins. Login pages are never written, which keeps InitAsync from
                // reopening a login page.
                if (url.StartsWith("http") && url.IndexOf("/login", StringComparison.OrdinalIgnoreCase) < 0)
                    File.WriteAllText(LastUrlFile, url);
                // Only URLs with /proceeding/ followed by digits count. The first such digit run
                // becomes the id, so .../proceeding/42/files records 42. int.Parse throws for
                // digit runs too long for an int, and the catch below logs that.
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(url, "/proceeding/(\\d+)");
                if (m.Success)
                {
                    RememberProceeding(url, core.DocumentTitle);
                    VisitStore.Record(int.Parse(m.Groups[1].Value));
                }
                // Runs after every successful navigation, whether or not a proceeding was matched.
                MaybePromptCacheDir(core);
            }
            catch (Exception ex) { AppInfo.Log("navigation completed FAILED " + ex.Message); }
        }

        /// <summary>页面脚本 postMessage 过来的消息：clip: / jserr: / reveal: / openlocal:。</summary>
        void OnPageMessage(CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Each prefix is stripped by its length: 5 for clip:, 6 for jserr: and 7 for
                // reveal:. An empty clip: payload is skipped. reveal: and openlocal: act on the
                // currently active tab, not on the tab that sent the message.
                string a = e.TryGetWebMessageAsString() ?? "";
                if (a.StartsWith("clip:", StringComparison.Ordinal)) { if (a.Length > 5) Clipboard.SetText(a.Substring(5)); }
                else if (a.StartsWith("jserr:", StringComparison.Ordinal)) AppInfo.Log("JS ERROR " + a.Substring(6));
                else if (a.StartsWith("reveal:", StringComparison.Ordinal)) RevealLocal(active, a.Substring(7));
                else if (a.StartsWith("openlocal:", StringComparison.Ordinal)) OpenLocalForTab(active);
            }
            catch (Exception ex) { AppInfo.Log("page message FAILED " + ex.Message); }
        }

        /// <summary>不显示浏览器下载界面：页面下载存到「下载」文件夹，完成后弹提示；dl_tmp 里的缓存下载不提示。</summary>
        void OnDownload(CoreWebView2DownloadStartingEventArgs e)
        {
            try
            {
                // Setting Handled hides the browser's own download UI; the download itself still
                // runs to the path WebView2 chose.
                e.Handled = true;
                CoreWebView2DownloadOperation op = e.DownloadOperation;
                // StateChanged fires on every state change. Only Completed downloads outside the
                // dl_tmp folder under DataDir produce a log line and a toast, so interrupted
                // downloads and cache downloads pass silently.
                op.StateChanged += delegate
                {
                    string path = e.ResultFilePath ?? "";
                    if (op.State != CoreWebView2DownloadState.Completed
                        || path.StartsWith(Path.Combine(AppInfo.DataDir, "dl_tmp"), StringComparison.OrdinalIgnoreCase)) return;
                    AppInfo.Log("download saved " + path);
                    // Clicking the toast opens Explorer with the saved file selected. The path is
                    // quoted so that spaces in it survive.
                    ShowToast("下载完成", path, delegate { try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { } });
                };
            }
            catch (Exception ex) { AppInfo.Log("download FAILED " + ex.Message); }
        }
    }
}
