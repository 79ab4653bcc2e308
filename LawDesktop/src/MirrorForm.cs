/*
 * Manages a local, read-only copy of server files. A simple home panel shows the folder, its disk
 * usage and bulk actions. Hidden advanced tabs check local copies against the server, cache whole
 * contracts or clients, browse replaced versions and edit settings. Every tab reads and writes the
 * shared MirrorConfig and persists it through cfg.Save. Server data arrives through the injected
 * delegates: fetchJson for API replies, download for fetching a server URL to a local path, and
 * restore for fetching one local file again. RefreshHome writes into controls that
 * BuildTabSettings creates, so the constructor builds the settings tab before anything refreshes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LawDesktop
{
    /// <summary>本地卷宗副本 / 一致性检查 / 旧版本管理窗口。</summary>
    internal class MirrorForm : Form
    {
        /// <summary>
        /// Shared configuration object. Every local path in this window is derived from cfg.Root.
        /// Edits are written into it and then persisted with Save.
        /// </summary>
        private readonly MirrorConfig cfg;
        /// <summary>
        /// Display scale multiplied into every pixel size. The constructor turns zero or negative
        /// scales into 1, so a scale of 1.5 makes the 900-pixel width 1350.
        /// </summary>
        private readonly float S;
        /// <summary>
        /// WebView2 environment that LoadInto uses to initialise a preview control. When it is
        /// null, a control that is not yet initialised shows the placeholder page.
        /// </summary>
        private readonly CoreWebView2Environment env;
        /// <summary>
        /// Takes an API path such as "/api/desktop/nodes" and returns the reply text. When it is
        /// null, checking and the cache tab show a message instead of querying.
        /// </summary>
        private readonly Func<string, System.Threading.Tasks.Task<string>> fetchJson;
        /// <summary>
        /// Takes a server URL and a local target path and reports whether the file arrived. It is
        /// used for previews, overwrites, opening server versions and whole-case caching.
        /// </summary>
        private readonly Func<string, string, System.Threading.Tasks.Task<bool>> download;
        /// <summary>
        /// Takes the path of a local copy and reports whether it was fetched again. When it is
        /// null, RestorePaths shows a hint and restores nothing.
        /// </summary>
        private readonly Func<string, System.Threading.Tasks.Task<bool>> restore;
        /// <summary>
        /// Recomputed from cfg.Root on every access, so the old-version folder follows a root saved
        /// in settings without further bookkeeping.
        /// </summary>
        private string OldRoot { get { return Path.Combine(cfg.Root, MirrorService.OldFolderName); } }
        /// <summary>
        /// File paths removed by the latest delete in the delete dialog. The list lives on the form
        /// rather than the dialog, so undo still works after the dialog is closed and reopened.
        /// </summary>
        private readonly List<string> lastDeleted = new List<string>();

        /// <summary>
        /// Consistency-check controls. RunCheck and FillDiffList fill the list, and ShowPreview
        /// drives the two preview panes.
        /// </summary>
        private ListView diffList;
        private Label diffHint;
        private WebView2 pvLocal, pvServer;
        private Label pvLocalTitle, pvServerTitle;
        private Button btnOverwrite, btnOpenLocal, btnOpenServer, btnRescan;

        private ListView oldList;
        private Label oldUsage;

        private TabControl tabs;
        /// <summary>
        /// Settings controls. RefreshHome also writes config values into chkEnabled, txtRoot and
        /// chkAutoCheck, so they must exist before the first refresh.
        /// </summary>
        private CheckBox chkEnabled, chkAutoCheck;
        private TextBox txtRoot;
        private NumericUpDown numFocus, numKeepDays, numMaxGB;

        // 整案缓存
        private ListView cacheList;
        private TextBox cacheSearch;
        private Label cacheHint;

        // 主页（默认显示，简单）
        private Panel homePanel;
        private Label homePathLbl, homeUsageLbl;
        private CheckBox homeAutoCache;
        private Button homeAdvancedBtn;
        /// <summary>
        /// Whether the tabs are visible. ToggleAdvanced flips this flag together with the form
        /// size.
        /// </summary>
        private bool advancedShown = false;
        /// <summary>
        /// True while RefreshHome pushes config values into controls, so homeAutoCache's
        /// CheckedChanged handler does not save them straight back.
        /// </summary>
        private bool homeRefreshing = false;

        /// <summary>
        /// Stores the collaborators and builds the whole UI. cacheCurrent and restore are optional;
        /// both "cache current program" buttons show a hint when cacheCurrent is null, and
        /// RestorePaths shows one when restore is null.
        /// </summary>
        public MirrorForm(MirrorConfig cfg, float scale, CoreWebView2Environment env,
            Func<string, System.Threading.Tasks.Task<string>> fetchJson,
            Func<string, string, System.Threading.Tasks.Task<bool>> download,
            Action cacheCurrent = null, Func<string, System.Threading.Tasks.Task<bool>> restore = null)
        {
            this.cfg = cfg;
            this.S = scale <= 0 ? 1f : scale;
            this.env = env;
            this.fetchJson = fetchJson;
            this.download = download;
            this.cacheCurrent = cacheCurrent;
            this.restore = restore;
            AppInfo.Log("MirrorForm ctor");

            Text = "本地卷宗";
            StartPosition = FormStartPosition.CenterScreen;
            // The form starts small, showing only the home panel. ToggleAdvanced enlarges it to
            // 760 scaled pixels when the tabs are revealed.
            Width = (int)(900 * S); Height = (int)(300 * S);
            MinimumSize = new Size((int)(780 * S), (int)(260 * S));
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.White;

            tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.Font = new Font("Microsoft YaHei UI", 9.5f);
            Controls.Add(tabs);

            // The call order fixes the tab order: check, cache, old versions, settings. All four
            // run before anything calls RefreshHome, which writes into the settings tab's
            // controls.
            BuildTabCheck();
            BuildTabCache();
            BuildTabOld();
            BuildTabSettings();
            // The home panel is added after the tabs. WinForms docks in reverse z-order, so the
            // panel takes the top strip first and the Fill-docked tabs get what remains.
            BuildHomePanel();
            // Only the home panel shows until the advanced button is used.
            tabs.Visible = false;

            ModernDialogChrome.Attach(this, "本地卷宗", "服务器文件的只读副本 · 不会上传服务器");
        }

        /// <summary>
        /// Invoked by both "cache current program" buttons. It stays null when the window is opened
        /// without a page to cache.
        /// </summary>
        private Action cacheCurrent;
        /// <summary>
        /// Builds the home panel from fixed coordinates scaled by S. It holds the path row with
        /// change and open buttons, the usage line, the auto-cache switch and a row of action
        /// buttons, and every handler ends by refreshing what it changed.
        /// </summary>
        private void BuildHomePanel()
        {
            homePanel = new Panel();
            homePanel.Dock = DockStyle.Top;
            homePanel.Height = (int)(216 * S);
            homePanel.BackColor = Color.White;
            Controls.Add(homePanel);

            Label title = new Label();
            title.Text = "本地卷宗";
            title.Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(15, 23, 42);
            title.SetBounds((int)(22 * S), (int)(12 * S), (int)(300 * S), (int)(30 * S));
            homePanel.Controls.Add(title);

            Label tag = new Label();
            tag.Text = "服务器文件的只读副本：本地新增/修改/删除都不会同步到服务器";
            tag.Font = new Font("Microsoft YaHei UI", 8.5f);
            tag.ForeColor = Color.FromArgb(100, 116, 139);
            tag.SetBounds((int)(24 * S), (int)(42 * S), (int)(640 * S), (int)(18 * S));
            homePanel.Controls.Add(tag);

            Label pathLbl = new Label();
            pathLbl.Text = "目录：";
            pathLbl.ForeColor = Color.FromArgb(71, 85, 105);
            pathLbl.SetBounds((int)(24 * S), (int)(72 * S), (int)(44 * S), (int)(22 * S));
            homePanel.Controls.Add(pathLbl);

            homePathLbl = new Label();
            homePathLbl.AutoEllipsis = true;
            homePathLbl.AutoSize = false;
            homePathLbl.Text = cfg.Root ?? "";
            homePathLbl.Font = new Font("Microsoft YaHei UI", 9.2f, FontStyle.Bold);
            homePathLbl.ForeColor = Color.FromArgb(30, 41, 59);
            homePathLbl.SetBounds((int)(68 * S), (int)(72 * S), (int)(500 * S), (int)(22 * S));
            homePanel.Controls.Add(homePathLbl);

            Button pickBtn = new Button();
            pickBtn.Text = "更改";
            pickBtn.SetBounds((int)(574 * S), (int)(68 * S), (int)(80 * S), (int)(28 * S));
            pickBtn.FlatStyle = FlatStyle.Flat;
            pickBtn.FlatAppearance.BorderColor = Color.FromArgb(37, 99, 235);
            pickBtn.BackColor = Color.White;
            pickBtn.ForeColor = Color.FromArgb(37, 99, 235);
            // The chosen folder must pass two safety checks before anything is written to cfg. A
            // rejection returns early and leaves the old root in place.
            pickBtn.Click += delegate(object sp, EventArgs se)
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                {
                    d.Description = "选择本地卷宗目录（选盘符根目录会自动建「律师办缓存」；不要选网络盘）";
                    string start = cfg.Root ?? "";
                    string bad; string reason;
                    // 当前目录如果已经是网络盘映射出来的（如 K:\律师办备份和资料），
                    // 不要再默认指向它；改为指向一个绝对本地的位置
                    if (string.IsNullOrEmpty(start) || PreviewCache.IsUnsafeCacheRoot(start, MappedRootForSafetyCheck(), out bad))
                    {
                        start = PreviewCache.SuggestSafeCacheRoot();
                    }
                    d.SelectedPath = start;
                    // Cancelling returns before any check, so cfg stays as it was.
                    if (d.ShowDialog(this) != DialogResult.OK) return;

                    // 1) 先校验用户选的原始路径，挡掉网络盘
                    if (PreviewCache.IsUnsafeCacheRoot(d.SelectedPath, MappedRootForSafetyCheck(), out reason))
                    {
                        AppInfo.Log("local dossier root REJECTED (unsafe): " + d.SelectedPath + " -> " + reason);
                        ShowUnsafeRootMessage(reason);
                        return;
                    }
                    // 2) 选盘符根目录也合法：自动加「律师办缓存」子文件夹
                    string resolved = PreviewCache.ResolveCacheRoot(d.SelectedPath);
                    // 3) 再校验最终路径（防止被 MappedRootRedirect 改写成网络盘）
                    if (string.IsNullOrEmpty(resolved) || PreviewCache.IsUnsafeCacheRoot(resolved, MappedRootForSafetyCheck(), out reason))
                    {
                        if (!string.IsNullOrEmpty(resolved))
                        {
                            AppInfo.Log("local dossier root REJECTED (resolved): " + resolved + " -> " + reason);
                            ShowUnsafeRootMessage(reason);
                        }
                        return;
                    }

                    // moved is true only when an earlier root existed and differs from the new
                    // one. The comparison ignores case and trailing backslashes, so "D:\Cache\"
                    // and "d:\cache" count as the same folder and no notice appears.
                    bool moved = !string.IsNullOrEmpty(cfg.Root)
                        && !string.Equals(cfg.Root.TrimEnd('\\'), resolved.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                    // Picking a folder here also switches the feature on and marks the root as
                    // configured, and it saves immediately with no separate save step.
                    cfg.Root = resolved;
                    cfg.RootConfigured = true;
                    cfg.Enabled = true;
                    cfg.Save();
                    if (moved)
                    {
                        MessageBox.Show(
                            "已保存。\n新的缓存会写到：\n" + resolved + "\n\n（旧目录里的文件不会自动搬移，需要的话请手动移动）",
                            "律师办");
                    }
                    // Shows the new path and its usage. Files in the previous folder stay where
                    // they were.
                    RefreshHome();
                }
            };
            homePanel.Controls.Add(pickBtn);

            Button openBtn = new Button();
            openBtn.Text = "打开";
            openBtn.SetBounds((int)(662 * S), (int)(68 * S), (int)(80 * S), (int)(28 * S));
            openBtn.FlatStyle = FlatStyle.Flat;
            openBtn.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            openBtn.BackColor = Color.White;
            openBtn.ForeColor = Color.FromArgb(71, 85, 105);
            openBtn.Click += delegate
            {
                // The folder is created first so explorer opens an existing directory even for a
                // fresh root. Any failure is ignored.
                try { Directory.CreateDirectory(cfg.Root); Process.Start("explorer.exe", "\"" + cfg.Root + "\""); } catch { }
            };
            homePanel.Controls.Add(openBtn);

            homeUsageLbl = new Label();
            homeUsageLbl.Text = "已用 —";
            homeUsageLbl.Font = new Font("Microsoft YaHei UI", 8.8f);
            homeUsageLbl.ForeColor = Color.FromArgb(100, 116, 139);
            homeUsageLbl.SetBounds((int)(24 * S), (int)(100 * S), (int)(700 * S), (int)(18 * S));
            homePanel.Controls.Add(homeUsageLbl);

            homeAutoCache = new CheckBox();
            homeAutoCache.Text = "预览文件时自动存一份到本地（只读副本）";
            homeAutoCache.AutoSize = true;
            homeAutoCache.Font = new Font("Microsoft YaHei UI", 9.2f);
            homeAutoCache.ForeColor = Color.FromArgb(30, 41, 59);
            homeAutoCache.SetBounds((int)(24 * S), (int)(124 * S), (int)(520 * S), (int)(24 * S));
            // Each toggle is written to config and saved at once. The guard skips the save when
            // RefreshHome is the one setting the box.
            homeAutoCache.CheckedChanged += delegate
            {
                if (homeRefreshing) return;
                cfg.AutoCache = homeAutoCache.Checked;
                cfg.Save();
                AppInfo.Log("local dossier auto cache -> " + cfg.AutoCache);
            };
            homePanel.Controls.Add(homeAutoCache);

            Button curBtn = new Button();
            curBtn.Text = "缓存当前程序";
            curBtn.SetBounds((int)(24 * S), (int)(158 * S), (int)(126 * S), (int)(32 * S));
            curBtn.FlatStyle = FlatStyle.Flat;
            curBtn.FlatAppearance.BorderColor = Color.FromArgb(37, 99, 235);
            curBtn.BackColor = Color.FromArgb(37, 99, 235);
            curBtn.ForeColor = Color.White;
            curBtn.Click += delegate
            {
                // Without an injected action the button only explains that a page must be open
                // first.
                if (cacheCurrent != null) { cacheCurrent(); return; }
                MessageBox.Show("请先在客户端里打开一个程序 / 合同 / 客户页面。", "律师办");
            };
            homePanel.Controls.Add(curBtn);

            Button cleanBtn = new Button();
            cleanBtn.Text = "清理旧版本";
            cleanBtn.SetBounds((int)(160 * S), (int)(158 * S), (int)(112 * S), (int)(32 * S));
            cleanBtn.FlatStyle = FlatStyle.Flat;
            cleanBtn.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            cleanBtn.BackColor = Color.White;
            cleanBtn.ForeColor = Color.FromArgb(71, 85, 105);
            cleanBtn.Click += delegate
            {
                // Deletes old versions older than the configured day count, then reloads the old
                // list and the usage line so both reflect the result.
                MirrorService.CleanOld(cfg, cfg.KeepOldDays);
                LoadOldList();
                RefreshHome();
                MessageBox.Show("已清理超过 " + cfg.KeepOldDays + " 天的旧版本。", "律师办");
            };
            homePanel.Controls.Add(cleanBtn);

            Button clearBtn = new Button();
            clearBtn.Text = "清空全部";
            clearBtn.SetBounds((int)(282 * S), (int)(158 * S), (int)(100 * S), (int)(32 * S));
            clearBtn.FlatStyle = FlatStyle.Flat;
            clearBtn.FlatAppearance.BorderColor = Color.FromArgb(254, 202, 202);
            clearBtn.BackColor = Color.White;
            clearBtn.ForeColor = Color.FromArgb(185, 28, 28);
            // Empties the root after confirmation but keeps the root folder itself.
            clearBtn.Click += delegate
            {
                if (MessageBox.Show("清空本地卷宗？\n\n只会删除本地副本，服务器上的文件不受影响。", "律师办",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                try
                {
                    // Each subfolder and file is deleted in its own try. A locked item is skipped
                    // and the rest are still removed.
                    if (Directory.Exists(cfg.Root))
                    {
                        foreach (string d in Directory.GetDirectories(cfg.Root))
                        {
                            try { Directory.Delete(d, true); } catch { }
                        }
                        foreach (string f in Directory.GetFiles(cfg.Root))
                        {
                            try { File.Delete(f); } catch { }
                        }
                    }
                }
                catch (Exception ex) { AppInfo.Log("clear all failed " + ex.Message); }
                // 清掉 .meta 索引（整案缓存是按 .meta 记录的，光删 .dat 会搜到一堆残留）
                PreviewCache.ClearAllMeta(AppInfo.DataDir);
                LoadOldList();
                RefreshHome();
            };
            homePanel.Controls.Add(clearBtn);

            Button delBtn = new Button();
            delBtn.Text = "删除…";
            delBtn.SetBounds((int)(392 * S), (int)(158 * S), (int)(90 * S), (int)(32 * S));
            delBtn.FlatStyle = FlatStyle.Flat;
            delBtn.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            delBtn.BackColor = Color.White;
            delBtn.ForeColor = Color.FromArgb(71, 85, 105);
            delBtn.Click += delegate
            {
                ShowCacheDeleteDialog();
            };
            homePanel.Controls.Add(delBtn);

            Label note = new Label();
            note.Text = "ⓘ 这个目录只是服务器文件的副本，本地改了或删了都不会影响服务器。";
            note.Font = new Font("Microsoft YaHei UI", 8.5f);
            note.ForeColor = Color.FromArgb(100, 116, 139);
            note.SetBounds((int)(24 * S), (int)(196 * S), (int)(640 * S), (int)(18 * S));
            homePanel.Controls.Add(note);

            homeAdvancedBtn = new Button();
            homeAdvancedBtn.Text = "▸ 高级设置";
            homeAdvancedBtn.SetBounds((int)(742 * S), (int)(158 * S), (int)(128 * S), (int)(32 * S));
            homeAdvancedBtn.FlatStyle = FlatStyle.Flat;
            homeAdvancedBtn.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            homeAdvancedBtn.BackColor = Color.White;
            homeAdvancedBtn.ForeColor = Color.FromArgb(71, 85, 105);
            homeAdvancedBtn.Click += delegate { ToggleAdvanced(); };
            homePanel.Controls.Add(homeAdvancedBtn);
        }

        /// <summary>
        /// Flips the advanced tabs on and off. The minimum size is raised before growing and
        /// lowered before shrinking, so Height is never clamped by a stale MinimumSize.
        /// </summary>
        private void ToggleAdvanced()
        {
            advancedShown = !advancedShown;
            tabs.Visible = advancedShown;
            homeAdvancedBtn.Text = advancedShown ? "▾ 收起高级设置" : "▸ 高级设置";
            if (advancedShown)
            {
                MinimumSize = new Size((int)(780 * S), (int)(520 * S));
                Height = (int)(760 * S);
                tabs.BringToFront();
            }
            else
            {
                MinimumSize = new Size((int)(780 * S), (int)(260 * S));
                Height = (int)(300 * S);
            }
        }

        /// <summary>
        /// Copies config values into the home and settings controls under the homeRefreshing guard,
        /// then totals the files under the root and reads the drive's free space into the usage
        /// line. Each stage swallows its own errors, so one failure does not blank the others.
        /// </summary>
        private void RefreshHome()
        {
            homeRefreshing = true;
            try
            {
                homePathLbl.Text = cfg.Root ?? "";
                homeAutoCache.Checked = cfg.AutoCache;
                chkEnabled.Checked = cfg.Enabled;
                txtRoot.Text = cfg.Root ?? "";
                chkAutoCheck.Checked = cfg.CheckMode == "auto";
            }
            catch { }
            finally { homeRefreshing = false; }

            // 占用统计
            long bytes = 0; int count = 0;
            try
            {
                if (Directory.Exists(cfg.Root))
                {
                    // Walks every file below the root, which includes the old-version and temp
                    // folders because both paths are built from cfg.Root. Unreadable files are
                    // neither sized nor counted.
                    foreach (string f in Directory.GetFiles(cfg.Root, "*", SearchOption.AllDirectories))
                    {
                        try { bytes += new FileInfo(f).Length; count++; }
                        catch { }
                    }
                }
            }
            catch { }

            // 本机可用空间
            string freeStr = "";
            try
            {
                // For example "D:\Cache" gives "D:\". A relative or empty root gives an empty
                // string, and the free-space part is then left out.
                string drv = Path.GetPathRoot(cfg.Root ?? "");
                if (!string.IsNullOrEmpty(drv))
                {
                    DriveInfo di = new DriveInfo(drv);
                    if (di.IsReady)
                    {
                        freeStr = " · 磁盘可用 " + PreviewCache.FormatBytes(di.AvailableFreeSpace) +
                            " / 共 " + PreviewCache.FormatBytes(di.TotalSize);
                    }
                }
            }
            catch { freeStr = ""; }

            // Reads as the size, then the file count, then the free-space text when the drive was
            // ready. A missing root shows zero bytes and zero files.
            homeUsageLbl.Text = "已用 " + PreviewCache.FormatBytes(bytes) + " · " + count + " 个文件" + freeStr;
        }

        /// <summary>用户选了网络盘/临时目录后给出的拦截提示。</summary>
        private void ShowUnsafeRootMessage(string reason)
        {
            // A non-empty suggestion has the folder name appended directly, with no separator
            // added. An empty suggestion falls back to the fixed D: example.
            string hint = PreviewCache.SuggestSafeCacheRoot();
            string msg =
                "不能把缓存目录放在这里\n\n" +
                "你选的是网络盘（律所云盘映射出来的盘符）：\n" + reason + "\n\n" +
                "缓存目录必须是您自己电脑上的本地文件夹，\n" +
                "否则缓存文件会直接写进服务器，把服务器上的卷宗弄乱。\n\n" +
                "建议选：" + (string.IsNullOrEmpty(hint) ? "D:\\律师办缓存" : (hint + "律师办缓存"));
            // A failure to show the box is swallowed, so the calling click handler still returns
            // normally.
            try { MessageBox.Show(msg, "律师办", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            catch { }
        }

        /// <summary>把「映射盘符」写成「真实网络路径」，用于判断当前本地目录是否是网络盘的一部分。</summary>
        private string MappedRootForSafetyCheck()
        {
            // Returns the trimmed contents of local-root.txt in the data folder, or "" when the
            // file is absent or unreadable. Every root check in this window passes this value as
            // the mapped root.
            try
            {
                string txt = Path.Combine(AppInfo.DataDir, "local-root.txt");
                if (File.Exists(txt)) return File.ReadAllText(txt).Trim();
            }
            catch { }
            return "";
        }

        /// <summary>删除本地副本：文件树 + 从服务器恢复。</summary>
        private void ShowCacheDeleteDialog()
        {
            // Builds a fresh modal dialog on each call and disposes it after ShowDialog returns.
            // Its tree mirrors the disk and is rebuilt after every delete.
            Form dlg = new Form();
            dlg.Text = "删除本地副本";
            dlg.Width = (int)(760 * S); dlg.Height = (int)(600 * S);
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.Font = new Font("Microsoft YaHei UI", 9f);
            dlg.BackColor = Color.White;
            dlg.ShowInTaskbar = false;

            Label hint = new Label();
            hint.Text = "勾选要删除的文件 / 文件夹（勾文件夹 = 删整个分支）。只删本地副本，服务器文件不受影响。";
            hint.ForeColor = Color.FromArgb(100, 116, 139);
            hint.SetBounds((int)(14 * S), (int)(10 * S), (int)(720 * S), (int)(20 * S));
            dlg.Controls.Add(hint);

            TreeView treeView = new TreeView();
            treeView.CheckBoxes = true;
            treeView.Dock = DockStyle.Fill;
            treeView.HideSelection = false;
            treeView.Font = new Font("Microsoft YaHei UI", 9f);
            dlg.Controls.Add(treeView);
            // The Fill-docked tree is moved to the front of the z-order, and SetChildIndex(0)
            // repeats this before showing. It is therefore docked last and fills the space above
            // the bottom panel instead of running under it.
            treeView.BringToFront();

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = (int)(56 * S);
            dlg.Controls.Add(bottom);

            Button all = new Button();
            all.Text = "全选";
            all.SetBounds((int)(14 * S), (int)(12 * S), (int)(80 * S), (int)(32 * S));
            // Checks only the top-level node. Because CollectChecked stops at a checked node, this
            // collects cfg.Root itself as the single target.
            all.Click += delegate { foreach (TreeNode n in treeView.Nodes) n.Checked = true; };
            bottom.Controls.Add(all);

            Button restoreBtn = new Button();
            restoreBtn.Text = "恢复选中";
            restoreBtn.SetBounds((int)(104 * S), (int)(12 * S), (int)(110 * S), (int)(32 * S));
            restoreBtn.FlatStyle = FlatStyle.Flat;
            restoreBtn.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            restoreBtn.Click += async delegate { await RestoreSelected(treeView, restoreBtn); };
            bottom.Controls.Add(restoreBtn);

            Button restoreLastBtn = new Button();
            restoreLastBtn.Text = "恢复刚删除的";
            // Enabled from lastDeleted, which outlives the dialog, so a delete made in an earlier
            // opening can still be undone.
            restoreLastBtn.Enabled = lastDeleted.Count > 0;
            restoreLastBtn.SetBounds((int)(222 * S), (int)(12 * S), (int)(120 * S), (int)(32 * S));
            restoreLastBtn.FlatStyle = FlatStyle.Flat;
            restoreLastBtn.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            restoreLastBtn.Click += async delegate
            {
                // The list is taken and cleared before the restore awaits, whatever the outcome, so
                // undo can be used only once and a delete made meanwhile keeps its own undo list.
                List<string> undo = new List<string>(lastDeleted);
                lastDeleted.Clear();
                await RestorePaths(undo, restoreLastBtn);
                restoreLastBtn.Enabled = lastDeleted.Count > 0;
            };
            bottom.Controls.Add(restoreLastBtn);

            Button deleteBtn = new Button();
            deleteBtn.Text = "删除选中";
            deleteBtn.SetBounds((int)(350 * S), (int)(12 * S), (int)(110 * S), (int)(32 * S));
            deleteBtn.FlatStyle = FlatStyle.Flat;
            deleteBtn.FlatAppearance.BorderColor = Color.FromArgb(254, 202, 202);
            deleteBtn.BackColor = Color.White;
            deleteBtn.ForeColor = Color.FromArgb(185, 28, 28);
            deleteBtn.Click += delegate
            {
                // Each branch contributes its highest checked node, so a checked folder is one
                // target no matter how many children are also checked.
                List<string> targets = new List<string>();
                foreach (TreeNode root in treeView.Nodes) CollectChecked(root, targets);
                if (targets.Count == 0) { MessageBox.Show("先勾选要删除的文件或文件夹。", "律师办"); return; }
                if (MessageBox.Show("删除选中的 " + targets.Count + " 项本地副本？\n\n只删本地副本，服务器文件不受影响。\n删错了可以点「恢复刚删除的」从服务器重新拉。", "律师办", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                int removed = 0, failed = 0;
                List<string> deletedThisTime = new List<string>();
                foreach (string t in targets)
                {
                    try
                    {
                        // A folder's files are listed before it is deleted, so lastDeleted holds
                        // individual file paths that restore can fetch back one by one. The meta
                        // cleanup gets true for a folder and false for a single file.
                        if (Directory.Exists(t))
                        {
                            string[] files = Directory.GetFiles(t, "*", SearchOption.AllDirectories);
                            for (int i = 0; i < files.Length; i++) deletedThisTime.Add(files[i]);
                            Directory.Delete(t, true);
                            PreviewCache.DeleteMetaByPath(AppInfo.DataDir, t, true);
                            removed++;
                        }
                        else if (File.Exists(t))
                        {
                            deletedThisTime.Add(t);
                            File.Delete(t);
                            PreviewCache.DeleteMetaByPath(AppInfo.DataDir, t, false);
                            removed++;
                        }
                    }
                    catch (Exception ex) { failed++; AppInfo.Log("delete cache FAILED " + t + " : " + ex.Message); }
                }
                // The undo list is replaced, not extended: only the most recent delete can be
                // undone.
                lastDeleted.Clear();
                lastDeleted.AddRange(deletedThisTime);
                restoreLastBtn.Enabled = lastDeleted.Count > 0;
                RefreshHome();
                LoadOldList();
                // The tree is rebuilt from disk so removed items disappear and checks are cleared.
                LoadDeleteTree(treeView);
                MessageBox.Show("已删除 " + removed + " 项" + (failed > 0 ? ("，失败 " + failed + " 项（可能文件正被占用）") : "") + "。\n\n服务器文件不受影响。", "律师办");
            };
            bottom.Controls.Add(deleteBtn);

            Button close = new Button();
            close.Text = "关闭";
            close.SetBounds((int)(650 * S), (int)(12 * S), (int)(90 * S), (int)(32 * S));
            close.FlatStyle = FlatStyle.Flat;
            close.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            close.Click += delegate { dlg.Close(); };
            bottom.Controls.Add(close);

            LoadDeleteTree(treeView);
            dlg.Controls.SetChildIndex(treeView, 0);
            dlg.ShowDialog(this);
            dlg.Dispose();
        }

        /// <summary>
        /// Rebuilds the tree from disk as a single top node tagged with cfg.Root, with children
        /// added by AddDirNodes. A missing root leaves the tree empty. The finally always pairs
        /// BeginUpdate with EndUpdate, even on the early return.
        /// </summary>
        private void LoadDeleteTree(TreeView tree)
        {
            tree.BeginUpdate();
            try
            {
                tree.Nodes.Clear();
                if (!Directory.Exists(cfg.Root)) return;
                TreeNode root = new TreeNode("本地卷宗（" + cfg.Root + "）");
                root.Tag = cfg.Root;
                tree.Nodes.Add(root);
                int count = 0;
                AddDirNodes(root, cfg.Root, 0, ref count);
                root.Expand();
            }
            catch (Exception ex) { AppInfo.Log("load delete tree FAILED " + ex.Message); }
            finally { tree.EndUpdate(); }
        }

        /// <summary>
        /// Adds nodes depth-first, folders before files, each tagged with its full path, and shares
        /// count across the recursion through ref. count++ &gt; 3000 tests the old value, so at
        /// most 3001 nodes go below the top node. A call at depth 11 returns at once, so nodes
        /// reach at most 11 levels down. An unreadable folder just stops its own branch.
        /// </summary>
        private static void AddDirNodes(TreeNode parent, string dir, int depth, ref int count)
        {
            if (count > 3000 || depth > 10) return; // 防止海量节点卡死
            try
            {
                foreach (string d in Directory.GetDirectories(dir))
                {
                    if (count++ > 3000) return;
                    TreeNode n = new TreeNode(Path.GetFileName(d));
                    n.Tag = d;
                    parent.Nodes.Add(n);
                    AddDirNodes(n, d, depth + 1, ref count);
                }
                foreach (string f in Directory.GetFiles(dir))
                {
                    if (count++ > 3000) return;
                    // A length that cannot be read shows as zero rather than dropping the node.
                    long len = 0;
                    try { len = new FileInfo(f).Length; }
                    catch { }
                    TreeNode n = new TreeNode(Path.GetFileName(f) + "   (" + PreviewCache.FormatBytes(len) + ")");
                    n.Tag = f;
                    parent.Nodes.Add(n);
                }
            }
            catch { }
        }

        /// <summary>
        /// A checked node contributes its tag and hides its children. An unchecked node is
        /// descended into. Empty tags are skipped.
        /// </summary>
        private static void CollectChecked(TreeNode node, List<string> targets)
        {
            try
            {
                if (node.Checked)
                {
                    string tag = Convert.ToString(node.Tag) ?? "";
                    if (tag.Length > 0) targets.Add(tag);
                    return; // 勾了文件夹 = 整个文件夹，不再进子节点
                }
                foreach (TreeNode child in node.Nodes) CollectChecked(child, targets);
            }
            catch { }
        }

        /// <summary>只收集「被勾选的文件」（用于恢复）：勾了文件夹就收集其全部文件。</summary>
        private void CollectCheckedFiles(TreeNode node, List<string> files)
        {
            try
            {
                string tag = Convert.ToString(node.Tag) ?? "";
                if (node.Checked && tag.Length > 0)
                {
                    // Only paths that exist on disk are collected, and a folder expands to all
                    // files below it. Restoring a selection therefore fetches again copies that
                    // are still present, while deleted files come back through lastDeleted.
                    if (Directory.Exists(tag))
                    {
                        string[] all = Directory.GetFiles(tag, "*", SearchOption.AllDirectories);
                        for (int i = 0; i < all.Length; i++) files.Add(all[i]);
                        return;
                    }
                    if (File.Exists(tag)) files.Add(tag);
                    return;
                }
                foreach (TreeNode child in node.Nodes) CollectCheckedFiles(child, files);
            }
            catch { }
        }

        /// <summary>
        /// Collects checked files from every top node and hands them to RestorePaths. An empty
        /// selection only shows a hint.
        /// </summary>
        private async System.Threading.Tasks.Task RestoreSelected(TreeView tree, Button button)
        {
            List<string> files = new List<string>();
            foreach (TreeNode root in tree.Nodes) CollectCheckedFiles(root, files);
            if (files.Count == 0) { MessageBox.Show("先勾选要恢复的文件或文件夹。", "律师办"); return; }
            await RestorePaths(files, button);
        }

        /// <summary>
        /// The restore delegate is checked before the list length, so even an empty undo list shows
        /// the hint when no delegate exists. Files are restored one at a time. The button stays
        /// disabled meanwhile and regains its earlier state in the finally. A thrown exception
        /// counts as one failure and moves on.
        /// </summary>
        private async System.Threading.Tasks.Task RestorePaths(List<string> files, Button button)
        {
            if (restore == null)
            {
                MessageBox.Show("请先在客户端里打开一个页面（任意标签页），再从服务器恢复。", "律师办");
                return;
            }
            if (files.Count == 0) return;
            bool oldEnabled = button.Enabled; button.Enabled = false;
            int ok = 0, fail = 0;
            try
            {
                foreach (string file in files)
                {
                    try { if (await restore(file)) ok++; else fail++; }
                    catch (Exception ex) { fail++; AppInfo.Log("restore cache FAILED " + file + " : " + ex.Message); }
                }
            }
            finally { button.Enabled = oldEnabled; }
            // The usage line is refreshed before the summary, because restored files change the
            // totals.
            RefreshHome();
            MessageBox.Show("已从服务器恢复 " + ok + " 个文件" + (fail > 0 ? ("，失败 " + fail + " 个。") : "。"), "律师办");
        }

        // ==================== Tab：一致性检查 ====================

        private List<DiffRow> diffs = new List<DiffRow>();

        /// <summary>
        /// Builds the check tab: a top bar with the hint and the start button, and a split with the
        /// diff list and action buttons on the left and two stacked WebView2 previews on the right.
        /// </summary>
        private void BuildTabCheck()
        {
            TabPage p = new TabPage("一致性检查");
            p.BackColor = Color.White;

            Panel top = new Panel { Dock = DockStyle.Top, Height = (int)(44 * S) };
            diffHint = new Label { Dock = DockStyle.Fill, Text = "  尚未检查", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(71, 85, 105) };
            top.Controls.Add(diffHint);

            btnRescan = new Button { Text = "开始检查", Dock = DockStyle.Right, Width = (int)(110 * S) };
            btnRescan.Click += async delegate { await RunCheck(); };
            top.Controls.Add(btnRescan);
            p.Controls.Add(top);

            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = (int)(520 * S) };

            diffList = new ListView();
            diffList.Dock = DockStyle.Fill;
            diffList.View = View.Details;
            diffList.FullRowSelect = true;
            diffList.CheckBoxes = true;
            diffList.GridLines = false;
            diffList.Columns.Add("状态", (int)(70 * S), HorizontalAlignment.Left);
            diffList.Columns.Add("案件/程序", (int)(150 * S));
            diffList.Columns.Add("文件", (int)(230 * S));
            diffList.Columns.Add("服务器", (int)(90 * S), HorizontalAlignment.Right);
            diffList.Columns.Add("本地", (int)(90 * S), HorizontalAlignment.Right);
            // Every selection change reloads both previews for the first selected row.
            diffList.SelectedIndexChanged += delegate { ShowPreview(); };
            split.Panel1.Controls.Add(diffList);

            Panel btns = new Panel { Dock = DockStyle.Bottom, Height = (int)(46 * S) };
            btnOverwrite = new Button { Text = "覆盖下载选中", Dock = DockStyle.Right, Width = (int)(130 * S), BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnOverwrite.Click += async delegate { await OverwriteSelected(); };
            btnOpenLocal = new Button { Text = "打开本地", Dock = DockStyle.Right, Width = (int)(100 * S) };
            btnOpenLocal.Click += delegate { OpenSelected(false); };
            btnOpenServer = new Button { Text = "打开服务器版", Dock = DockStyle.Right, Width = (int)(120 * S) };
            btnOpenServer.Click += delegate { OpenSelected(true); };
            // Right-docked controls are placed in reverse z-order, so the last one added ends up
            // rightmost. The visible order runs overwrite, open server version, open local.
            btns.Controls.Add(btnOverwrite);
            btns.Controls.Add(btnOpenServer);
            btns.Controls.Add(btnOpenLocal);
            split.Panel1.Controls.Add(btns);

            Panel right = new Panel { Dock = DockStyle.Fill };
            pvLocalTitle = new Label { Dock = DockStyle.Top, Height = (int)(24 * S), Text = "本地版：—", ForeColor = Color.FromArgb(71, 85, 105) };
            pvServerTitle = new Label { Dock = DockStyle.Top, Height = (int)(24 * S), Text = "服务器版：—", ForeColor = Color.FromArgb(71, 85, 105) };
            SplitContainer previewSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            pvLocal = new WebView2 { Dock = DockStyle.Fill };
            pvServer = new WebView2 { Dock = DockStyle.Fill };
            previewSplit.Panel1.Controls.Add(pvLocal);
            previewSplit.Panel2.Controls.Add(pvServer);
            // previewSplit is added first, so it is docked last and fills what the two Top-docked
            // titles leave. The local title, added last, sits on top.
            right.Controls.Add(previewSplit);
            right.Controls.Add(pvServerTitle);
            right.Controls.Add(pvLocalTitle);
            split.Panel2.Controls.Add(right);

            p.Controls.Add(split);
            // Moving the split to the front makes it dock after the top bar, so the bar is not
            // covered.
            split.BringToFront();
            tabs.TabPages.Add(p);
        }

        /// <summary>
        /// Guards run in order: feature enabled, fetch delegate present, recent cases found. It
        /// then queries files_by_procs with a comma list, so ids 3, 15 and 27 become
        /// "?ids=3,15,27". diffs is replaced only when the reply parses, so a failed check keeps
        /// the previous rows on screen.
        /// </summary>
        private async System.Threading.Tasks.Task RunCheck()
        {
            if (!cfg.Enabled)
            {
                MessageBox.Show("本地卷宗副本未启用：展开「▸ 高级设置」→ 设置 → 勾选启用。", "律师办");
                return;
            }
            if (fetchJson == null)
            {
                MessageBox.Show("当前没有可用的页面（请在主窗口打开一个标签后再试）。", "律师办");
                return;
            }
            List<int> ids = VisitStore.Recent(cfg.FocusDays);
            if (ids.Count == 0)
            {
                // With no recent cases the displayed list is cleared and nothing is fetched.
                diffHint.Text = "  最近 " + cfg.FocusDays + " 天没有在客户端打开过案件，无需检查。";
                diffList.Items.Clear();
                return;
            }
            diffHint.Text = "  正在检查 " + ids.Count + " 个最近关注的案件…";

            string json;
            try
            {
                string idList = string.Join(",", ids.ConvertAll(delegate(int x) { return x.ToString(); }).ToArray());
                json = await fetchJson("/api/desktop/files_by_procs?ids=" + idList);
            }
            catch (Exception ex)
            {
                diffHint.Text = "  检查失败：" + ex.Message;
                return;
            }

            List<DiffRow> built = BuildDiffs(json);
            if (built == null) { diffHint.Text = "  检查失败：服务器返回的数据无法识别（可能未登录或网络中断）"; return; }
            diffs = built;
            FillDiffList();

            // Counts rows with a status, which equals the number of rows FillDiffList shows.
            int changed = diffs.FindAll(delegate(DiffRow d) { return d.Status != ""; }).Count;
            diffHint.Text = "  关注 " + ids.Count + " 个案件，发现 " + changed + " 处差异（最近 " + cfg.FocusDays + " 天）";
        }

        // null when the reply can't be read (an error text, a login page, a missing key), so a failed
        // fetch is never shown as "no differences".
        private List<DiffRow> BuildDiffs(string json)
        {
            List<DiffRow> list = new List<DiffRow>();
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> res = ser.Deserialize<Dictionary<string, object>>(json);
                object pv;
                if (!res.TryGetValue("procs", out pv)) return null;
                Dictionary<string, object> procs = pv as Dictionary<string, object>;
                if (procs == null) return null;

                // The expected reply is {"procs": {key: {"name", "files": [...]}}}, each file
                // carrying rel, path, size and mtime in seconds. A missing key makes the
                // dictionary indexer throw, and the catch then turns the whole reply into null.
                // Entries that are not objects are skipped.
                foreach (KeyValuePair<string, object> kv in procs)
                {
                    Dictionary<string, object> proc = kv.Value as Dictionary<string, object>;
                    if (proc == null) continue;
                    string procName = Convert.ToString(proc["name"]);
                    object av;
                    proc.TryGetValue("files", out av);
                    foreach (object it in MirrorService.AsItems(av))
                    {
                        Dictionary<string, object> f = it as Dictionary<string, object>;
                        if (f == null) continue;
                        string rel = Convert.ToString(f["rel"]);
                        string srvPath = Convert.ToString(f["path"]);
                        long serverSize = Convert.ToInt64(f["size"]);
                        long serverTime = Convert.ToInt64(f["mtime"]);
                        // The local copy's path is derived from the server path; Url uses the same
                        // path escaped as a query value.
                        string mirrorPath = MirrorService.MirrorPathFromRel(cfg, srvPath);
                        DiffRow row = new DiffRow
                        {
                            ProcName = procName,
                            Rel = rel,
                            MirrorPath = mirrorPath,
                            ServerSize = serverSize,
                            ServerTime = FromUnix(serverTime),
                            Url = "/download_file?path=" + Uri.EscapeDataString(srvPath),
                            Status = ""
                        };

                        // A missing local file gives "缺失". A size difference gives "有更新". With
                        // equal sizes, "有更新" appears only when the local write time is more than a
                        // minute before the server's: server 10:00:30 with local 09:59:45 counts
                        // as consistent, local 09:58:00 does not. A newer local file of equal size
                        // is never flagged.
                        if (!File.Exists(mirrorPath))
                        {
                            row.Status = "缺失";
                        }
                        else
                        {
                            FileInfo fi = new FileInfo(mirrorPath);
                            row.LocalSize = fi.Length;
                            row.LocalTime = fi.LastWriteTime;
                            if (fi.Length != serverSize)
                            {
                                row.Status = "有更新";
                            }
                            else if (fi.LastWriteTime < row.ServerTime.AddMinutes(-1))
                            {
                                row.Status = "有更新";
                            }
                        }
                        list.Add(row);
                    }
                }
            }
            catch { return null; }
            return list;
        }

        /// <summary>
        /// Treats the value as seconds since the Unix epoch in UTC and converts the result to local
        /// time, so 0 gives the epoch shifted to the local zone.
        /// </summary>
        private static DateTime FromUnix(long sec)
        {
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dt = dt.AddSeconds(sec);
            return dt.ToLocalTime();
        }

        /// <summary>
        /// Lists only rows with a status, checked by default so an overwrite covers all of them
        /// unless unchecked; missing files are red and updated ones amber. With no differences a
        /// single green row appears. It has no Tag, so preview and overwrite skip it because Tag as
        /// DiffRow is null.
        /// </summary>
        private void FillDiffList()
        {
            diffList.Items.Clear();
            List<DiffRow> shown = diffs.FindAll(delegate(DiffRow d) { return d.Status != ""; });
            foreach (DiffRow d in shown)
            {
                ListViewItem it = new ListViewItem(d.Status);
                it.SubItems.Add(d.ProcName);
                it.SubItems.Add(d.Rel);
                it.SubItems.Add(FmtSize(d.ServerSize));
                // LocalSize stays 0 for a missing file and is 0 for an empty one; both show a
                // dash.
                it.SubItems.Add(d.LocalSize > 0 ? FmtSize(d.LocalSize) : "—");
                it.Tag = d;
                it.Checked = true;
                if (d.Status == "缺失") it.ForeColor = Color.FromArgb(185, 28, 28);
                else it.ForeColor = Color.FromArgb(180, 83, 9);
                diffList.Items.Add(it);
            }
            if (shown.Count == 0)
            {
                ListViewItem ok = new ListViewItem("一致");
                ok.SubItems.Add("最近关注的案件");
                ok.SubItems.Add("全部文件与服务器一致");
                ok.ForeColor = Color.FromArgb(22, 163, 74);
                diffList.Items.Add(ok);
            }
        }

        /// <summary>
        /// Uses the first selected row. The local pane loads straight from disk and the server pane
        /// from a downloaded temp copy. Neither load is awaited, so the selection handler returns
        /// at once.
        /// </summary>
        private void ShowPreview()
        {
            if (diffList.SelectedItems.Count == 0) return;
            DiffRow row = diffList.SelectedItems[0].Tag as DiffRow;
            if (row == null) return;

            pvLocalTitle.Text = "本地版：" + (File.Exists(row.MirrorPath) ? row.MirrorPath : "（本地没有）");
            pvServerTitle.Text = "服务器版：" + row.Rel;

            if (File.Exists(row.MirrorPath)) LoadInto(pvLocal, row.MirrorPath);
            else { try { pvLocal.NavigateToString("<html><body style='font-family:sans-serif;color:#94a3b8;padding:20px'>本地没有这个文件</body></html>"); } catch { } }

            LoadServerPreview(row);
        }

        /// <summary>
        /// The temp name is a 32-digit hex GUID plus the server file's extension, so "x.docx"
        /// becomes "&lt;guid&gt;.docx". The extension keeps the file type for the preview. Each
        /// preview writes a new file into the temp folder, and any error leaves the pane as it was.
        /// </summary>
        private async System.Threading.Tasks.Task LoadServerPreview(DiffRow row)
        {
            try
            {
                string tempDir = Path.Combine(cfg.Root, MirrorService.TempFolderName);
                Directory.CreateDirectory(tempDir);
                string tempFile = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + Path.GetExtension(row.Rel));
                bool ok = download != null && await download(row.Url, tempFile);
                if (ok && File.Exists(tempFile)) await LoadInto(pvServer, tempFile);
                else { try { pvServer.NavigateToString("<html><body style='font-family:sans-serif;color:#94a3b8;padding:20px'>服务器版本预览失败（可点「打开服务器版」）</body></html>"); } catch { } }
            }
            catch { }
        }

        private async System.Threading.Tasks.Task LoadInto(WebView2 wv, string path)
        {
            try
            {
                // Preview needs a ready CoreWebView2. If it is still null once the init has been
                // awaited, a placeholder page is shown instead of navigating.
                if (wv.CoreWebView2 == null && env != null) { try { await wv.EnsureCoreWebView2Async(env); } catch { } }
                if (wv.CoreWebView2 == null) { try { wv.NavigateToString("<html><body style='font-family:sans-serif;color:#94a3b8;padding:20px'>预览不可用（WebView2 环境未就绪）</body></html>"); } catch { } return; }
                wv.Source = new Uri("file:///" + path.Replace("\\", "/"));
            }
            catch { }
        }

        /// <summary>
        /// Takes checked rows that have a status and handles them one after another. Each current
        /// local file goes to the old-version folder, its directory is ensured and the server copy
        /// is downloaded onto the same path. Exceptions and false results both count as failures.
        /// The check then runs again so the list shows what remains.
        /// </summary>
        private async System.Threading.Tasks.Task OverwriteSelected()
        {
            List<DiffRow> targets = new List<DiffRow>();
            foreach (ListViewItem it in diffList.CheckedItems)
            {
                DiffRow row = it.Tag as DiffRow;
                if (row != null && row.Status != "") targets.Add(row);
            }
            if (targets.Count == 0) { MessageBox.Show("请先勾选要覆盖的文件。", "律师办"); return; }
            if (MessageBox.Show("将覆盖 " + targets.Count + " 个本地文件。\n原有版本会移到「_旧版本」文件夹（每个文件只保留一份）。\n\n继续？", "律师办", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;

            int ok = 0, fail = 0;
            foreach (DiffRow row in targets)
            {
                try
                {
                    // The current copy is set aside before the download, so the downloaded file
                    // takes the original path.
                    MirrorService.MoveToOld(cfg, row.MirrorPath);
                    Directory.CreateDirectory(Path.GetDirectoryName(row.MirrorPath));
                    bool got = download != null && await download(row.Url, row.MirrorPath);
                    if (got) ok++; else fail++;
                }
                catch { fail++; }
            }
            MessageBox.Show("覆盖完成：成功 " + ok + " 个，失败 " + fail + " 个。", "律师办");
            await RunCheck();
        }

        /// <summary>
        /// The local version opens through its shell file association. The server version is
        /// fetched and opened by OpenServerFile, which is not awaited.
        /// </summary>
        private void OpenSelected(bool server)
        {
            if (diffList.SelectedItems.Count == 0) return;
            DiffRow row = diffList.SelectedItems[0].Tag as DiffRow;
            if (row == null) return;
            if (!server)
            {
                if (File.Exists(row.MirrorPath)) Process.Start(row.MirrorPath);
                else MessageBox.Show("本地没有这个文件。", "律师办");
                return;
            }
            OpenServerFile(row);
        }

        private async System.Threading.Tasks.Task OpenServerFile(DiffRow row)
        {
            try
            {
                string tempDir = Path.Combine(cfg.Root, MirrorService.TempFolderName);
                Directory.CreateDirectory(tempDir);
                // Keeps the original file name, so repeated opens of the same file reuse one temp
                // path. The file is started only when the download reported success and the file
                // exists.
                string tempFile = Path.Combine(tempDir, Path.GetFileName(row.Rel));
                bool ok = download != null && await download(row.Url, tempFile);
                if (ok && File.Exists(tempFile)) Process.Start(tempFile);
            }
            catch (Exception ex) { MessageBox.Show("打开失败：" + ex.Message, "律师办"); }
        }

        /// <summary>
        /// Zero or negative sizes give a dash, 512 gives "512 B", 1536 gives "1.5 KB" and 5,242,880
        /// gives "5 MB", because "0.#" drops a trailing ".0". There is no GB step, so 3 GB shows as
        /// "3072 MB".
        /// </summary>
        private static string FmtSize(long bytes)
        {
            if (bytes <= 0) return "—";
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.#") + " KB";
            return (bytes / 1048576.0).ToString("0.#") + " MB";
        }

        // ==================== Tab：整案缓存 ====================

        private TabPage cachePage;

        /// <summary>
        /// Builds the whole-case cache tab: a search bar with query, cache-selected and
        /// cache-current buttons, a hint line, and a checkable list of contracts and clients.
        /// </summary>
        private void BuildTabCache()
        {
            TabPage p = new TabPage("整案缓存");
            p.BackColor = Color.White;

            Panel top = new Panel { Dock = DockStyle.Top, Height = (int)(78 * S) };
            Label lb = new Label { Text = "搜索：", Left = (int)(10 * S), Top = (int)(14 * S), AutoSize = true };
            cacheSearch = new TextBox { Width = (int)(250 * S), Left = (int)(52 * S), Top = (int)(10 * S) };
            top.Controls.Add(lb);
            Button btnQ = new Button { Text = "查询", Left = (int)(282 * S), Top = (int)(8 * S), Width = (int)(80 * S) };
            btnQ.Click += async delegate { await LoadCacheNodes(); };
            // Enter also runs the query; that call is not awaited.
            cacheSearch.KeyDown += delegate(object s2, KeyEventArgs e2) { if (e2.KeyCode == Keys.Return) LoadCacheNodes(); };
            top.Controls.Add(cacheSearch);
            top.Controls.Add(btnQ);

            Button btnC = new Button { Text = "缓存选中", Left = (int)(372 * S), Top = (int)(8 * S), Width = (int)(110 * S), BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnC.Click += async delegate { await CacheSelectedNodes(); };
            top.Controls.Add(btnC);

            Button btnCur = new Button();
            btnCur.Text = "缓存当前程序";
            btnCur.Left = (int)(490 * S); btnCur.Top = (int)(8 * S);
            btnCur.Width = (int)(120 * S); btnCur.Height = (int)(28 * S);
            btnCur.BackColor = Color.FromArgb(15, 23, 42); btnCur.ForeColor = Color.White;
            btnCur.FlatStyle = FlatStyle.Flat;
            btnCur.Click += delegate
            {
                if (cacheCurrent != null) { cacheCurrent(); return; }
                MessageBox.Show("请先打开一个程序页，再使用离线缓存。", "律师办");
            };
            top.Controls.Add(btnCur);

            cacheHint = new Label { Text = "选合同 = 该合同下全部客户与程序材料；选客户 = 该客户专属材料与程序材料", AutoSize = true, Left = (int)(10 * S), Top = (int)(52 * S), ForeColor = Color.FromArgb(100, 116, 139) };
            top.Controls.Add(cacheHint);
            p.Controls.Add(top);

            cacheList = new ListView();
            cacheList.Dock = DockStyle.Fill;
            cacheList.View = View.Details;
            cacheList.FullRowSelect = true;
            cacheList.CheckBoxes = true;
            cacheList.GridLines = false;
            cacheList.Columns.Add("类型", (int)(70 * S));
            cacheList.Columns.Add("名称", (int)(360 * S));
            cacheList.Columns.Add("客户数", (int)(80 * S), HorizontalAlignment.Right);
            cacheList.Columns.Add("程序数", (int)(80 * S), HorizontalAlignment.Right);
            p.Controls.Add(cacheList);
            cacheList.BringToFront();

            cachePage = p;
            tabs.TabPages.Add(p);
            // The list is queried again each time the cache tab becomes selected.
            tabs.SelectedIndexChanged += async delegate { if (tabs.SelectedTab == cachePage) await LoadCacheNodes(); };
        }

        /// <summary>
        /// Sends the trimmed search text as an escaped q parameter, so "abc def" becomes
        /// "?q=abc%20def", and an empty search sends no parameter. The list is cleared only after
        /// the fetch succeeds, so a failed fetch keeps the old rows.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCacheNodes()
        {
            if (fetchJson == null) { MessageBox.Show("请先打开一个页面再使用。", "律师办"); return; }
            cacheHint.Text = "查询中…";
            string json;
            try
            {
                string q = cacheSearch.Text.Trim();
                json = await fetchJson("/api/desktop/nodes" + (q.Length > 0 ? ("?q=" + Uri.EscapeDataString(q)) : ""));
            }
            catch (Exception ex) { cacheHint.Text = "查询失败：" + ex.Message; return; }
            cacheList.Items.Clear();
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> res = ser.Deserialize<Dictionary<string, object>>(json);
                object cs, cls;
                // Each contract yields two rows: the whole contract, tagged "contract:<id>", and
                // its public material only, tagged "cpublic:<id>". Each client yields one row
                // tagged "client:<id>". The final hint counts rows, so 2 contracts and 3 clients
                // give 7.
                if (res != null && res.TryGetValue("contracts", out cs))
                {
                    foreach (object it in MirrorService.AsItems(cs))
                    {
                        Dictionary<string, object> c = it as Dictionary<string, object>;
                        if (c != null)
                        {
                            ListViewItem li = new ListViewItem("合同");
                            // A missing key throws inside the indexer and lands in the catch. Rows
                            // added before it stay, and the hint shows the parse error.
                            li.SubItems.Add(Convert.ToString(c["no"]));
                            li.SubItems.Add(Convert.ToString(c["clients"]));
                            li.SubItems.Add(Convert.ToString(c["procs"]));
                            li.Tag = "contract:" + Convert.ToString(c["id"]);
                            cacheList.Items.Add(li);
                            // 合同公共材料行
                            ListViewItem cp = new ListViewItem("公共");
                            cp.SubItems.Add(Convert.ToString(c["no"]) + "（仅合同公共材料）");
                            cp.SubItems.Add("");
                            cp.SubItems.Add("");
                            cp.Tag = "cpublic:" + Convert.ToString(c["id"]);
                            cacheList.Items.Add(cp);
                        }
                    }
                }
                if (res != null && res.TryGetValue("clients", out cls))
                {
                    foreach (object it in MirrorService.AsItems(cls))
                    {
                        Dictionary<string, object> c = it as Dictionary<string, object>;
                        if (c != null)
                        {
                            ListViewItem li2 = new ListViewItem("客户");
                            li2.SubItems.Add(Convert.ToString(c["name"]) + "  ·  " + Convert.ToString(c["contract"]));
                            li2.SubItems.Add("");
                            li2.SubItems.Add(Convert.ToString(c["procs"]));
                            li2.Tag = "client:" + Convert.ToString(c["id"]);
                            cacheList.Items.Add(li2);
                        }
                    }
                }
            }
            catch (Exception ex) { cacheHint.Text = "解析失败：" + ex.Message; return; }
            cacheHint.Text = "共 " + cacheList.Items.Count + " 项（勾选后点「缓存选中」）";
        }

        /// <summary>
        /// For each checked row it fetches a file manifest and downloads every listed file that is
        /// not already present at the expected size, tallying successes, skips and failures across
        /// all targets into one summary.
        /// </summary>
        private async System.Threading.Tasks.Task CacheSelectedNodes()
        {
            if (download == null || fetchJson == null) return;
            List<string> targets = new List<string>();
            foreach (ListViewItem li in cacheList.CheckedItems)
            {
                if (li.Tag != null) targets.Add(Convert.ToString(li.Tag));
            }
            if (targets.Count == 0) { MessageBox.Show("请先勾选合同或客户。", "律师办"); return; }
            if (!cfg.Enabled)
            {
                MessageBox.Show("请先展开「▸ 高级设置」→ 设置 → 勾选启用本地卷宗副本。", "律师办");
                return;
            }
            int okAll = 0, skipAll = 0, failAll = 0;
            foreach (string tgt in targets)
            {
                // The tag prefix selects the manifest: "cpublic:42" gives
                // "/api/desktop/manifest_contract_public/42" and "contract:7" gives
                // "/api/desktop/manifest_contract/7". Any other tag is treated as a client. The id
                // is everything after the first colon.
                string kind = tgt.StartsWith("contract:") ? "contract" : (tgt.StartsWith("cpublic:") ? "cpublic" : "client");
                string id = tgt.Substring(tgt.IndexOf(':') + 1);
                string api = kind == "cpublic" ? ("/api/desktop/manifest_contract_public/" + id) : ("/api/desktop/manifest_" + kind + "/" + id);
                cacheHint.Text = "读取清单：" + (kind == "contract" ? "合同 " : (kind == "cpublic" ? "合同公共材料 " : "客户 ")) + id + " …";
                string json = await fetchJson(api);
                // An empty or "ERR:" reply counts as one failure for the whole target. A reply
                // without "files", or one that fails to parse, skips the target without changing
                // any counter.
                if (string.IsNullOrEmpty(json) || json.StartsWith("ERR:")) { failAll++; continue; }
                List<string[]> files = new List<string[]>();
                try
                {
                    JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    Dictionary<string, object> res = ser.Deserialize<Dictionary<string, object>>(json);
                    object fv;
                    if (!res.TryGetValue("files", out fv)) continue;
                    foreach (object it in MirrorService.AsItems(fv))
                    {
                        Dictionary<string, object> f = it as Dictionary<string, object>;
                        // Each entry is stored as server path, size text and relative name; later
                        // steps index them as 0, 1 and 2.
                        if (f != null) files.Add(new string[] { Convert.ToString(f["path"]), Convert.ToString(f["size"]), Convert.ToString(f["rel"]) });
                    }
                }
                catch { continue; }
                int done = 0;
                foreach (string[] ft in files)
                {
                    string target = MirrorService.MirrorPathFromRel(cfg, ft[0]);
                    // A server path that maps to no local path counts as a failure.
                    if (string.IsNullOrEmpty(target)) { failAll++; continue; }
                    // Unparsable size text leaves want at 0.
                    long want = 0; long.TryParse(ft[1], out want);
                    try
                    {
                        // Skips only on a size match. Content and time are not compared.
                        if (File.Exists(target) && new FileInfo(target).Length == want) { skipAll++; done++; continue; }
                    }
                    catch { }
                    try { Directory.CreateDirectory(Path.GetDirectoryName(target)); } catch { }
                    string u = "/download_file?path=" + Uri.EscapeDataString(ft[0]) + "&action=download";
                    bool got = await download(u, target);
                    // When a size was given, the downloaded file must match it or the download
                    // counts as failed. With want at 0, the download result alone decides.
                    if (got && want > 0) { try { got = new FileInfo(target).Length == want; } catch { got = false; } }
                    if (got) okAll++; else failAll++;
                    done++;
                    // The hint updates on every fifth processed file and on the last one. done
                    // also counts skipped files, but those continue before reaching this line.
                    if (done % 5 == 0 || done == files.Count) cacheHint.Text = "正在缓存 " + ft[2] + "（" + done + "/" + files.Count + "）";
                }
            }
            MessageBox.Show("缓存完成：成功 " + okAll + " 个，跳过已存在 " + skipAll + " 个，失败 " + failAll + " 个。\n\n目录：" + cfg.Root, "律师办");
            cacheHint.Text = "完成（成功 " + okAll + " / 跳过 " + skipAll + " / 失败 " + failAll + "）";
        }

        // ==================== Tab：旧版本管理 ====================

        private void BuildTabOld()
        {
            // Builds the old-version tab: a usage line, a list of every file under OldRoot
            // (double-click opens one), and buttons to open the folder, delete, restore and clean
            // expired versions.
            TabPage p = new TabPage("旧版本");
            p.BackColor = Color.White;

            Panel top = new Panel { Dock = DockStyle.Top, Height = (int)(44 * S) };
            oldUsage = new Label { Dock = DockStyle.Fill, Text = "  旧版本占用：—", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(71, 85, 105) };
            top.Controls.Add(oldUsage);
            p.Controls.Add(top);

            oldList = new ListView();
            oldList.Dock = DockStyle.Fill;
            oldList.View = View.Details;
            oldList.FullRowSelect = true;
            oldList.GridLines = false;
            oldList.Columns.Add("文件", (int)(260 * S));
            oldList.Columns.Add("大小", (int)(90 * S), HorizontalAlignment.Right);
            oldList.Columns.Add("替换时间", (int)(130 * S));
            oldList.Columns.Add("原路径", (int)(420 * S));
            oldList.DoubleClick += delegate { OpenOldSelected(); };
            p.Controls.Add(oldList);
            oldList.BringToFront();

            Panel btns = new Panel { Dock = DockStyle.Bottom, Height = (int)(46 * S) };
            Button bOpen = new Button { Text = "打开文件夹", Dock = DockStyle.Left, Width = (int)(110 * S) };
            bOpen.Click += delegate { OpenOldFolder(); };
            Button bRestore = new Button { Text = "恢复选中", Dock = DockStyle.Right, Width = (int)(100 * S) };
            bRestore.Click += delegate { RestoreOldSelected(); };
            Button bDel = new Button { Text = "删除选中", Dock = DockStyle.Right, Width = (int)(100 * S) };
            bDel.Click += delegate { DeleteOldSelected(); };
            Button bClean = new Button { Text = "清理过期", Dock = DockStyle.Right, Width = (int)(100 * S) };
            // Same cleanup as the home panel button, but it only reloads this list, not the home
            // usage line.
            bClean.Click += delegate { MirrorService.CleanOld(cfg, cfg.KeepOldDays); LoadOldList(); };
            btns.Controls.Add(bOpen);
            btns.Controls.Add(bDel);
            btns.Controls.Add(bRestore);
            btns.Controls.Add(bClean);
            p.Controls.Add(btns);

            tabs.TabPages.Add(p);
        }

        /// <summary>
        /// Lists every file under OldRoot. With f = OldRoot + "\case1\a.pdf", rel is "case1\a.pdf",
        /// the name column shows "a.pdf" and the original-path column "case1". The Tag keeps the
        /// full path. An error stops the listing, keeps the rows added so far and still updates the
        /// usage label.
        /// </summary>
        private void LoadOldList()
        {
            oldList.Items.Clear();
            long total = 0;
            try
            {
                if (Directory.Exists(OldRoot))
                {
                    foreach (string f in Directory.GetFiles(OldRoot, "*", SearchOption.AllDirectories))
                    {
                        FileInfo fi = new FileInfo(f);
                        total += fi.Length;
                        string rel = f.Substring(OldRoot.Length).TrimStart(Path.DirectorySeparatorChar);
                        ListViewItem it = new ListViewItem(Path.GetFileName(rel));
                        it.SubItems.Add(FmtSize(fi.Length));
                        it.SubItems.Add(fi.LastWriteTime.ToString("MM-dd HH:mm"));
                        it.SubItems.Add(Path.GetDirectoryName(rel));
                        it.Tag = f;
                        oldList.Items.Add(it);
                    }
                }
            }
            catch { }
            // The label shows the day limit only; the size cap from settings does not appear here.
            oldUsage.Text = "  旧版本占用：" + FmtSize(total) + "（每个文件只保留 1 份，超过 " + cfg.KeepOldDays + " 天自动清理）";
        }

        private void OpenOldSelected()
        {
            if (oldList.SelectedItems.Count == 0) return;
            try { Process.Start(Convert.ToString(oldList.SelectedItems[0].Tag)); }
            catch { }
        }

        private void OpenOldFolder()
        {
            try { Directory.CreateDirectory(OldRoot); Process.Start("explorer.exe", "\"" + OldRoot + "\""); }
            catch { }
        }

        /// <summary>
        /// Deletes every selected file and ignores the ones that fail, then reloads the list.
        /// </summary>
        private void DeleteOldSelected()
        {
            foreach (ListViewItem it in oldList.SelectedItems)
            {
                try { File.Delete(Convert.ToString(it.Tag)); }
                catch { }
            }
            LoadOldList();
        }

        private void RestoreOldSelected()
        {
            // Only the first selected row is restored.
            if (oldList.SelectedItems.Count == 0) return;
            string f = Convert.ToString(oldList.SelectedItems[0].Tag);
            string rel = f.Substring(OldRoot.Length).TrimStart(Path.DirectorySeparatorChar);
            // 去掉旧版本文件名里附加的最后一段后缀
            string dir = Path.GetDirectoryName(rel);
            string name = Path.GetFileName(rel);
            // Drops the second-to-last dot segment and keeps the final extension: "report.x.pdf"
            // gives ext ".pdf", baseName "report.x" and then "report", so the target is
            // "report.pdf". "report.pdf" stays unchanged. Names without a dot, or whose only dot
            // comes first, are not touched because idx must be above 0.
            int idx = name.LastIndexOf('.');
            string ext = Path.GetExtension(name);
            string baseName = Path.GetFileNameWithoutExtension(name);
            if (idx > 0)
            {
                int dot = baseName.LastIndexOf('.');
                if (dot > 0) baseName = baseName.Substring(0, dot);
            }
            // The target sits under cfg.Root at the same relative folder the version had under
            // OldRoot.
            string target = Path.Combine(cfg.Root, dir, baseName + ext);
            try
            {
                // The selected version is set aside first, as MoveToOld keeps one old version and
                // would delete it. Whatever currently sits at the target then becomes that one old
                // version and the selected file takes its place, so restoring never simply destroys
                // the current copy.
                File.Move(f, f + ".restore");
                MirrorService.MoveToOld(cfg, target);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Move(f + ".restore", target);
                MessageBox.Show("已恢复为：" + target, "律师办");
            }
            catch (Exception ex) { MessageBox.Show("恢复失败：" + ex.Message, "律师办"); }
            // Reloaded whether or not the restore worked, so the list matches the disk.
            LoadOldList();
        }

        // ==================== Tab：设置 ====================

        private void BuildTabSettings()
        {
            // Builds the settings tab as a two-column table inside a scrolling panel. Local helper
            // delegates append each row in call order, with labels on the left and controls on the
            // right.
            TabPage p = new TabPage("设置");
            p.BackColor = Color.White;

            Panel scroll = new Panel();
            scroll.Dock = DockStyle.Fill;
            scroll.AutoScroll = true;
            scroll.BackColor = Color.White;
            p.Controls.Add(scroll);

            // 表格布局：左列标签，右列控件
            TableLayoutPanel tl = new TableLayoutPanel();
            tl.Dock = DockStyle.Top;
            tl.AutoSize = true;
            tl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tl.ColumnCount = 2;
            tl.Padding = new Padding((int)(20 * S), (int)(14 * S), (int)(20 * S), (int)(14 * S));
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (int)(130 * S)));
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            scroll.Controls.Add(tl);

            Func<string, Label> mkLabel = delegate(string text)
            {
                return new Label
                {
                    Text = text,
                    AutoSize = true,
                    Margin = new Padding(0, (int)(10 * S), (int)(8 * S), (int)(6 * S))
                };
            };
            Func<Control[], FlowLayoutPanel> mkRow = delegate(Control[] ctrls)
            {
                FlowLayoutPanel row = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    WrapContents = true,
                    Margin = new Padding(0, (int)(6 * S), 0, (int)(4 * S))
                };
                if (ctrls != null)
                {
                    foreach (Control c in ctrls) row.Controls.Add(c);
                }
                return row;
            };
            // 整行（不需要左侧标签）
            Action<Control> addFull = delegate(Control ctl)
            {
                int r = tl.RowCount;
                tl.RowCount = r + 1;
                tl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                FlowLayoutPanel row = mkRow(new Control[] { ctl });
                tl.Controls.Add(row, 0, r);
                tl.SetColumnSpan(row, 2);
            };
            // 一行：左侧标签、右侧若干控件
            Func<string, Control[], int> addRow = delegate(string label, Control[] ctrls)
            {
                int r = tl.RowCount;
                tl.RowCount = r + 1;
                tl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                tl.Controls.Add(mkLabel(label), 0, r);
                tl.Controls.Add(mkRow(ctrls), 1, r);
                return r;
            };

            chkEnabled = new CheckBox();
            chkEnabled.Text = "启用本地卷宗副本（关闭后不自动缓存、不做一致性检查）";
            chkEnabled.Checked = cfg.Enabled;
            chkEnabled.AutoSize = true;
            chkEnabled.Margin = new Padding(0, (int)(4 * S), 0, (int)(4 * S));
            addFull(chkEnabled);

            txtRoot = new TextBox();
            txtRoot.Text = cfg.Root;
            txtRoot.Width = (int)(360 * S);
            txtRoot.Margin = new Padding(0, 0, (int)(8 * S), (int)(6 * S));
            Button bPick = new Button();
            bPick.Text = "更改";
            bPick.AutoSize = true;
            bPick.MinimumSize = new Size((int)(72 * S), (int)(28 * S));
            bPick.Margin = new Padding(0, 0, (int)(8 * S), (int)(6 * S));
            // Only fills the text box with the resolved path. The safety checks run when the
            // settings are saved.
            bPick.Click += delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                {
                    d.Description = "选择本地卷宗目录（选盘符根目录会自动建「律师办缓存」）";
                    if (d.ShowDialog() == DialogResult.OK)
                    {
                        txtRoot.Text = PreviewCache.ResolveCacheRoot(d.SelectedPath);
                    }
                }
            };
            Button bOpen = new Button();
            bOpen.Text = "打开目录";
            bOpen.AutoSize = true;
            bOpen.MinimumSize = new Size((int)(84 * S), (int)(28 * S));
            bOpen.Margin = new Padding(0, 0, 0, (int)(6 * S));
            // Opens the folder typed in the box, creating it even before the settings are saved.
            bOpen.Click += delegate
            {
                try { Directory.CreateDirectory(txtRoot.Text); Process.Start("explorer.exe", "\"" + txtRoot.Text + "\""); }
                catch { }
            };
            addRow("本地目录：", new Control[] { txtRoot, bPick, bOpen });

            chkAutoCheck = new CheckBox();
            chkAutoCheck.Text = "启动时自动做一致性检查（只提示差异，不会改动服务器）";
            chkAutoCheck.Checked = cfg.CheckMode == "auto";
            chkAutoCheck.AutoSize = true;
            chkAutoCheck.Margin = new Padding(0, (int)(4 * S), 0, (int)(4 * S));
            addFull(chkAutoCheck);

            numFocus = new NumericUpDown();
            numFocus.Minimum = 1; numFocus.Maximum = 90;
            // The clamp is needed because setting NumericUpDown.Value outside Minimum and Maximum
            // throws. A stored 0 shows as 1 and 120 as 90.
            numFocus.Value = Math.Max(1, Math.Min(90, cfg.FocusDays));
            numFocus.Width = (int)(70 * S);
            numFocus.Margin = new Padding(0, 0, (int)(6 * S), (int)(6 * S));
            Label lf = new Label();
            lf.Text = "天内在客户端打开过的案件（只查这些）";
            lf.AutoSize = true;
            lf.Margin = new Padding(0, (int)(10 * S), 0, (int)(6 * S));
            addRow("关注范围：最近", new Control[] { numFocus, lf });

            numKeepDays = new NumericUpDown();
            numKeepDays.Minimum = 1; numKeepDays.Maximum = 365;
            // Same clamp for the 1 to 365 day range; 400 shows as 365.
            numKeepDays.Value = Math.Max(1, Math.Min(365, cfg.KeepOldDays));
            numKeepDays.Width = (int)(70 * S);
            numKeepDays.Margin = new Padding(0, 0, (int)(6 * S), (int)(6 * S));
            Label lk = new Label();
            lk.Text = "天（超过自动清理）";
            lk.AutoSize = true;
            lk.Margin = new Padding(0, (int)(10 * S), 0, (int)(6 * S));
            addRow("旧版本保留：", new Control[] { numKeepDays, lk });

            numMaxGB = new NumericUpDown();
            numMaxGB.Minimum = 1; numMaxGB.Maximum = 100;
            // Same clamp for the 1 to 100 GB range.
            numMaxGB.Value = Math.Max(1, Math.Min(100, cfg.MaxOldGB));
            numMaxGB.Width = (int)(70 * S);
            numMaxGB.Margin = new Padding(0, 0, (int)(6 * S), (int)(6 * S));
            Label lg = new Label();
            lg.Text = "GB（每个文件只保留 1 份旧版）";
            lg.AutoSize = true;
            lg.Margin = new Padding(0, (int)(10 * S), 0, (int)(6 * S));
            addRow("旧版本上限：", new Control[] { numMaxGB, lg });

            Button bSave = new Button();
            bSave.Text = "保存设置";
            bSave.AutoSize = true;
            bSave.MinimumSize = new Size((int)(120 * S), (int)(32 * S));
            bSave.BackColor = Color.FromArgb(37, 99, 235);
            bSave.ForeColor = Color.White;
            bSave.FlatStyle = FlatStyle.Flat;
            bSave.Margin = new Padding(0, (int)(10 * S), 0, (int)(6 * S));
            bSave.Click += delegate
            {
                // Checks the raw text first, then the resolved path. An empty resolved root with
                // no unsafe finding asks the user to pick a folder, while an unsafe one gets the
                // warning.
                string normRoot = txtRoot.Text.Trim();
                string reason;
                // 先校验用户输入的原始路径，再校验 ResolveCacheRoot 之后的最终路径
                if (PreviewCache.IsUnsafeCacheRoot(normRoot, MappedRootForSafetyCheck(), out reason))
                {
                    AppInfo.Log("local dossier root REJECTED (settings, unsafe): " + normRoot + " -> " + reason);
                    ShowUnsafeRootMessage(reason);
                    return;
                }
                // cfg is updated only after the resolved root is checked, so a rejection leaves the
                // live values as they were.
                string root = PreviewCache.ResolveCacheRoot(normRoot);          // 盘符根目录会自动加「律师办缓存」

                if (string.IsNullOrEmpty(root) || PreviewCache.IsUnsafeCacheRoot(root, MappedRootForSafetyCheck(), out reason))
                {
                    if (!string.IsNullOrEmpty(root))
                    {
                        AppInfo.Log("local dossier root REJECTED (settings, resolved): " + root + " -> " + reason);
                        ShowUnsafeRootMessage(reason);
                        return;
                    }
                    MessageBox.Show("请选择本地目录。", "律师办");
                    return;
                }
                cfg.Enabled = chkEnabled.Checked;
                cfg.Root = root;
                cfg.CheckMode = chkAutoCheck.Checked ? "auto" : "manual";
                cfg.FocusDays = (int)numFocus.Value;
                cfg.KeepOldDays = (int)numKeepDays.Value;
                cfg.MaxOldGB = (int)numMaxGB.Value;
                // Writing the resolved root back shows the user any subfolder that resolving
                // added.
                txtRoot.Text = cfg.Root;
                cfg.RootConfigured = true;
                // The folder is created before saving; a failure here is ignored and the settings
                // are still saved.
                try { Directory.CreateDirectory(cfg.Root); } catch { }
                cfg.Save();
                // Refreshes the home panel with the new values. The old list reloads after the
                // message because OldRoot follows the new root.
                RefreshHome();
                MessageBox.Show("已保存。", "律师办");
                LoadOldList();
            };
            addFull(bSave);

            // 重置「本地缓存目录」引导标记，下次启动重新设置
            Button bReset = new Button();
            bReset.Text = "重新引导设置缓存目录";
            bReset.AutoSize = true;
            bReset.MinimumSize = new Size((int)(180 * S), (int)(30 * S));
            bReset.FlatStyle = FlatStyle.Flat;
            bReset.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            bReset.BackColor = Color.White;
            bReset.ForeColor = Color.FromArgb(71, 85, 105);
            bReset.Margin = new Padding(0, (int)(6 * S), 0, (int)(6 * S));
            bReset.Click += delegate
            {
                try
                {
                    // Deletes the onboarding marker file. A missing file still shows the
                    // confirmation.
                    string done = Path.Combine(AppInfo.DataDir, "cache-onboarding.txt");
                    if (File.Exists(done)) File.Delete(done);
                    MessageBox.Show("已重置：下次启动客户端会重新弹「设置本地缓存目录」。", "律师办");
                }
                catch (Exception ex) { AppInfo.Log("reset onboarding FAILED " + ex.Message); }
            };
            addFull(bReset);

            Label note = new Label();
            note.AutoSize = true;
            // A zero height in MaximumSize lets the auto-sized label grow down while wrapping at
            // 640 scaled pixels.
            note.MaximumSize = new Size((int)(640 * S), 0);
            note.ForeColor = Color.FromArgb(100, 116, 139);
            note.Margin = new Padding(0, (int)(8 * S), 0, (int)(8 * S));
            note.Text = "说明：\n" +
                "· 这个目录是服务器文件的只读副本，本地新增/修改/删除都不会同步回服务器。\n" +
                "· 一致性检查只核对「最近 N 天打开过的案件」，只提示差异，不会自动改服务器文件。\n" +
                "· 覆盖下载前，本地旧文件会移到 _旧版本 文件夹，每个文件只保留 1 份。\n" +
                "· 关闭本地卷宗副本后，已有文件不会被删除。";
            addFull(note);

            tabs.TabPages.Add(p);
        }

        /// <summary>
        /// Each time the form is shown it fills the home panel and the old list. When the feature
        /// is enabled it starts a check without awaiting it, so results appear once the reply
        /// arrives while the window stays responsive.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            AppInfo.Log("MirrorForm shown");
            base.OnShown(e);
            RefreshHome();
            LoadOldList();
            if (cfg.Enabled)
            {
                RunCheck();
            }
        }

        /// <summary>
        /// One server file from a check. Status is "" when consistent, "缺失" when the local copy is
        /// absent and "有更新" when size or time differ. LocalSize and LocalTime are set only when a
        /// local file exists.
        /// </summary>
        private class DiffRow
        {
            public string ProcName;
            public string Rel;
            public string Url;
            public string MirrorPath;
            public long ServerSize;
            public long LocalSize;
            public DateTime ServerTime;
            public DateTime LocalTime;
            public string Status;
        }
    }
}
