/*
 * Builds and runs the settings dialog and keeps the per-machine settings it edits: the
 * mapped-drive root, the local preview cache root, font step, start-at-login, network-drive
 * mapping credentials and the AI key, endpoint and model. Small text files hold the simple values,
 * while MapSettings and AiSettings load and save their own. The dialog reads every value when it
 * opens and writes them only when Save is clicked; Cancel or closing the window discards edits.
 * EnsureCacheRoot resolves the preview cache root in a fixed order (memory, saved file, then a
 * one-time prompt), refusing any root that PreviewCache.IsUnsafeCacheRoot rejects. A separate path
 * drives the active WebView2 through fixed pages and saves PNG screenshots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LawDesktop
{
    partial class MainForm : Form
    {
        /// <summary>
        /// Returns the trimmed saved root, or an empty string when the file is missing or cannot be
        /// read; read errors are swallowed, so callers cannot tell a missing file from a failure.
        /// </summary>
        string LoadLocalRoot()
        {
            try { if (File.Exists(LocalRootFile)) return File.ReadAllText(LocalRootFile).Trim(); } catch { }
            return "";
        }
        /// <summary>
        /// A null root is written as an empty string, so a later LoadLocalRoot returns "" rather
        /// than failing; write errors are ignored.
        /// </summary>
        void SaveLocalRoot(string root)
        {
            try { File.WriteAllText(LocalRootFile, root ?? "", Encoding.UTF8); } catch { }
        }

        /// <summary>
        /// Reads only the marker file written by SetAutoStart, not the registry, so a Run entry
        /// changed outside the app is not seen. Only the exact text "1" counts as on; anything
        /// else, or any error, is off.
        /// </summary>
        bool IsAutoStart()
        {
            try { return File.Exists(AutoStartFile) && File.ReadAllText(AutoStartFile).Trim() == "1"; } catch { return false; }
        }
        /// <summary>
        /// Adds or removes the LawDesktop value under the current user's Run key; the marker file
        /// is rewritten only after the key was opened, so it follows the registry change.
        /// </summary>
        void SetAutoStart(bool on)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                if (key != null)
                {
                    // The executable path is quoted so a path containing spaces still starts as a
                    // single command.
                    if (on) key.SetValue("LawDesktop", "\"" + Assembly.GetExecutingAssembly().Location + "\"");
                    else key.DeleteValue("LawDesktop", false);
                    key.Close();
                    File.WriteAllText(AutoStartFile, on ? "1" : "0", Encoding.UTF8);
                }
            }
            catch (Exception ex) { AppInfo.Log("autostart FAILED " + ex.Message); }
        }

        /// <summary>
        /// Navigates the active tab's WebView2 to url, waits for it, optionally runs a script, then
        /// writes a PNG into ShotMode.Dir. Returns false when there is no active view or any step
        /// throws, and every outcome is logged.
        /// </summary>
        async System.Threading.Tasks.Task<bool> ShotOne(string url, string file, string injectJs)
        {
            try
            {
                CoreWebView2 core = active != null && active.View != null ? active.View.CoreWebView2 : null;
                if (core == null) return false;
                core.Navigate(url);  // 导航而非 SetSource：程序页要当自身 URL 来源
                // Polls every 500 ms, at most 40 times (about 20 s), until the current Source
                // contains the tail of url. URLs over 30 characters match on their last 20
                // characters; a 50-character URL is compared from index 30. If it never matches,
                // the loop just ends and the shot is still taken.
                for (int i = 0; i < 40; i++) { await System.Threading.Tasks.Task.Delay(500); if (core.Source != null && core.Source.IndexOf(url.Substring(url.Length > 30 ? url.Length - 20 : 0), StringComparison.OrdinalIgnoreCase) >= 0) break; }
                // A fixed extra 2.5 s after navigation lets the page render before the capture.
                await System.Threading.Tasks.Task.Delay(2500);
                // Script errors are ignored so the screenshot is still saved; the 1.2 s pause
                // gives the page time to redraw after the script.
                if (!string.IsNullOrEmpty(injectJs)) { try { await core.ExecuteScriptAsync(injectJs); await System.Threading.Tasks.Task.Delay(1200); } catch { } }
                string path = Path.Combine(ShotMode.Dir, file);
                // FileMode.Create overwrites an existing file of the same name.
                using (FileStream fs = new FileStream(path, FileMode.Create))
                {
                    await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                }
                AppInfo.Log("shot saved " + file); return true;
            }
            catch (Exception ex) { AppInfo.Log("shot FAILED " + file + " " + ex.Message); return false; }
        }

        /// <summary>
        /// Takes four screenshots in sequence on the same view; each awaits the previous one,
        /// because they all navigate the one WebView.
        /// </summary>
        async System.Threading.Tasks.Task CaptureShots()
        {
            // Restores the window and fixes its size so every screenshot has the same dimensions.
            try { this.WindowState = FormWindowState.Normal; this.Width = 1560; this.Height = 1020; } catch { }
            await System.Threading.Tasks.Task.Delay(1500);
            AppInfo.Url("");
            string url;
            url = AppInfo.Url("/proceeding/2250");
            await ShotOne(url, "12-01-单据列表.png", null);
            url = AppInfo.Url("/logistics");
            await ShotOne(url, "12-02-物流查签中心.png", null);
            // Ticks the select-all checkbox and fires a bubbling change event so the page's own
            // listeners update the row checkboxes. It returns the count of checked rows, which is
            // not read here.
            const string pickAll = "(function(){var b=document.getElementById('mailPickAll'); if(b){b.checked=true;b.dispatchEvent(new Event('change',{bubbles:true}));} return document.querySelectorAll('.mail-pick:checked').length;})()";
            url = AppInfo.Url("/logistics");
            await ShotOne(url, "12-03-批量勾选.png", pickAll);
            url = AppInfo.Url("/proceeding/2250");
            await ShotOne(url, "12-04-程序页整体.png", null);
            AppInfo.Log("shots done");
        }

        // ---------- 设置 ----------
        void ShowSettings()
        {
            // Builds a modal dialog on each call; all controls and handlers are local, so nothing
            // survives between openings.
            Form f = new Form();
            f.Text = "设置";
            // 跟随界面比例整体放大
            int fw = (int)(760 * this.uiScale);
            int fh = (int)(780 * this.uiScale);
            // 不超过工作区，小屏也居中完整显示
            Rectangle work = Screen.PrimaryScreen != null ? Screen.PrimaryScreen.WorkingArea : new Rectangle(0, 0, 1400, 900);
            // Scaled size is capped at 92% of the work area's width and 90% of its height. At
            // uiScale 1.5 on a 1920×1040 work area, 1140×1170 becomes 1140×936.
            f.Width = Math.Min(fw, (int)(work.Width * 0.92));
            f.Height = Math.Min(fh, (int)(work.Height * 0.90));
            f.StartPosition = FormStartPosition.CenterParent;
            f.BackColor = Color.FromArgb(246, 249, 252);
            f.Font = new Font("Microsoft YaHei UI", 9.5f);
            f.FormBorderStyle = FormBorderStyle.Sizable;
            f.MinimizeBox = false;
            f.MaximizeBox = false;
            int pad = (int)(14 * this.uiScale);
            int pad2 = (int)(24 * this.uiScale);
            int pad3 = (int)(18 * this.uiScale);
            int pad4 = (int)(4 * this.uiScale);
            int boxW = (int)(330 * this.uiScale);
            // 滚动容器（窗口太小时可以上下滑动，永远不会被截断）
            Panel scroll = new Panel();
            scroll.Dock = DockStyle.Fill;
            scroll.AutoScroll = true;
            scroll.BackColor = Color.FromArgb(246, 249, 252);
            scroll.Padding = new Padding(pad, pad4, pad, pad);
            f.Controls.Add(scroll);
            // Two-column grid: a fixed 190-unit (scaled) label column and the rest for inputs. It
            // is docked to the top and auto-sized so its full height scrolls inside the panel.
            TableLayoutPanel tp = new TableLayoutPanel();
            tp.Dock = DockStyle.Top;
            tp.AutoSize = true;
            tp.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tp.ColumnCount = 2;
            tp.BackColor = Color.White;
            tp.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
            tp.Padding = new Padding(pad2, pad3, pad2, (int)(20 * this.uiScale));
            tp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (int)(190 * this.uiScale)));
            tp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            scroll.Controls.Add(tp);
            // 全电脑一致：设置窗口用同一套字号和配色（Microsoft YaHei UI 9.5，浅灰蓝底 #F6F9FC）
            Func<string, Label> mkLabel = delegate(string text)
            {
                return new Label
                {
                    Text = text,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = Color.FromArgb(71, 85, 105),
                    Font = new Font("Microsoft YaHei UI", 9.5f),
                    Margin = new Padding(0, (int)(10 * this.uiScale), (int)(8 * this.uiScale), (int)(6 * this.uiScale))
                };
            };
            // Wraps a control in a wrapping flow panel; the row helpers return or place this panel
            // so later code can append buttons beside the input.
            Func<Control, FlowLayoutPanel> mkRow = delegate(Control ctl)
            {
                FlowLayoutPanel pnl = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    WrapContents = true,
                    Margin = new Padding(0, (int)(7 * this.uiScale), 0, (int)(5 * this.uiScale))
                };
                if (ctl != null) pnl.Controls.Add(ctl);
                return pnl;
            };
            // 分组标题行（蓝色节标题）
            Action<string> mkSection = delegate(string text)
            {
                Label sec = new Label
                {
                    Text = text,
                    Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30, 58, 138),
                    AutoSize = true,
                    Margin = new Padding(0, (int)(16 * this.uiScale), 0, (int)(6 * this.uiScale))
                };
                // Each helper grows RowCount and adds an AutoSize row style before placing
                // controls, so every section and row gets its own row in call order.
                int ri = tp.RowCount; tp.RowCount = ri + 1;
                tp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                tp.Controls.Add(sec, 0, ri);
                tp.SetColumnSpan(sec, 2);
            };
            // 输入行（左标签 + 右输入区），返回行号
            Func<string, Control, int> addRow = delegate(string label, Control ctl)
            {
                int ri = tp.RowCount; tp.RowCount = ri + 1;
                tp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                tp.Controls.Add(mkLabel(label), 0, ri);
                tp.Controls.Add(mkRow(ctl), 1, ri);
                return ri;
            };
            // 单列全宽行（用于复选框）
            Action<Control> addFull = delegate(Control ctl)
            {
                // The panel sits in column 0 spanning both columns, so it is found later at column
                // 0, not column 1.
                int ri = tp.RowCount; tp.RowCount = ri + 1;
                tp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                FlowLayoutPanel pnl = mkRow(ctl);
                tp.Controls.Add(pnl, 0, ri);
                tp.SetColumnSpan(pnl, 2);
            };
            // 按钮样式（轻灰描边，所有电脑一致）
            Func<string, int, int, Button> mkBtn = delegate(string text, int w, int h)
            {
                return new Button
                {
                    Text = text, AutoSize = false, Width = (int)(w * this.uiScale), Height = h > 0 ? (int)(h * this.uiScale) : (int)(30 * this.uiScale),
                    Margin = new Padding(0, 0, (int)(8 * this.uiScale), (int)(6 * this.uiScale)),
                    FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(51, 65, 85),
                    Font = new Font("Microsoft YaHei UI", 9.5f),
                    Cursor = Cursors.Hand
                };
            };
            // ---- 本地设置 --------------------------------------------
            mkSection("本地设置");
            TextBox tRoot = new TextBox();
            // The box shows the stored root; edits take effect only when Save writes the file.
            tRoot.Text = LoadLocalRoot();
            tRoot.Width = boxW;
            tRoot.Margin = new Padding(0, 0, (int)(8 * this.uiScale), (int)(6 * this.uiScale));
            Button bBrowse = mkBtn("浏览", 64, 0);
            bBrowse.Click += delegate(object s2, EventArgs e2)
            {
                using (FolderBrowserDialog fd = new FolderBrowserDialog())
                {
                    fd.Description = "选择映射盘根目录（如 X:\\，下面应有「案件电子卷宗」）";
                    fd.SelectedPath = tRoot.Text;
                    // The dialog starts at the current text and replaces it only on OK.
                    if (fd.ShowDialog() == DialogResult.OK) tRoot.Text = fd.SelectedPath;
                }
            };
            Button bDetect = mkBtn("自动检测", 92, 0);
            bDetect.Click += delegate(object s2, EventArgs e2)
            {
                // An empty result means nothing was detected, and the text box is left unchanged.
                string found = DetectMappedRoot();
                if (string.IsNullOrEmpty(found))
                    MessageBox.Show("没有检测到已映射的律师办网盘。\n请用下方「网盘映射」修复后再试。", "律师办");
                else tRoot.Text = found;
            };
            int rLocal = addRow("映射盘根目录：", tRoot);
            tp.GetControlFromPosition(1, rLocal).Controls.Add(bBrowse);
            tp.GetControlFromPosition(1, rLocal).Controls.Add(bDetect);

            TextBox tCache = new TextBox();
            // Shows the raw stored value, not the resolved root; see LoadCacheRootRaw.
            tCache.Text = LoadCacheRootRaw();
            tCache.Width = boxW;
            tCache.Margin = new Padding(0, 0, (int)(8 * this.uiScale), (int)(6 * this.uiScale));
            Button bCacheBrowse = mkBtn("浏览", 64, 0);
            bCacheBrowse.Click += delegate(object s2, EventArgs e2)
            {
                using (FolderBrowserDialog fd = new FolderBrowserDialog())
                {
                    fd.Description = "选择本地卷宗目录（建议非系统盘；选盘符根目录会自动建「律师办缓存」）";
                    fd.SelectedPath = tCache.Text;
                    if (fd.ShowDialog() == DialogResult.OK)
                        tCache.Text = PreviewCache.ResolveCacheRoot(fd.SelectedPath);
                }
            };
            int rCache = addRow("本地卷宗目录：", tCache);
            tp.GetControlFromPosition(1, rCache).Controls.Add(bCacheBrowse);
            Button bMirror = mkBtn("本地卷宗…", 96, 0);
            bMirror.Click += delegate(object s2, EventArgs e2)
            {
                if (MessageBox.Show(
                    "将先关闭当前设置窗口（未保存的修改会丢失）。\n继续打开「本地卷宗」？",
                    "律师办", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                {
                    // Closing here skips the Save handler, so the edits in this dialog are
                    // dropped, as the prompt warns.
                    f.Close();
                    ShowMirrorCenter();
                }
            };
            tp.GetControlFromPosition(1, rCache).Controls.Add(bMirror);

            ComboBox cFont = new ComboBox();
            cFont.DropDownStyle = ComboBoxStyle.DropDownList;
            cFont.Items.AddRange(new object[] { "小", "中（默认）", "大" });
            // Clamped to 0..2 to match the three items, so an out-of-range stored step cannot
            // throw.
            cFont.SelectedIndex = Math.Max(0, Math.Min(2, this.fontStep));
            cFont.Width = (int)(180 * this.uiScale);
            cFont.Margin = new Padding(0, 0, 0, (int)(6 * this.uiScale));
            addRow("界面字号：", cFont);
            CheckBox cAuto = new CheckBox();
            cAuto.Text = "开机自动启动（登录 Windows 后自动打开律师办）";
            // Compared again with IsAutoStart on Save, so the registry is touched only when the
            // box changes.
            cAuto.Checked = IsAutoStart();
            cAuto.AutoSize = true;
            cAuto.Margin = new Padding(0, (int)(4 * this.uiScale), 0, (int)(4 * this.uiScale));
            addFull(cAuto);
            Label lInfo = new Label();
            lInfo.Text = "当前版本：" + AppInfo.Version + "    数据目录：" + AppInfo.DataDir;
            lInfo.ForeColor = Color.Gray;
            lInfo.AutoSize = true;
            lInfo.Margin = new Padding(0, (int)(2 * this.uiScale), 0, (int)(6 * this.uiScale));
            addFull(lInfo);

            // ---- 网盘映射（免重复输密码） ----------------------------
            mkSection("网盘映射（免重复输密码）");
            MapSettings mapS = MapSettings.Load();
            // With no saved user name, the Windows login name is offered.
            if (string.IsNullOrEmpty(mapS.User)) mapS.User = Environment.UserName;
            TextBox tMapUrl = new TextBox();
            tMapUrl.Text = mapS.Url;
            tMapUrl.Width = (int)(300 * this.uiScale);
            tMapUrl.Margin = new Padding(0, 0, (int)(8 * this.uiScale), (int)(6 * this.uiScale));
            Label lMapDrive = new Label();
            lMapDrive.Text = "盘符："; lMapDrive.AutoSize = true;
            lMapDrive.Margin = new Padding(0, (int)(6 * this.uiScale), (int)(4 * this.uiScale), (int)(6 * this.uiScale));
            TextBox tMapDrive = new TextBox();
            tMapDrive.Text = mapS.Drive;
            tMapDrive.Width = (int)(64 * this.uiScale);
            tMapDrive.Margin = new Padding(0, 0, 0, (int)(6 * this.uiScale));
            int rUrl = addRow("网盘地址：", tMapUrl);
            tp.GetControlFromPosition(1, rUrl).Controls.Add(lMapDrive);
            tp.GetControlFromPosition(1, rUrl).Controls.Add(tMapDrive);
            TextBox tMapUser = new TextBox();
            tMapUser.Text = mapS.User;
            tMapUser.Width = (int)(150 * this.uiScale);
            tMapUser.Margin = new Padding(0, 0, (int)(8 * this.uiScale), (int)(6 * this.uiScale));
            Label lMapPassword = new Label();
            lMapPassword.Text = "密码："; lMapPassword.AutoSize = true;
            lMapPassword.Margin = new Padding(0, (int)(6 * this.uiScale), (int)(4 * this.uiScale), (int)(6 * this.uiScale));
            TextBox tMapPassword = new TextBox();
            tMapPassword.Text = mapS.Password;
            // Masked entry; unlike the other fields, the password is never trimmed, so leading or
            // trailing spaces are kept.
            tMapPassword.UseSystemPasswordChar = true;
            tMapPassword.Width = (int)(180 * this.uiScale);
            tMapPassword.Margin = new Padding(0, 0, 0, (int)(6 * this.uiScale));
            int rMAcc = addRow("网盘账号：", tMapUser);
            tp.GetControlFromPosition(1, rMAcc).Controls.Add(lMapPassword);
            tp.GetControlFromPosition(1, rMAcc).Controls.Add(tMapPassword);
            Label lMapStatus = new Label();
            lMapStatus.Text = MapFix.Status(mapS);
            lMapStatus.ForeColor = Color.DimGray;
            lMapStatus.AutoSize = true;
            lMapStatus.Margin = new Padding(0, (int)(2 * this.uiScale), 0, (int)(4 * this.uiScale));
            addFull(lMapStatus);
            Button bMapFix = mkBtn("修复映射盘", 120, 28);
            bMapFix.Click += delegate(object s2, EventArgs e2)
            {
                // Saves the values as typed before Repair, even if the dialog is later cancelled.
                // Repair runs synchronously inside the click handler, so the dialog waits until it
                // returns.
                MapSettings tmp = new MapSettings { Url = tMapUrl.Text.Trim(), Drive = tMapDrive.Text.Trim(), User = tMapUser.Text.Trim(), Password = tMapPassword.Text };
                tmp.Save();
                bMapFix.Enabled = false; bMapFix.Text = "修复中…";
                string r = MapFix.Repair(tmp);
                bMapFix.Enabled = true; bMapFix.Text = "修复映射盘";
                // The status line is refreshed from the same values that were just repaired.
                lMapStatus.Text = MapFix.Status(tmp);
                MessageBox.Show(r, "律师办");
            };
            Button bDiag = mkBtn("诊断", 80, 28);
            bDiag.Click += delegate(object s2, EventArgs e2)
            {
                // Diagnose gets the values as currently typed, and nothing is saved.
                string r = MapFix.Diagnose(new MapSettings { Url = tMapUrl.Text.Trim(), Drive = tMapDrive.Text.Trim(), User = tMapUser.Text.Trim(), Password = tMapPassword.Text });
                MessageBox.Show(r, "映射盘诊断");
            };
            addFull(bMapFix);
            // Row RowCount − 1 is the full-width row just added for bMapFix; its panel is at
            // column 0, so Diagnose sits beside the repair button.
            tp.GetControlFromPosition(0, tp.RowCount - 1).Controls.Add(bDiag);

            // ---- AI 识别（邮寄单 / 妥投单） -------------------------
            mkSection("AI 识别（邮寄单 / 妥投单）");
            AiSettings ai = AiSettings.Load();
            TextBox tAiKey = new TextBox();
            tAiKey.Text = ai.ApiKey;
            tAiKey.UseSystemPasswordChar = true;
            tAiKey.Width = (int)(300 * this.uiScale);
            tAiKey.Margin = new Padding(0, 0, (int)(8 * this.uiScale), (int)(6 * this.uiScale));
            // 眼睛：能看见密钥
            Button bShow = mkBtn("显示", 64, 0);
            bShow.Click += delegate(object s2, EventArgs e2)
            {
                // Toggles masking; the caption shows the action the next click will take.
                tAiKey.UseSystemPasswordChar = !tAiKey.UseSystemPasswordChar;
                bShow.Text = tAiKey.UseSystemPasswordChar ? "显示" : "隐藏";
            };
            int rKey = addRow("DeepSeek API Key：", tAiKey);
            tp.GetControlFromPosition(1, rKey).Controls.Add(bShow);
            Label lAiKeyHint = new Label();
            lAiKeyHint.Text = "密钥只存本机（DPAPI 加密），不经过服务器；识别与查签都在本机调用";
            lAiKeyHint.ForeColor = Color.Gray;
            lAiKeyHint.AutoSize = true;
            lAiKeyHint.Margin = new Padding(0, (int)(2 * this.uiScale), 0, (int)(4 * this.uiScale));
            addFull(lAiKeyHint);
            TextBox tAiBaseUrl = new TextBox();
            tAiBaseUrl.Text = ai.BaseUrl;
            tAiBaseUrl.Width = (int)(300 * this.uiScale);
            tAiBaseUrl.Margin = new Padding(0, 0, (int)(8 * this.uiScale), (int)(6 * this.uiScale));
            Label lAiModel = new Label();
            lAiModel.Text = "模型："; lAiModel.AutoSize = true;
            lAiModel.Margin = new Padding(0, (int)(6 * this.uiScale), (int)(4 * this.uiScale), (int)(6 * this.uiScale));
            TextBox tAiModel = new TextBox();
            tAiModel.Text = ai.Model;
            tAiModel.Width = (int)(140 * this.uiScale);
            tAiModel.Margin = new Padding(0, 0, 0, (int)(6 * this.uiScale));
            int rApi = addRow("接口地址：", tAiBaseUrl);
            tp.GetControlFromPosition(1, rApi).Controls.Add(lAiModel);
            tp.GetControlFromPosition(1, rApi).Controls.Add(tAiModel);
            Button btest = mkBtn("测试连接", 110, 28);
            btest.Click += delegate(object s2, EventArgs e2)
            {
                // Starts from the stored settings, overwrites the three edited fields and saves
                // before testing, so the test and the stored values agree even if the dialog is
                // then cancelled. Blank fields are saved blank here, without the defaults Save
                // fills in.
                AiSettings tmp = AiSettings.Load();
                tmp.ApiKey = tAiKey.Text.Trim(); tmp.BaseUrl = tAiBaseUrl.Text.Trim(); tmp.Model = tAiModel.Text.Trim();
                tmp.Save();
                btest.Enabled = false; btest.Text = "测试中…";
                // The test runs on a pool thread so the dialog stays responsive; the button stays
                // disabled until the result is shown.
                System.Threading.Tasks.Task.Run(delegate()
                {
                    string r = new LawDeskBridge().TestKey();
                    try
                    {
                        // BeginInvoke on the main form brings the result back to the UI thread; an
                        // exception from it, for example when the window's handle is gone, is
                        // ignored.
                        this.BeginInvoke(new Action(delegate()
                        {
                            btest.Enabled = true; btest.Text = "测试连接";
                            // JsonOk decides between the short success text and showing the raw
                            // response.
                            MessageBox.Show(JsonOk(r) ? "连接正常" : r, "律师办");
                        }));
                    }
                    catch { }
                });
            };
            addFull(btest);

            // 底部按钮栏
            Panel buttonBar = new Panel();
            buttonBar.Dock = DockStyle.Bottom;
            buttonBar.Height = (int)(58 * this.uiScale);
            buttonBar.BackColor = Color.White;
            f.Controls.Add(buttonBar);
            Button save = new Button();
            save.Text = "保存";
            save.Width = (int)(100 * this.uiScale);
            save.Height = (int)(34 * this.uiScale);
            save.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            // Left is computed from the bar's width at build time; the right anchor then keeps the
            // gap as the dialog is resized.
            save.Left = buttonBar.Width - (int)(240 * this.uiScale);
            save.Top = (int)(10 * this.uiScale);
            save.BackColor = Color.FromArgb(37, 99, 235);
            save.ForeColor = Color.White;
            save.FlatStyle = FlatStyle.Flat;
            save.Click += delegate(object s, EventArgs e)
            {
                try
                {
                    // Steps run in order, and any exception stops the rest, shows the error and
                    // keeps the dialog open; values saved before the failure stay saved.
                    File.WriteAllText(LocalRootFile, tRoot.Text.Trim(), Encoding.UTF8);
                    // A blank cache field leaves the current cache root as it is rather than
                    // clearing it.
                    if (!string.IsNullOrEmpty(tCache.Text.Trim()))
                        ApplyCacheRootPicked(tCache.Text.Trim(), false);
                    // Font scale is written and applied only when the step changed, so unchanged
                    // settings do not trigger a relayout.
                    if (cFont.SelectedIndex != this.fontStep)
                    {
                        this.fontStep = cFont.SelectedIndex;
                        File.WriteAllText(FontScaleFile, this.fontStep.ToString(), Encoding.UTF8);
                        ApplyFontScale(true);
                    }
                    bool wantAuto = cAuto.Checked;
                    if (wantAuto != IsAutoStart()) SetAutoStart(wantAuto);
                    MapSettings tmp = new MapSettings
                    {
                        Url = tMapUrl.Text.Trim(), Drive = tMapDrive.Text.Trim(),
                        User = tMapUser.Text.Trim(), Password = tMapPassword.Text
                    };
                    tmp.Save();
                    // Blank endpoint or model fields fall back to built-in defaults, so saved AI
                    // settings never hold an empty endpoint or model.
                    AiSettings ais = new AiSettings
                    {
                        ApiKey = tAiKey.Text.Trim(),
                        BaseUrl = string.IsNullOrEmpty(tAiBaseUrl.Text.Trim()) ? "https://api.deepseek.com" : tAiBaseUrl.Text.Trim(),
                        Model = string.IsNullOrEmpty(tAiModel.Text.Trim()) ? "deepseek-flash" : tAiModel.Text.Trim()
                    };
                    ais.Save();
                    // DialogResult is set before closing, so ShowDialog returns OK only on a
                    // successful save.
                    f.DialogResult = DialogResult.OK;
                    f.Close();
                }
                catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "律师办"); }
            };
            buttonBar.Controls.Add(save);
            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.Width = (int)(100 * this.uiScale);
            cancel.Height = (int)(34 * this.uiScale);
            cancel.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            cancel.Left = buttonBar.Width - (int)(130 * this.uiScale);
            cancel.Top = (int)(10 * this.uiScale);
            cancel.Click += delegate(object s, EventArgs e)
            {
                f.Close();
            };
            buttonBar.Controls.Add(cancel);
            // Enter triggers Save and Esc triggers Cancel.
            f.AcceptButton = save;
            f.CancelButton = cancel;
            f.ShowDialog(this);
            // Closing a modal form does not dispose it, so it is disposed here after ShowDialog
            // returns.
            f.Dispose();
        }

        // 本地缓存目录：设置里保存原始值（可能是盘符根目录），真正生效的根要经过 Resolve
        string LoadCacheRootRaw()
        {
            try {
                if (File.Exists(CacheRootFile)) return File.ReadAllText(CacheRootFile).Trim();
            }
            catch { }
            return "";
        }

        // 启动/使用时确保缓存目录有效且安全。
        // 规则：设置里选过"本地"目录就用；挂载根（\\server\share）永远不用，
        // 否则缓存文件会直接写进服务器共享。
        string EnsureCacheRoot()
        {
            try
            {
                // The in-memory root is checked first; if its directory has been removed, the
                // saved file is tried next.
                if (!string.IsNullOrEmpty(this.cacheRoot) && Directory.Exists(this.cacheRoot))
                {
                    string badMem;
                    if (PreviewCache.IsUnsafeCacheRoot(this.cacheRoot, LoadLocalRoot(), out badMem))
                    {
                        AppInfo.Log("cache root UNSAFE (memory): " + this.cacheRoot + " -> " + badMem + " ; preview will use network");
                        return "";
                    }
                    return this.cacheRoot;
                }
                if (File.Exists(CacheRootFile))
                {
                    string saved = File.ReadAllText(CacheRootFile).Trim();
                    // The saved path must still exist; otherwise the user is prompted.
                    if (saved.Length > 0 && Directory.Exists(saved))
                    {
                        string badSaved;
                        if (PreviewCache.IsUnsafeCacheRoot(saved, LoadLocalRoot(), out badSaved))
                        {
                            AppInfo.Log("cache root UNSAFE (cache-root.txt): " + saved + " -> " + badSaved + " ; preview will use network");
                            return "";
                        }
                        this.cacheRoot = saved;
                        return this.cacheRoot;
                    }
                }
            }
            catch { }
            // Prompting is a no-op while a prompt is already open (re-entry) or after a decline
            // this session, which keeps the dialog from opening more than once.
            if (this.previewRootPrompting || this.previewRootDeclined) return "";
            string suggest = PreviewCache.SuggestSafeCacheRoot();
            this.previewRootPrompting = true;
            try
            {
                MessageBox.Show(
                    "第一次使用预览缓存，请选择一个本地缓存目录。\n\n" +
                    "· 必须是您自己电脑上的本地文件夹（不能选网络盘 / 律所云盘映射出来的盘符）\n" +
                    "· 建议放非系统盘（例如 D:\\）\n" +
                    "· 选盘符根目录时，程序会自动建一层「律师办缓存」\n" +
                    "· 缓存结构与本地映射一致：案件电子卷宗\\合同\\客户\\程序\\文件\n" +
                    "· 与「本地卷宗」共用同一棵目录树，不限制容量、不自动清理",
                    "律师办", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                using (FolderBrowserDialog fd = new FolderBrowserDialog())
                {
                    fd.Description = "选择本地缓存目录（选盘符根目录会自动建「律师办缓存」；不要选网络盘）";
                    fd.SelectedPath = suggest;
                    if (fd.ShowDialog() != DialogResult.OK)
                    {
                        this.previewRootDeclined = true;  // 本会话只问一次，避免重复打扰
                        return "";
                    }
                    string badPick;
                    // The picked folder is checked as chosen and again after resolving, since
                    // resolving can change the path, for example by adding a subfolder under a
                    // drive root.
                    if (PreviewCache.IsUnsafeCacheRoot(fd.SelectedPath, LoadLocalRoot(), out badPick))
                    {
                        AppInfo.Log("cache root REJECTED (picked, unsafe): " + fd.SelectedPath + " -> " + badPick);
                        ShowUnsafeCacheRootMessage(badPick);
                        this.previewRootDeclined = true;
                        return "";
                    }
                    string resolved = PreviewCache.ResolveCacheRoot(fd.SelectedPath);
                    string badResolved = "";
                    if (string.IsNullOrEmpty(resolved) || PreviewCache.IsUnsafeCacheRoot(resolved, LoadLocalRoot(), out badResolved))
                    {
                        // A resolve that returns empty is refused without a message; only an
                        // unsafe resolved path gets the warning.
                        if (!string.IsNullOrEmpty(resolved))
                        {
                            AppInfo.Log("cache root REJECTED (resolved, unsafe): " + resolved + " -> " + badResolved);
                            ShowUnsafeCacheRootMessage(badResolved);
                        }
                        this.previewRootDeclined = true;
                        return "";
                    }
                    this.cacheRoot = resolved;
                    // The new root is used for this session even if writing the file fails;
                    // SyncMirrorRoot then gets the same root.
                    try { File.WriteAllText(CacheRootFile, this.cacheRoot, Encoding.UTF8); } catch { }
                    SyncMirrorRoot(this.cacheRoot);
                    AppInfo.Log("cache root picked -> " + this.cacheRoot);
                    return this.cacheRoot;
                }
            }
            finally
            {
                // Runs on every exit path, so a failed prompt never blocks later prompts; only the
                // declined flag does.
                this.previewRootPrompting = false;
            }
        }

        // 告诉律师：网络盘不能做缓存目录，给出建议路径（不删任何东西）
        void ShowUnsafeCacheRootMessage(string reason)
        {
            // The suggestion is joined to the folder name with no separator, so a suggestion such
            // as D:\ gives D:\律师办缓存; an empty suggestion falls back to a fixed path.
            string suggest = PreviewCache.SuggestSafeCacheRoot();
            string msg = "不能把缓存目录放在这里\n\n" +
                         "你选的是网络盘（律所云盘映射出来的盘符）：\n" +
                         reason + "\n\n" +
                         "缓存目录必须是您自己电脑上的本地文件夹，\n" +
                         "否则缓存文件会直接写进服务器，把服务器上的卷宗弄乱。\n\n" +
                         "建议选：" + (string.IsNullOrEmpty(suggest) ? "D:\\律师办缓存" : suggest + "律师办缓存");
            // Failures showing the warning are ignored, so callers still return their empty
            // result.
            try { MessageBox.Show(msg, "律师办", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
        }
    }
}
