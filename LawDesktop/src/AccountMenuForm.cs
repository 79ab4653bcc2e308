/*
 * Shows a borderless popup account menu with a painted header (avatar circle, user name, signed-in
 * caption) and three clickable rows: log out, exit and cancel. The constructor builds the header
 * panel, then AddItem places each row as an icon label and a text label that share one click
 * action and one hover colouring. Every row closes the form before it runs its callback. Losing
 * activation also closes the form, so any click elsewhere dismisses the menu. The caller supplies
 * the scale factor s and must set Location, because StartPosition is Manual.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace LawDesktop {
    /// <summary>右键菜单：退出账号 / 退出程序 / 取消。窗口带阴影。</summary>
    internal sealed class AccountMenuForm : Form {
        /// <summary>
        /// Callbacks supplied by the owner; each one runs only after the menu has already called
        /// Close.
        /// </summary>
        private readonly Action _logout, _exit;
        public AccountMenuForm(string user, float s, Action logout, Action exit) {
            _logout = logout; _exit = exit;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            // s scales the whole layout, so s = 1.5 gives a 378 x 306 window and a 96-pixel
            // header.
            Width = (int)(252 * s); Height = (int)(204 * s);
            DoubleBuffered = true;

            Panel head = new Panel { Dock = DockStyle.Top, Height = (int)(64 * s), BackColor = Color.FromArgb(248, 250, 252) };
            head.Paint += (sender, e) => {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle ar = new Rectangle((int)(16 * s), (int)(14 * s), (int)(34 * s), (int)(34 * s));
                using (SolidBrush ab = new SolidBrush(Color.FromArgb(37, 99, 235))) g.FillEllipse(ab, ar);
                using (Font af = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold))
                using (SolidBrush ab = new SolidBrush(Color.White)) {
                    StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    // The avatar shows the first character of the user name, or a fixed character
                    // when the name is null or empty, so Substring never runs on an empty string.
                    g.DrawString(string.IsNullOrEmpty(user) ? "律" : user.Substring(0, 1), af, ab, ar, sf);
                    sf.Dispose();
                }
                using (Font tf = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold))
                using (SolidBrush tb = new SolidBrush(Color.FromArgb(15, 23, 42))) g.DrawString(string.IsNullOrEmpty(user) ? "当前账号" : user, tf, tb, (int)(60 * s), (int)(13 * s));
                using (Font tf = new Font("Microsoft YaHei UI", 8.5f))
                using (SolidBrush tb = new SolidBrush(Color.FromArgb(100, 116, 139))) g.DrawString("已登录 · " + AppInfo.Name, tf, tb, (int)(60 * s), (int)(34 * s));
            };
            Controls.Add(head);

            // Row tops are scaled offsets that start directly under the 64*s header, and each row
            // is 36 pixels tall. With s = 1 the rows span 64-100, 104-140 and 148-184 inside the
            // 204-pixel window.
            AddItem("退出账号（切换账号）", "\uE77B", (int)(64 * s), () => { Close(); _logout(); });
            AddItem("退出程序", "\uE7E8", (int)(104 * s), () => { Close(); _exit(); });
            AddItem("取消", "\uE711", (int)(148 * s), () => { Close(); });
        }

        /// <summary>
        /// The icon and text labels both trigger the same click action. Only the text label carries
        /// the hover handlers, and those recolour both labels so the row highlights as one unit.
        /// </summary>
        private void AddItem(string text, string glyph, int top, Action click) {
            Label icon = new Label {
                Text = glyph, Font = new Font("Segoe MDL2 Assets", 9.5f),
                ForeColor = Color.FromArgb(100, 116, 139), BackColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter
            };
            icon.SetBounds(16, top + 8, 20, 20);
            Label item = new Label {
                Text = text, Font = new Font("Microsoft YaHei UI", 9.5f),
                ForeColor = Color.FromArgb(51, 65, 85), BackColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand
            };
            item.SetBounds(42, top, Width - 50, 36);
            EventHandler enter = (a, b) => { item.BackColor = Color.FromArgb(241, 245, 249); icon.BackColor = Color.FromArgb(241, 245, 249); };
            EventHandler leave = (a, b) => { item.BackColor = Color.White; icon.BackColor = Color.White; };
            item.MouseEnter += enter; item.MouseLeave += leave;
            icon.Click += (a, b) => click();
            item.Click += (a, b) => click();
            Controls.Add(icon);
            Controls.Add(item);
        }

        /// <summary>
        /// Closing on deactivate makes a click anywhere outside the menu act the same as choosing
        /// Cancel.
        /// </summary>
        protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); Close(); }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(Color.FromArgb(226, 234, 244))) {
                // Width - 1 and Height - 1 keep the one-pixel border inside the client area;
                // drawing at Width or Height would clip the right and bottom edges.
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            }
        }

        protected override CreateParams CreateParams {
            // Adds class style 0x00020000, the Win32 CS_DROPSHADOW bit, so the borderless window
            // gets a system drop shadow.
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }
    }
}
