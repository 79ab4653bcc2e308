/*
 * Tests the local mirror of the server's case files: mapping server paths and net use output onto
 * a local tree, keeping one stamped old copy per file and swapping it back, cleaning old copies by
 * age and size, visit history, and the MirrorForm window. MirrorForm's private fields and methods
 * are reached by reflection through Field and Call. The form also takes a WebView2 environment and
 * a request delegate; tests pass null for these or a delegate that returns a fixed reply. Modal
 * dialogs opened by form actions are closed through MainWindowTests.OnDialog, which is set up
 * before the action runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace LawDesktop.Tests {
    public class MirrorTests {
        /// <summary>
        /// Captured net use output with two mapped drives: Y: to a UNC share and X: to a web
        /// address whose host contains lvshiban.
        /// </summary>
        const string NetUse = "New connections will be remembered.\r\n\r\n\r\n" +
            "Status       Local     Remote                    Network\r\n\r\n" +
            "-------------------------------------------------------------------------------\r\n" +
            "OK           Y:        \\\\nas\\public               Microsoft Windows Network\r\n" +
            "OK           X:        https://lvshiban.example/zm Web Client Network\r\n" +
            "The command completed successfully.\r\n";

        /// <summary>
        /// Instance members that are not public only, so Field and Call reach MirrorForm's private
        /// instance members and nothing static or public.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Instance;
        static object Field(MirrorForm m, string name) { return typeof(MirrorForm).GetField(name, Any).GetValue(m); }
        static object Call(MirrorForm m, string name, params object[] args) { return typeof(MirrorForm).GetMethod(name, Any).Invoke(m, args); }

        [Fact]
        public void NetUseDriveAndServerPathsMapToLocalTrees() {
            // Returns the drive whose remote contains the given host, here X:\, and an empty
            // string when no line matches.
            Assert.Equal("X:\\", PathUtil.ParseNetUseDrive(NetUse, "lvshiban"));
            Assert.Equal("", PathUtil.ParseNetUseDrive(NetUse, "other-host"));
            string root = TestSite.NewTempDir(), want = Path.Combine(root, "案件电子卷宗", "合同A", "一审", "a.pdf");
            // A server path under user_data/f1 with forward slashes and a bare relative path with
            // backslashes map to the same file: the two leading segments are dropped and either
            // separator is accepted.
            Assert.Equal(want, PathUtil.MapToLocal(root, "user_data/f1/案件电子卷宗/合同A/一审/a.pdf"));
            Assert.Equal(want, PathUtil.MapToLocal(root, "案件电子卷宗\\合同A\\一审\\a.pdf"));
            Assert.Equal(want, MirrorService.MirrorPathFromRel(new MirrorConfig { Root = root }, "user_data\\f1\\案件电子卷宗\\合同A\\一审\\a.pdf"));
        }

        [Fact]
        public void MoveToOldKeepsOneStampedCopyThatRestoreSwapsWithTheLiveCopy() {
            MirrorConfig cfg = new MirrorConfig { Root = TestSite.NewTempDir() };
            string file = Path.Combine(cfg.Root, "案件电子卷宗", "一审", "起诉状.v2.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "old");
            // Each call moves the live file into the old folder; the second call replaces the
            // first copy, so one file holding "older" remains.
            MirrorService.MoveToOld(cfg, file);
            File.WriteAllText(file, "older");
            MirrorService.MoveToOld(cfg, file);
            string oldDir = Path.Combine(cfg.Root, MirrorService.OldFolderName, "案件电子卷宗", "一审");
            string[] olds = Directory.GetFiles(oldDir);
            Assert.Single(olds);
            Assert.False(File.Exists(file));
            Assert.Equal("older", File.ReadAllText(olds[0]));
            Assert.True((DateTime.Now - File.GetLastWriteTime(olds[0])).TotalMinutes < 1);

            // A new live file turns the restore below into a swap: the old copy comes back and the
            // live one becomes the old copy.
            File.WriteAllText(file, "live");
            using (MirrorForm m = new MirrorForm(cfg, 1f, null, null, null)) {
                m.Show();
                ListView old = (ListView)Field(m, "oldList");
                IntPtr handle = old.Handle; // under Mono a list selects items only once it has a handle
                old.Items[0].Selected = true;
                // Closes any modal dialog RestoreOldSelected opens, so the call can return.
                MainWindowTests.OnDialog(d => d.Close());
                Call(m, "RestoreOldSelected");
            }
            Assert.Equal("older", File.ReadAllText(file));
            Assert.Equal("live", File.ReadAllText(Assert.Single(Directory.GetFiles(oldDir))));
        }

        [Fact]
        public void MirrorTabListsSitBelowTheirTopPanels() {
            using (MirrorForm m = new MirrorForm(new MirrorConfig { Root = TestSite.NewTempDir() }, 1f, null, null, null)) {
                // Each of the first three tabs holds one top-docked panel and one fill-docked
                // list; after layout the list must start at the panel's bottom, with no overlap.
                foreach (TabPage p in ((TabControl)Field(m, "tabs")).TabPages.Cast<TabPage>().Take(3)) {
                    p.PerformLayout();
                    Control top = p.Controls.Cast<Control>().Single(c => c.Dock == DockStyle.Top);
                    Assert.Equal(top.Bottom, p.Controls.Cast<Control>().Single(c => c.Dock == DockStyle.Fill).Top);
                }
            }
        }

        [Fact]
        public async Task PreviewOfTheFirstSelectedRowWaitsForItsView() {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // A real WebView2 environment with its own temporary user data folder, given to the
            // form for its preview views.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, TestSite.NewTempDir(), null);
            string file = Path.Combine(TestSite.NewTempDir(), "庭审笔录.txt");
            File.WriteAllText(file, "笔录");
            using (MirrorForm m = new MirrorForm(new MirrorConfig { Root = TestSite.NewTempDir() }, 1f, env, null, null)) {
                WebView2 pv = (WebView2)Field(m, "pvLocal");
                // The view may not be initialised yet; LoadInto must wait for it and then navigate
                // to the file, whose name ends the source URL.
                await (Task)Call(m, "LoadInto", pv, file);
                Assert.EndsWith("/庭审笔录.txt", pv.Source.ToString());
            }
        }

        [Fact]
        public async Task CheckListsServerDifferencesAndReportsAnUnreadableReplyAsAFailure() {
            // Records a visit to 2250, the proceeding that the second reply below lists.
            VisitStore.Record(2250);
            string reply = "ERR:TypeError: Failed to fetch";
            // The delegate returns whatever reply holds at call time, so reassigning it changes
            // what the next RunCheck receives.
            using (MirrorForm m = new MirrorForm(new MirrorConfig { Root = TestSite.NewTempDir(), Enabled = true }, 1f, null, u => Task.FromResult(reply), null)) {
                Label hint = (Label)Field(m, "diffHint");
                await (Task)Call(m, "RunCheck");
                // An ERR: reply is not JSON and must be reported as a failed check.
                Assert.StartsWith("  检查失败", hint.Text);
                // The server lists one file that the empty mirror root lacks, giving one
                // difference of kind "缺失".
                reply = "{\"ok\":true,\"procs\":{\"2250\":{\"name\":\"一审\",\"files\":[{\"rel\":\"起诉状.pdf\",\"path\":\"user_data/f1/案件电子卷宗/起诉状.pdf\",\"size\":3,\"mtime\":1765700000}]}}}";
                await (Task)Call(m, "RunCheck");
                Assert.Contains("发现 1 处差异", hint.Text);
                Assert.Equal("缺失", ((ListView)Field(m, "diffList")).Items[0].Text);
            }
        }

        [Fact]
        public void RejectedRootLeavesTheLiveSettingsAsTheyWere() {
            MirrorConfig cfg = new MirrorConfig { Root = TestSite.NewTempDir() };
            string root = cfg.Root;
            using (MirrorForm m = new MirrorForm(cfg, 1f, null, null, null)) {
                ((TextBox)Field(m, "txtRoot")).Text = "";
                ((CheckBox)Field(m, "chkEnabled")).Checked = true;
                MainWindowTests.OnDialog(d => d.Close());
                Button save = MainWindowTests.All(m).OfType<Button>().Single(b => b.Text == "保存设置");
                // Invoking OnClick runs the button's Click handlers without showing the form.
                typeof(Button).GetMethod("OnClick", Any).Invoke(save, new object[] { EventArgs.Empty });
            }
            Assert.Equal(root, cfg.Root);
            Assert.False(cfg.Enabled);
        }

        [Fact]
        public void CleanOldRemovesByAgeThenBySize() {
            MirrorConfig cfg = new MirrorConfig { Root = TestSite.NewTempDir() };
            // Old copies live under OldFolderName inside the root, in the same subfolders as the
            // live tree.
            string dir = Path.Combine(cfg.Root, MirrorService.OldFolderName, "a");
            Directory.CreateDirectory(dir);
            string stale = Path.Combine(dir, "x.1.pdf"), fresh = Path.Combine(dir, "y.1.pdf");
            File.WriteAllText(stale, "1"); File.WriteAllText(fresh, "2");
            // 40 days is past the 30-day limit passed below, so the first pass removes only stale.
            File.SetLastWriteTime(stale, DateTime.Now.AddDays(-40));
            MirrorService.CleanOld(cfg, 30);
            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(fresh));
            // A size cap of zero gigabytes makes the second pass remove the remaining copy even
            // though it is recent.
            cfg.MaxOldGB = 0;
            MirrorService.CleanOld(cfg, 30);
            Assert.False(File.Exists(fresh));
        }

        [Fact]
        public void AsItemsEnumeratesSerializerArrays() {
            // Yields the elements of an ArrayList, the form a serializer uses for arrays, and
            // nothing for null or for any other value, including a string.
            Assert.Empty(MirrorService.AsItems(null));
            Assert.Equal(new object[] { 1, "a" }, MirrorService.AsItems(new ArrayList { 1, "a" }).ToArray());
            Assert.Empty(MirrorService.AsItems("text"));
        }

        [Fact]
        public void RecentListsRecordedVisitsNewestFirst() {
            string f = Path.Combine(AppInfo.DataDir, "visits.txt");
            // Lines take the form id|UTC ticks; proceeding 5 was visited ten days ago.
            File.WriteAllText(f, "5|" + DateTime.UtcNow.AddDays(-10).Ticks + "\n");
            VisitStore.Record(2250);
            VisitStore.Record(31);
            // Recent(days) keeps the visits within that many days, newest first: 31 then 2250
            // within 7 days, with 5 added within 30.
            Assert.Equal(new List<int> { 31, 2250 }, VisitStore.Recent(7));
            Assert.Equal(new List<int> { 31, 2250, 5 }, VisitStore.Recent(30));
        }
    }
}
