/*
 * Builds the tray icon and its menu, saves and restores window and zoom preferences in small text
 * files, hides the window to the tray instead of closing it, and handles keyboard shortcuts for
 * tabs, zoom, page search and reload. The members share the form's state: `tray`, `tabs`,
 * `active`, `zoomFactor`, `fontStep` and `reallyExit`. `ExitApp` sets `reallyExit` before calling
 * `Close`, so `OnClosing` lets that close through. Every other user close is cancelled and turned
 * into a hide. Zoom changes go to every tab that has a live CoreWebView2 and are written to disk
 * on each change.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.IO;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace LawDesktop {
    internal partial class MainForm : Form {
        /// <summary>
        /// Most rows hold four strings: icon, label, a slash route or an underscore-wrapped token,
        /// and an empty or named tag such as manage or boss. Header rows hold only a marker and a
        /// label, so code reading this table must check the row length before reading the third or
        /// fourth field.
        /// </summary>
        private static readonly string[][] NavDef = new string[][]{
            new[]{"🏠","个人工作台","/dashboard",""},
            new[]{"🎯","专注工作台","/workspace",""},
            new[]{"📅","日历与待办","/calendar",""},
            new[]{"📁","全局案件中心","/cases",""},
            new[]{"🚚","物流查签中心","/logistics",""},
            new[]{"📄","文书与模板智库","/documents_center",""},
            new[]{"👣","足迹与常办","/recent_workspace",""},
            new[]{"---H2---","案卷"},
            new[]{"🗄","已归档卷宗","/archived_cases",""},
            new[]{"🗑","回收站","/recycle_bin",""},
            new[]{"💬","消息中心","/notifications",""},
            new[]{"---H3---","管理"},
            new[]{"👥","团队与权限","/manage_users","manage"},
            new[]{"📊","全景数据大屏","/saas_overview","boss"},
            new[]{"💰","资金台账大屏","/finance_dashboard","boss"},
            new[]{"---H4---","工具"},
            new[]{"📂","打开本地卷宗","__openproc__",""},
            new[]{"💾","离线同步(网页)","/cache-manager",""},
            new[]{"📘","系统教程","/tutorial",""},
            new[]{"⚙","设置","__settings__",""}};

        public static bool SelfTest = false;
        public static bool SettingsDebug = false;
        public static bool MirrorDebug = false;
        /// <summary>
        /// One static client is shared by every MainForm instance.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        // ---- 托盘 ----
        private void BuildTray() {
            tray = new NotifyIcon();
            // If the executable's icon cannot be extracted, the generic application icon is used,
            // so the tray always has an icon.
            try { tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { tray.Icon = SystemIcons.Application; }
            tray.Text = "律师办"; tray.Visible = true;
            tray.DoubleClick += (s, e) => ShowFromTray();
            tray.BalloonTipClicked += (s, e) => ShowFromTray();
            var m = new ContextMenuStrip();
            m.Items.Add("打开律师办", null, (s, e) => ShowFromTray());
            // The window is shown first, so the navigation happens in a visible window.
            m.Items.Add("个人工作台", null, (s, e) => { ShowFromTray(); NavigateActive(AppInfo.Url("/dashboard")); });
            m.Items.Add("案件中心", null, (s, e) => { ShowFromTray(); NavigateActive(AppInfo.Url("/cases")); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("检查更新", null, (s, e) => CheckUpdate(true));
            m.Items.Add("设置", null, (s, e) => { ShowFromTray(); ShowSettings(); });
            m.Items.Add("本地卷宗", null, (s, e) => { ShowFromTray(); ShowMirrorCenter(); });
            // The path is quoted so that folders with spaces open correctly. An empty cache path
            // is skipped, and any launch failure is ignored.
            m.Items.Add("打开缓存目录", null, (s, e) => { var cd = EnsureCacheRoot(); if (!string.IsNullOrEmpty(cd)) { try { Process.Start("explorer.exe", "\"" + cd + "\""); } catch { } } });
            m.Items.Add("切换字号（小中大）", null, (s, e) => CycleFontScale());
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("刷新角标", null, async (s, e) => { await RefreshBadgesAsync(); });
            m.Items.Add("退出", null, (s, e) => ExitApp());
            UiTheme.StyleMenu(m);
            tray.ContextMenuStrip = m;
        }

        private void Notify(string title, string text) {
            // Any failure is swallowed, so a missing or disposed tray never breaks the caller.
            try { tray.BalloonTipTitle = title; tray.BalloonTipText = text; tray.BalloonTipIcon = ToolTipIcon.Info; tray.ShowBalloonTip(8000); }
            catch { }
        }

        private void HideToTray() {
            this.Hide();
            // `trayTipShown` limits this balloon to the first hide in the form's lifetime.
            if (!trayTipShown) { trayTipShown = true; Notify("律师办仍在后台运行", "点右下角图标可唤回；期限提醒会在这里通知你。"); }
        }

        /// <summary>
        /// Setting the state to Normal after `Show` restores a minimized window before it is
        /// brought forward.
        /// </summary>
        private void ShowFromTray() { this.Show(); this.WindowState = FormWindowState.Normal; this.Activate(); this.BringToFront(); }

        /// <summary>
        /// `reallyExit` must be true before `Close`, or `OnClosing` would cancel it. The icon is
        /// hidden and disposed so it does not stay in the notification area.
        /// </summary>
        private void ExitApp() { reallyExit = true; try { if (tray != null) { tray.Visible = false; tray.Dispose(); } } catch { } this.Close(); }

        private void ShowAccountMenu() {
            try {
                var form = new AccountMenuForm(side != null ? side.UserText : "", uiScale, () => DoLogout(), () => ExitApp());
                // The menu is placed near the sidebar's bottom-left corner. For example, with a
                // uiScale of 1.5, a sidebar height of 700 and a form height of 200, y is max(8,
                // 700 - 200 - 18) = 482. Without a sidebar, the cursor position is used.
                Point pos = side != null ? side.PointToScreen(new Point((int)(14 * uiScale), Math.Max(8, side.Height - form.Height - (int)(12 * uiScale)))) : Cursor.Position;
                Rectangle wa = Screen.FromPoint(pos).WorkingArea;
                // The position is clamped inside the screen's working area with an 8-pixel margin.
                // Min is applied after Max, so a form larger than the area is aligned to the right
                // or bottom edge.
                form.Location = new Point(Math.Min(Math.Max(wa.Left + 8, pos.X), wa.Right - form.Width - 8), Math.Min(Math.Max(wa.Top + 8, pos.Y), wa.Bottom - form.Height - 8));
                form.Show();
            } catch { }
        }

        private void DoLogout() {
            // Each logout step has its own try, so one failure does not skip the rest.
            try { if (File.Exists(NotifyLastFile)) { File.Delete(NotifyLastFile); } } catch { }
            try {
                if (active != null && active.View != null && active.View.CoreWebView2 != null) {
                    active.View.CoreWebView2.CookieManager.DeleteAllCookies();
                }
            } catch { }
            try { NavigateActive(AppInfo.Url("/logout")); } catch { }
            try { side.UserText = ""; side.Invalidate(); } catch { }
            this.userRole = "";
            this.canManageUsers = false;
        }

        // ---- 网页缩放（按 WebView）----
        private void LoadZoom() { try { float f; if (File.Exists(ZoomFile) && float.TryParse(File.ReadAllText(ZoomFile).Trim(), out f) && f >= 0.5f && f <= 2f) { zoomFactor = f; } } catch { } }

        /// <summary>
        /// The width must be strictly between 100 and 500.
        /// </summary>
        private void LoadSidebarWidth() { try { int w; if (File.Exists(SidebarWidthFile) && int.TryParse(File.ReadAllText(SidebarWidthFile).Trim(), out w) && w > 100 && w < 500) { side.Width = w; } } catch { } }

        /// <summary>
        /// `ApplyFontScale` runs even when the file is missing or invalid, so the sidebar always
        /// gets the current step. It is called with false, so the zoom loaded by `LoadZoom` is not
        /// overwritten.
        /// </summary>
        private void LoadFontScale() { try { int f; if (File.Exists(FontScaleFile) && int.TryParse(File.ReadAllText(FontScaleFile).Trim(), out f) && f >= 0 && f <= 2) { fontStep = f; } } catch { } ApplyFontScale(false); }

        /// <summary>
        /// The step cycles 0 → 1 → 2 → 0 and is saved before it is applied.
        /// </summary>
        private void CycleFontScale() { fontStep = (fontStep + 1) % 3; try { File.WriteAllText(FontScaleFile, fontStep.ToString(), Encoding.UTF8); } catch { } ApplyFontScale(true); }
        private void ApplyFontScale(bool applyZoom) {
            // These three arrays are indexed by `fontStep` and must keep the same length and
            // order. For example, step 2 gives a font scale of 1.12, the label 大 and a zoom of
            // 1.10.
            float[] steps = { 0.92f, 1.00f, 1.12f }; string[] names = { "小", "中", "大" };
            float[] zooms = { 0.88f, 1.00f, 1.10f };
            side.FontScale = steps[fontStep];
            side.FontLabel = names[fontStep];
            side.Invalidate();
            if (applyZoom) SetZoom(zooms[fontStep]);
        }

        private void SetZoom(float v) {
            // The value is clamped to 0.6–1.8, then rounded to two decimals. For example, 1.75 +
            // 0.1 = 1.85, which becomes 1.8, so repeated Ctrl+Plus stops at the limit.
            if (v < 0.6f) v = 0.6f; if (v > 1.8f) v = 1.8f; zoomFactor = (float)Math.Round(v, 2);
            // Tabs whose CoreWebView2 is not ready yet are skipped.
            foreach (var t in tabs) { try { if (t.View != null && t.View.CoreWebView2 != null) { t.View.ZoomFactor = zoomFactor; } } catch { } }
            try { File.WriteAllText(ZoomFile, zoomFactor.ToString("0.00"), Encoding.UTF8); } catch { }
        }

        private void LoadWindowBounds() {
            try {
                if (!File.Exists(BoundsFile)) { return; }
                // The expected format is "x,y,w,h", as written by `OnClosing`. A bad number throws
                // inside the try, and the saved bounds are ignored.
                var p = File.ReadAllText(BoundsFile).Trim().Split(',');
                if (p.Length == 4) {
                    int w = int.Parse(p[2]), h = int.Parse(p[3]);
                    // Saved sizes of 900×600 or smaller are ignored. Manual start position is
                    // needed, or Windows would override the restored location.
                    if (w > 900 && h > 600) { this.StartPosition = FormStartPosition.Manual; this.Bounds = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), w, h); }
                }
            } catch { }
        }

        private void OnClosing(object sender, FormClosingEventArgs e) {
            // When the window is maximized or minimized, `RestoreBounds` is saved, so the stored
            // size is always the normal size.
            try { Rectangle b = this.WindowState == FormWindowState.Normal ? this.Bounds : this.RestoreBounds; File.WriteAllText(BoundsFile, b.X + "," + b.Y + "," + b.Width + "," + b.Height, Encoding.UTF8); } catch { }
            // Only a user close without `reallyExit` is cancelled. Closes for other reasons, such
            // as system shutdown, proceed.
            if (!reallyExit && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; HideToTray(); }
        }

        // ---- 标签页快捷键 ----
        private void CycleTab(int dir) {
            try {
                // With fewer than two tabs there is nothing to cycle.
                if (tabs.Count < 2 || active == null) { return; }
                var i = tabs.IndexOf(active); if (i < 0) { i = 0; }
                // The double modulo keeps the index non-negative. For example, index 0, dir -1 and
                // 3 tabs give (-1 % 3 + 3) % 3 = 2, the last tab.
                int n = ((i + dir) % tabs.Count + tabs.Count) % tabs.Count;
                ActivateTab(tabs[n]);
            } catch { }
        }

        private async void FocusPageSearch() {
            try {
                if (active != null && active.View != null && active.View.CoreWebView2 != null) {
                    // The script tries search-like inputs first, then falls back to any text
                    // input. Its return value is not used.
                    string js = "(function(){var s=document.querySelector('input[type=search],input[placeholder*=\"搜索\"],input[name*=search i],input[name=keyword]');if(s){s.focus();s.select&&s.select();return 'ok';}var i=document.querySelector('input[type=text]');if(i){i.focus();return 'ok2';}return '';})()";
                    await active.View.CoreWebView2.ExecuteScriptAsync(js);
                }
            } catch { }
        }

        /// <summary>
        /// Returning true consumes the key, so the page does not also receive it. The switch
        /// matches the exact modifier set, so Ctrl+Shift+Tab needs its own case.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            switch (keyData) {
                case Keys.Control | Keys.T: NewTabAsync(AppInfo.Url("/dashboard"), "个人工作台"); return true;
                case Keys.Control | Keys.W: if (active != null) { CloseTab(active); } return true;
                case Keys.Control | Keys.Tab: CycleTab(1); return true;
                case Keys.Control | Keys.Shift | Keys.Tab: CycleTab(-1); return true;
                case Keys.Control | Keys.F: FocusPageSearch(); return true;
                case Keys.Control | Keys.Oemplus: case Keys.Control | Keys.Add: SetZoom(zoomFactor + 0.1f); return true;
                case Keys.Control | Keys.OemMinus: case Keys.Control | Keys.Subtract: SetZoom(zoomFactor - 0.1f); return true;
                case Keys.Control | Keys.D0: SetZoom(1f); return true;
                case Keys.F5:
                    // If the active tab has no view, the exception is swallowed, and F5 still
                    // counts as handled.
                    try { if (active != null) { active.View.CoreWebView2.Reload(); } } catch { }
                    return true;
                default:
                    if ((keyData & Keys.Control) == Keys.Control) {
                        Keys kc = keyData & Keys.KeyCode;
                        // Ctrl+1 through Ctrl+9 select tabs at indices 0 to 8. Only the Control
                        // bit is tested, so added modifiers also match. A digit beyond the tab
                        // count falls through to the base handler.
                        if (kc >= Keys.D1 && kc <= Keys.D9) { int ix = (int)kc - (int)Keys.D1; if (ix < tabs.Count) { ActivateTab(tabs[ix]); return true; } }
                    }
                    return base.ProcessCmdKey(ref msg, keyData);
            }
        }
    }
}
