using System;
using System.Drawing;
using System.Windows.Forms;

namespace LawDesktop {
    /// <summary>
    /// 右下角消息横幅：无边框、置顶、不抢焦点、不进任务栏；约 8 秒后自动关闭，点击任意处执行回调并关闭。
    /// </summary>
    internal sealed class ToastForm : Form {
        readonly string title, body;
        readonly float s;
        readonly int index;
        readonly Rectangle area;
        readonly Action clicked;
        readonly Timer timer = new Timer { Interval = 8000 };

        public ToastForm(string title, string body, float scale, int index, Rectangle workingArea, Action clicked) {
            this.title = title ?? ""; this.body = body ?? ""; s = scale; this.index = index; area = workingArea; this.clicked = clicked;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // On Windows WS_EX_TOPMOST in CreateParams keeps it on top without activating it.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) TopMost = true;
            BackColor = Color.White;
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            Size = new Size(P(340), P(92));
            timer.Tick += delegate { timer.Stop(); Close(); };
        }

        int P(float v) { return (int)(v * s); }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams {
            // CS_DROPSHADOW; WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE.
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; cp.ExStyle |= 0x08 | 0x80 | 0x08000000; return cp; }
        }

        /// <summary>Bottom-right of the working area; index 0 lowest, later ones stacked above it.</summary>
        public void Place() {
            Location = new Point(area.Right - Width - P(16), area.Bottom - P(16) - (index + 1) * Height - index * P(10));
        }

        protected override void OnShown(EventArgs e) { base.OnShown(e); timer.Start(); }

        protected override void OnClick(EventArgs e) {
            base.OnClick(e);
            timer.Stop();
            Close();
            if (clicked != null) clicked();
        }

        protected override void OnFormClosed(FormClosedEventArgs e) { timer.Dispose(); base.OnFormClosed(e); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            using (SolidBrush accent = new SolidBrush(Color.FromArgb(37, 99, 235))) g.FillRectangle(accent, 0, 0, P(4), Height);
            using (Pen p = new Pen(Color.FromArgb(226, 234, 244))) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            int x = P(18), w = Width - P(30);
            using (Font small = new Font("Microsoft YaHei UI", 8f))
            using (Font tf = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold))
            using (Font bf = new Font("Microsoft YaHei UI", 9f)) {
                UiTheme.Text(g, "律师办 · 新消息", small, Color.FromArgb(100, 116, 139), new Rectangle(x, P(8), w, P(16)), StringAlignment.Near);
                UiTheme.Text(g, title, tf, Color.FromArgb(15, 23, 42), new Rectangle(x, P(25), w, P(22)), StringAlignment.Near);
                UiTheme.Text(g, body, bf, Color.FromArgb(71, 85, 105), new Rectangle(x, P(49), w, P(36)), StringAlignment.Near, true);
            }
        }
    }
}
