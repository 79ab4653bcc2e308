using System;
using System.Drawing;
using System.Windows.Forms;

namespace LawDesktop {
    /// <summary>预览下载进度窗：文件名、进度条、取消。</summary>
    internal class PreviewProgressForm : Form {
        readonly PreviewProgressState state;
        readonly ProgressBar bar;
        readonly Label info;
        readonly Timer timer;
        bool canceling;

        public PreviewProgressForm(string name, PreviewProgressState state, Action onCancel, float scale) {
            this.state = state;
            Text = "律师办 · 正在下载预览";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ControlBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);
            ClientSize = new Size((int)(360 * scale), (int)(112 * scale));
            Label title = new Label { Text = name, AutoEllipsis = true, ForeColor = Color.FromArgb(15, 23, 42), Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold) };
            title.SetBounds((int)(14 * scale), (int)(10 * scale), (int)(332 * scale), (int)(22 * scale));
            bar = new ProgressBar { Minimum = 0, Maximum = 1000 };
            bar.SetBounds((int)(14 * scale), (int)(38 * scale), (int)(332 * scale), (int)(14 * scale));
            info = new Label { Text = "准备下载…", ForeColor = Color.FromArgb(100, 116, 139) };
            info.SetBounds((int)(14 * scale), (int)(60 * scale), (int)(230 * scale), (int)(40 * scale));
            Button cancel = new Button { Text = "取消", FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(71, 85, 105) };
            cancel.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            cancel.SetBounds((int)(266 * scale), (int)(66 * scale), (int)(80 * scale), (int)(30 * scale));
            cancel.Click += delegate { canceling = true; cancel.Enabled = false; info.Text = "正在取消…"; if (onCancel != null) onCancel(); };
            Controls.Add(title); Controls.Add(bar); Controls.Add(info); Controls.Add(cancel);
            timer = new Timer { Interval = 200 };
            timer.Tick += delegate { UpdateView(); };
            timer.Start();
            FormClosed += delegate { timer.Stop(); timer.Dispose(); };
        }

        void UpdateView() {
            long d = state.Done, t = state.Total;
            if (t > 0) bar.Value = (int)Math.Min(1000, d * 1000 / t);
            if (!canceling) info.Text = "已下载 " + PreviewCache.FormatBytes(d) + (t > 0 ? " / " + PreviewCache.FormatBytes(t) : "");
        }

        public void Place(Rectangle workingArea) {
            Location = new Point(workingArea.Right - Width - 16, workingArea.Bottom - Height - 16);
        }

        /// <summary>下载结束时关闭（不触发取消）。</summary>
        public void CloseNow() { Close(); }
    }
}
