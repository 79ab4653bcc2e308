/*
 * Drives the main window and its helper forms through reflection: private methods such as
 * ShowSettings, InitAsync and PromptInstall are invoked directly, private fields such as side and
 * env are read back, and protected handlers are called to simulate mouse and list input. A modal
 * dialog blocks the call that opens it, so OnDialog starts a WinForms timer beforehand; the
 * dialog's own modal loop pumps the timer's ticks, and the callback acts on the dialog from inside
 * that loop. Each MainForm test clears WindowsFormsSynchronizationContext.AutoInstall before
 * constructing the form and disposes the form in a finally block. Several tests check files the
 * app writes under AppInfo.DataDir.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LawDesktop.Tests {
    public class MainWindowTests {
        /// <summary>
        /// Matches public and non-public instance members, and no static ones; every reflection
        /// lookup in this class uses it.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        /// <summary>
        /// Calls the protected Control handler named by what, such as OnMouseDown, with a single
        /// left-button click at p, so the control reacts as if to real mouse input without any
        /// window message.
        /// </summary>
        static void Mouse(Control c, string what, Point p) {
            typeof(Control).GetMethod(what, Any).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0) });
        }

        /// <summary>Runs act on the next modal form that opens (a dialog or a message box), from a timer its
        /// modal loop pumps.</summary>
        internal static Timer OnDialog(Action<Form> act) {
            // Ticks every 100 ms until a modal form appears, so it must be started before the call
            // that shows the dialog.
            Timer t = new Timer { Interval = 100 };
            t.Tick += delegate {
                // Modal is true only for a form shown with ShowDialog or a message box, so the
                // non-modal main window is skipped.
                Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal);
                if (d == null) return;
                // Stopped before act runs, so act runs once, on the first modal form found.
                t.Stop();
                act(d);
            };
            t.Start();
            // Returned so a caller can stop the timer if no dialog ever appears.
            return t;
        }

        /// <summary>
        /// Flattens every descendant depth-first, each parent before its children, so tests can
        /// find a control without knowing the dialog's layout.
        /// </summary>
        internal static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        [Fact]
        public void SettingsOffersTheThreeFontStepsAndSavesTheChosenOne() {
            // Stops WinForms from installing its synchronization context when the first control is
            // created.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            MainForm f = new MainForm();
            try {
                ComboBox font = null;
                // Registered before ShowSettings, whose Invoke blocks until the dialog closes: the
                // callback picks the combo box that lists "小", selects "大" and clicks "保存".
                OnDialog(d => {
                    font = All(d).OfType<ComboBox>().First(c => c.Items.Contains("小"));
                    font.SelectedItem = "大";
                    All(d).OfType<Button>().First(b => b.Text == "保存").PerformClick();
                });
                typeof(MainForm).GetMethod("ShowSettings", Any).Invoke(f, null);
                Assert.Equal(new object[] { "小", "中（默认）", "大" }, font.Items.Cast<object>().ToArray());
                // "大" is the third of three items and is saved as "2", the zero-based index of the
                // chosen step.
                Assert.Equal("2", File.ReadAllText(Path.Combine(AppInfo.DataDir, "font-scale.txt")));
                Assert.Equal("大", ((SidebarView)typeof(MainForm).GetField("side", Any).GetValue(f)).FontLabel);
            } finally { f.Dispose(); }
        }

        [Fact]
        public void SidebarRowClickSelectsAndEdgeDragIsSaved() {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            MainForm f = new MainForm();
            try {
                SidebarView side = (SidebarView)typeof(MainForm).GetField("side", Any).GetValue(f);
                // A fixed height gives RowRects a known area for the row layout.
                side.Height = 700;
                Assert.Contains(side.Rows, r => r.Path == "/logistics");
                int row = side.Rows.FindIndex(r => r.Path == "/cases");
                // RowRects returns rectangles in Rows order, so the index from FindIndex picks the
                // /cases row.
                Rectangle rect = ((List<Rectangle>)typeof(SidebarView).GetMethod("RowRects", Any).Invoke(side, null))[row];
                Point mid = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                // A press and a release at the same point count as a row click and select that
                // row.
                Mouse(side, "OnMouseDown", mid);
                Mouse(side, "OnMouseUp", mid);
                Assert.Equal(row, side.Selected);

                // A press on the last pixel column (Width - 1) grabs the right edge; moving to
                // x=260 and releasing there resizes the view to 260 and writes "260" to
                // sidebar.txt.
                Mouse(side, "OnMouseDown", new Point(side.Width - 1, 300));
                Mouse(side, "OnMouseMove", new Point(260, 300));
                Mouse(side, "OnMouseUp", new Point(260, 300));
                Assert.Equal(260, side.Width);
                Assert.Equal("260", File.ReadAllText(Path.Combine(AppInfo.DataDir, "sidebar.txt")));
            } finally { f.Dispose(); }
        }

        [Fact]
        public void TodoCenterOpensOnTheAskedTabAndOpensAProceeding() {
            // Two lists are filled (overdue, hearings) and two are empty (today, verify); opening
            // the hearing item must pass its proc_id 2250 to the callback.
            string json = "{\"ok\":true,\"overdue\":[{\"proc_id\":7,\"title\":\"举证期限\",\"case\":\"甲诉乙\",\"due\":\"2026-12-01\"}],\"today\":[],"
                + "\"hearings\":[{\"proc_id\":2250,\"title\":\"开庭\",\"case\":\"华信案\",\"due\":\"2026-12-18\"}],\"verify\":[]}";
            int opened = 0;
            // "hearings" picks the starting tab; the callback records the id of the proceeding
            // that gets opened.
            using (TodoCenterForm t = new TodoCenterForm(json, "hearings", 1f, id => opened = id)) {
                t.Show();
                TabControl tabs = (TabControl)t.Controls[0];
                Assert.Equal(2, tabs.SelectedIndex);
                Assert.Equal("开庭听证 (1)", tabs.SelectedTab.Text);
                // An empty tab, here the one at index 1, holds a Label instead of a list.
                Assert.IsType<Label>(tabs.TabPages[1].Controls[0]);
                ListView lv = (ListView)tabs.SelectedTab.Controls[0];
                lv.Items[0].Selected = true;
                // Raises ItemActivate directly, as a double-click would, on the selected first
                // item.
                typeof(ListView).GetMethod("OnItemActivate", Any).Invoke(lv, new object[] { EventArgs.Empty });
                Assert.Equal(2250, opened);
            }
        }

        [Fact]
        public void StartUsesATempProfileWhenTheDataFolderHasNoRoomForOne() {
            // Moves any existing profile folder aside to .kept, then writes a plain file at its
            // path, so no profile directory can be created there.
            string udf = Path.Combine(AppInfo.DataDir, "WebView2"), kept = udf + ".kept";
            if (Directory.Exists(udf)) Directory.Move(udf, kept);
            File.WriteAllText(udf, "");
            WindowsFormsSynchronizationContext.AutoInstall = false;
            MainForm f = new MainForm();
            string failed = null;
            // Records the title of any modal dialog that appears during start-up and closes it, so
            // a failure dialog cannot stall the wait loop.
            Timer closer = OnDialog(d => { failed = d.Text; d.Close(); });
            try {
                typeof(MainForm).GetMethod("InitAsync", Any).Invoke(f, null);
                // Pumps messages up to 300 times with 100 ms sleeps, about 30 seconds, and stops
                // early when a dialog appears or env is set.
                for (int i = 0; i < 300 && failed == null && typeof(MainForm).GetField("env", Any).GetValue(f) == null; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
                Assert.Null(failed);
                Assert.NotNull(typeof(MainForm).GetField("env", Any).GetValue(f));
            } finally {
                closer.Stop();
                f.Dispose();
                // The blocking file is deleted first, because Directory.Move fails when the target
                // path already exists.
                File.Delete(udf);
                if (Directory.Exists(kept)) Directory.Move(kept, udf);
            }
        }

        [Fact]
        public void UpdateStartsNoSetupThatOurPublisherDidNotSign() {
            string bin = TestSite.NewTempDir(), calls = Path.Combine(bin, "calls.txt"), oldPath = Environment.GetEnvironmentVariable("PATH");
            // A shell script named cmd.exe that appends its arguments to calls.txt; with its
            // folder first on PATH, any launch through cmd leaves a record.
            File.WriteAllText(Path.Combine(bin, "cmd.exe"), "#!/bin/sh\necho \"$@\" >> '" + calls + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "cmd.exe")).WaitForExit();
            string setup = Path.Combine(TestSite.NewTempDir(), "lawdesk-setup-9.9.9.exe");
            // 400000 zero bytes carry no publisher signature, so PromptInstall must neither start
            // the file nor delete it.
            File.WriteAllBytes(setup, new byte[400000]);
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + oldPath);
            WindowsFormsSynchronizationContext.AutoInstall = false;
            try {
                using (MainForm f = new MainForm()) typeof(MainForm).GetMethod("PromptInstall", Any).Invoke(f, new object[] { "9.9.9", setup });
                // Gives any started process half a second to write calls.txt before the check.
                System.Threading.Thread.Sleep(500);
                Assert.False(File.Exists(calls));
                Assert.True(File.Exists(setup));
            } finally { Environment.SetEnvironmentVariable("PATH", oldPath); }
        }

        [Fact]
        public void ToastsStackAtTheBottomRight() {
            Rectangle wa = new Rectangle(0, 0, 1600, 1000);
            // Two toasts, passed 0 and 1, are placed against the same 1600x1000 work area.
            using (ToastForm a = new ToastForm("t", "b", 1f, 0, wa, null))
            using (ToastForm b = new ToastForm("t", "b", 1f, 1, wa, null)) {
                a.Place(); b.Place();
                // The first toast fits inside the work area, its right edge less than 40 pixels
                // from the area's right edge; the second sits wholly above it.
                Assert.True(a.Right <= wa.Right && a.Bottom <= wa.Bottom && a.Right > wa.Right - 40);
                Assert.True(b.Bottom <= a.Top);
            }
        }
    }
}
