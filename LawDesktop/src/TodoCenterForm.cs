using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LawDesktop {
    /// <summary>
    /// 待办中心：/api/my_deadlines 的四组期限（超期 / 今日到期 / 开庭听证 / 待核实）各占一个标签页，
    /// 双击一行打开对应程序。
    /// </summary>
    internal sealed class TodoCenterForm : Form {
        static readonly string[] Keys = { "overdue", "today", "hearings", "verify" };
        static readonly string[] Names = { "超期", "今日到期", "开庭听证", "待核实" };

        /// <summary>kind picks the first tab ("overdue", "today", "hearings" or "hearing", "verify").</summary>
        public TodoCenterForm(string json, string kind, float scale, Action<int> openProc) {
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size((int)(760 * scale), (int)(480 * scale));
            MinimumSize = new Size((int)(480 * scale), (int)(300 * scale));
            Font = new Font("Microsoft YaHei UI", 9.5f);
            BackColor = Color.White;
            ShowIcon = false;
            ModernDialogChrome.Attach(this, "待办中心", "双击一行打开对应程序");

            Dictionary<string, object> data = null;
            try { data = new JavaScriptSerializer().DeserializeObject(json ?? "") as Dictionary<string, object>; } catch (Exception) { }
            TabControl tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point((int)(12 * scale), (int)(5 * scale)) };
            int first = 0;
            for (int i = 0; i < Keys.Length; i++) {
                object list;
                object[] items = data != null && data.TryGetValue(Keys[i], out list) ? list as object[] : null;
                int n = items == null ? 0 : items.Length;
                TabPage page = new TabPage(Names[i] + " (" + n + ")") { BackColor = Color.White };
                if (n == 0) {
                    page.Controls.Add(new Label {
                        Text = data == null ? "暂无事项（数据无法读取）" : "暂无事项", Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(100, 116, 139)
                    });
                } else {
                    ListView lv = new ListView {
                        View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
                        Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.Nonclickable
                    };
                    lv.Columns.Add("到期日", (int)(110 * scale));
                    lv.Columns.Add("事项", (int)(300 * scale));
                    lv.Columns.Add("案件", (int)(300 * scale));
                    foreach (object o in items) {
                        Dictionary<string, object> d = o as Dictionary<string, object>;
                        if (d == null) continue;
                        int pid;
                        int.TryParse(Str(d, "proc_id"), out pid);
                        ListViewItem it = new ListViewItem(new[] { Str(d, "due"), Str(d, "title"), Str(d, "case") }) { Tag = pid };
                        if (i == 0) it.ForeColor = Color.FromArgb(185, 28, 28);
                        lv.Items.Add(it);
                    }
                    // ItemActivate is the double-click (or Enter) on a row.
                    lv.ItemActivate += delegate {
                        if (lv.SelectedItems.Count == 0 || openProc == null) return;
                        int pid = (int)lv.SelectedItems[0].Tag;
                        if (pid > 0) openProc(pid);
                    };
                    page.Controls.Add(lv);
                }
                tabs.TabPages.Add(page);
                if (kind == Keys[i] || (kind == "hearing" && i == 2)) first = i;
            }
            Controls.Add(tabs);
            tabs.SelectedIndex = first;
        }

        static string Str(Dictionary<string, object> d, string key) {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }
    }
}
