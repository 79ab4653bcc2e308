/*
 * Uninstalls a desktop app: it closes the app's processes, removes its shortcuts, its uninstall
 * registry key and its per-user Run value, can also delete cache folders, and finally hands
 * removal of the install folder to a temporary batch file. Main runs DoUninstall directly when
 * given /S. Otherwise it shows UninstallForm, which runs DoUninstall on a worker thread with auto
 * false. In that case DoUninstall only sets the shared _deleteOnExit flag, and Main schedules the
 * folder deletion after Application.Run returns. _installDir must be set by Main before any other
 * member uses it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace LawSetup
{
    internal static class UninstallProgram
    {
        /// <summary>
        /// AppName is also used as the process name passed to KillByName, the Start menu folder
        /// name and the Uninstall registry key name.
        /// </summary>
        public const string AppName = "律师办";
        public const string Publisher = "taltemex";
        public const string AppVersion = "2.8.0";
        public const string MainExe = "律师办.exe";

        private static string _installDir;
        /// <summary>
        /// Written by DoUninstall, possibly on the form's worker thread, and read by Main only
        /// after the message loop has ended.
        /// </summary>
        private static bool _deleteOnExit;

        [STAThread]
        private static int Main(string[] args)
        {
            // The exe's own folder is taken as the install folder, with any trailing backslash
            // removed, so "C:\App\" becomes "C:\App" before it is combined or quoted.
            _installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

            bool silent = false;
            // Matching trims spaces and ignores case, so " /s " also counts; null arguments become
            // empty strings, and every other argument is ignored.
            foreach (string arg in args)
                if (string.Equals((arg ?? "").Trim(), "/S", StringComparison.OrdinalIgnoreCase)) silent = true;

            // Silent mode never deletes the cache and always returns 0, because the error message
            // from DoUninstall is discarded.
            if (silent) { DoUninstall(false, true); return 0; }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The interactive run schedules the folder deletion only once its window has closed,
            // so the batch never runs while this exe still holds its folder.
            using (var f = new UninstallForm()) { Application.Run(f); if (_deleteOnExit) ScheduleDeleteDir(_installDir); return f.ExitCode; }
        }

        /// <summary>
        /// Read by UninstallForm to show the path, so it is null if the form is built before Main
        /// has set it.
        /// </summary>
        public static string InstallDir { get { return _installDir; } }

        /// <summary>
        /// Returns null on success or an exception message. Each step swallows its own errors so
        /// one failed shortcut or registry delete does not stop the rest; the folder deletion is
        /// always scheduled last, after the app has been closed (by Main once the window closes,
        /// when auto is false).
        /// </summary>
        public static string DoUninstall(bool deleteCache, bool auto)
        {
            try
            {
                // Running instances are closed first so their files are released before any folder
                // is removed.
                KillByName(AppName);

                try
                {
                    string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "律师办.lnk");
                    if (File.Exists(lnk)) File.Delete(lnk);
                }
                catch { }
                try
                {
                    string sm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
                    if (Directory.Exists(sm)) Directory.Delete(sm, true);
                }
                catch { }
                // Passing false makes a missing key no error; if the process lacks write access to
                // HKLM, the exception is swallowed and the entry stays.
                try { Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName, false); }
                catch { }
                try
                {
                    // The key is opened writable; DeleteValue with false ignores a value that is
                    // already gone.
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                        if (k != null) k.DeleteValue("LawDesktop", false);
                }
                catch { }

                if (deleteCache)
                {
                    RemoveCache();
                }

                // When auto is true the batch is scheduled at once, since the silent Main returns
                // right after; otherwise only the flag is set.
                if (auto) ScheduleDeleteDir(_installDir); else _deleteOnExit = true;
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Marker file data\cache-root.txt, if present and non-blank after trimming, names the
        /// single cache root to delete; otherwise the two default locations are tried. Each
        /// deletion fails on its own without stopping the others.
        /// </summary>
        private static void RemoveCache()
        {
            string[] roots = new string[0];
            try
            {
                string marker = Path.Combine(_installDir, "data", "cache-root.txt");
                if (File.Exists(marker))
                {
                    string m = File.ReadAllText(marker, Encoding.UTF8).Trim();
                    if (!string.IsNullOrEmpty(m)) roots = new string[] { m };
                }
            }
            catch { }
            // Reached when the marker is missing, unreadable or blank.
            if (roots.Length == 0)
            {
                string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                roots = new string[] {
                    Path.Combine(la, "LawDesktop"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "律师办缓存")
                };
            }
            foreach (string r in roots)
            {
                try { if (Directory.Exists(r)) Directory.Delete(r, true); }
                catch { }
            }
            // Removing the install's data folder here matters, because ScheduleDeleteDir keeps
            // that folder whenever it still exists.
            try { string dataDir = Path.Combine(_installDir, "data"); if (Directory.Exists(dataDir)) Directory.Delete(dataDir, true); }
            catch { }
        }

        /// <summary>
        /// Two passes: first a polite CloseMainWindow and a 500 ms wait, then a fresh lookup that
        /// kills whatever is still running, followed by 400 ms for handles to be released. Failures
        /// on a single process are skipped.
        /// </summary>
        private static void KillByName(string name)
        {
            try
            {
                Process[] ps = Process.GetProcessesByName(name);
                for (int i = 0; i < ps.Length; i++) { try { ps[i].CloseMainWindow(); } catch { } }
                Thread.Sleep(500);
                ps = Process.GetProcessesByName(name);
                for (int i = 0; i < ps.Length; i++) { try { ps[i].Kill(); } catch { } }
                Thread.Sleep(400);
            }
            catch { }
        }

        /// <summary>
        /// Writes a batch file into the temp folder and starts it in a hidden cmd. The batch waits
        /// 2 seconds so this process can exit, removes the folder contents, and then deletes itself
        /// through %~f0.
        /// </summary>
        private static void ScheduleDeleteDir(string dir)
        {
            try
            {
                string tmp = Path.Combine(Path.GetTempPath(), "_lawdesk_uninstall.bat");
                // Percent signs are doubled so cmd reads them literally inside a batch file, e.g.
                // "C:\A%B" becomes "C:\A%%B".
                string safeDir = (dir ?? "").Replace("%", "%%");
                string rd = "rd /s /q \"" + safeDir + "\"\r\n";
                // A data folder still there is kept (the cache option was left unchecked): every
                // other folder and file goes, and the install folder stays around it.
                string keep = Path.Combine(dir ?? "", "data");
                if (Directory.Exists(keep))
                {
                    rd = "";
                    foreach (string d in Directory.GetDirectories(dir))
                        if (!string.Equals(d, keep, StringComparison.OrdinalIgnoreCase)) rd += "rd /s /q \"" + d.Replace("%", "%%") + "\"\r\n";
                    // Example: for C:\App with subfolders bin and data, the lines are rd
                    // "C:\App\bin" and del "C:\App\*", so files directly in the folder, including
                    // this exe, go while data survives.
                    rd += "del /f /q \"" + Path.Combine(safeDir, "*") + "\"\r\n";
                }
                string content = "@echo off\r\ntimeout /t 2 /nobreak >nul\r\n" + rd + "del /f /q \"%~f0\"\r\n";
                File.WriteAllText(tmp, content, Encoding.Default);
                // The batch path is quoted because the temp path may contain spaces.
                var psi = new ProcessStartInfo("cmd.exe", "/c \"" + tmp + "\"");
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                Process.Start(psi);
            }
            catch { }
        }
    }

    /// <summary>
    /// Confirmation dialog. OnGo starts a worker that calls DoUninstall, and Finish runs back on
    /// the UI thread to show the result. busy blocks Cancel and closing while the worker runs, and
    /// done turns the main button into a close button.
    /// </summary>
    public class UninstallForm : Form
    {
        private CheckBox chkCache;
        private Label lblStatus;
        private Button btnGo, btnCancel;
        private ProgressBar bar;
        private bool busy, done;
        /// <summary>
        /// Returned by Main: 2 after Cancel, otherwise 0, even when the uninstall reported an
        /// error.
        /// </summary>
        public int ExitCode = 0;

        public UninstallForm()
        {
            this.Text = "律师办 卸载";
            ClientSize = new Size(560, 320);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9.5f);

            Panel head = new Panel();
            head.SetBounds(0, 0, 560, 64);
            head.BackColor = Color.FromArgb(11, 18, 38);
            Controls.Add(head);
            Label t = new Label();
            t.Text = "卸载 律师办";
            t.Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
            t.ForeColor = Color.White; t.SetBounds(20, 12, 400, 26);
            head.Controls.Add(t);
            Label v = new Label();
            v.Text = "版本 " + UninstallProgram.AppVersion + " · " + UninstallProgram.Publisher;
            v.ForeColor = Color.FromArgb(165, 180, 205); v.SetBounds(20, 38, 460, 20);
            head.Controls.Add(v);

            Label l0 = new Label();
            l0.Text = "将删除以下内容：";
            l0.SetBounds(22, 80, 300, 22); Controls.Add(l0);
            Label l1 = new Label();
            l1.Text = "  · 程序文件（" + UninstallProgram.InstallDir + "）\n  · 桌面与开始菜单快捷方式\n  · 控制面板中的卸载项\n  · 开机自动启动项";
            l1.ForeColor = Color.FromArgb(71, 85, 105);
            l1.SetBounds(30, 104, 500, 70); Controls.Add(l1);

            chkCache = new CheckBox();
            chkCache.Text = "同时删除本地缓存的卷宗文件与个人设置（不可恢复）";
            chkCache.Checked = false;
            chkCache.ForeColor = Color.FromArgb(180, 83, 9);
            chkCache.SetBounds(22, 180, 500, 24); Controls.Add(chkCache);

            bar = new ProgressBar();
            bar.Style = ProgressBarStyle.Marquee;
            // Speed 0 keeps the marquee still until OnGo starts it.
            bar.MarqueeAnimationSpeed = 0;
            bar.SetBounds(22, 214, 516, 6); Controls.Add(bar);

            lblStatus = new Label();
            lblStatus.Text = "";
            lblStatus.ForeColor = Color.FromArgb(71, 85, 105);
            lblStatus.SetBounds(22, 226, 516, 40); Controls.Add(lblStatus);

            btnGo = new Button();
            btnGo.Text = "卸载";
            btnGo.SetBounds(330, 272, 100, 34);
            btnGo.BackColor = Color.FromArgb(220, 38, 38);
            btnGo.ForeColor = Color.White;
            btnGo.FlatStyle = FlatStyle.Flat;
            btnGo.Click += delegate { OnGo(); };
            Controls.Add(btnGo);

            btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.SetBounds(440, 272, 100, 34);
            // Ignored while busy, so the worker is never abandoned from this button.
            btnCancel.Click += delegate { if (busy) return; ExitCode = 2; Close(); };
            Controls.Add(btnCancel);

            // Enter triggers OnGo and Esc triggers the Cancel handler.
            AcceptButton = btnGo;
            CancelButton = btnCancel;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Like Cancel, closing is refused while an uninstall is running, so the worker thread
            // is never cut off midway.
            if (busy) e.Cancel = true;
            base.OnFormClosing(e);
        }

        private void OnGo()
        {
            // After Finish, the same button only closes the dialog.
            if (done) { Close(); return; }
            if (busy) return;
            busy = true;
            btnGo.Enabled = false; btnCancel.Enabled = false; chkCache.Enabled = false;
            bar.MarqueeAnimationSpeed = 30;
            lblStatus.Text = "正在卸载…";

            // The checkbox is read on the UI thread before the worker starts, since controls must
            // not be touched from another thread.
            bool delCache = chkCache.Checked;
            string err = null;
            Thread th = new Thread(delegate()
            {
                // auto is false, so the folder deletion waits until Main sees _deleteOnExit after
                // the window closes; if DoUninstall fails before setting it, nothing is scheduled.
                try { err = UninstallProgram.DoUninstall(delCache, false); }
                catch (Exception ex) { err = ex.Message; }
                // BeginInvoke marshals Finish back to the UI thread; if the form's handle is
                // already gone, the exception is swallowed.
                try { this.BeginInvoke((Action)delegate { Finish(err); }); } catch { }
            });
            // A background thread does not keep the process alive once the message loop ends.
            th.IsBackground = true;
            th.Start();
        }

        private void Finish(string err)
        {
            // Clearing busy lets OnFormClosing allow the window to close again.
            busy = false;
            bar.MarqueeAnimationSpeed = 0;
            done = true;
            btnGo.Enabled = true;
            // Cancel is hidden, leaving the main button as the only way to close besides the
            // window frame.
            btnCancel.Visible = false;
            if (err != null)
            {
                lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatus.Text = "卸载未完成：" + err;
                btnGo.Text = "关闭";
            }
            else
            {
                lblStatus.ForeColor = Color.FromArgb(22, 163, 74);
                lblStatus.Text = "已卸载 ✓\u3000关闭本窗口后，程序文件将在几秒内自动清除。";
                btnGo.Text = "完成";
            }
        }
    }
}
