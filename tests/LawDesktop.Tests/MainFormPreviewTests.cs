using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace LawDesktop.Tests {
    /// <summary>MainForm's own preview path: download into the cache with its meta, then the HEAD check.</summary>
    public class MainFormPreviewTests {
        /// <summary>Constructs the window without installing its WinForms synchronization context on the
        /// test thread (which runs no message loop), so awaits inside MainForm resume on the pool.</summary>
        static MainForm NewForm() {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            return new MainForm();
        }

        static Task<T> Call<T>(MainForm f, string name, params object[] args) {
            return (Task<T>)typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, args);
        }

        [Fact]
        public async Task FreshCheckByHeadDecidesBetweenLocalCopyAndNewDownload() {
            string tag = "\"v1\"";
            byte[] body = Encoding.UTF8.GetBytes("%PDF-1.4 first version");
            int downloads = 0;
            using (TestSite site = new TestSite(c => {
                c.Response.AddHeader("ETag", tag);
                if (c.Request.Url.AbsolutePath == "/download_file") { downloads++; c.Response.OutputStream.Write(body, 0, body.Length); }
                else if (c.Request.HttpMethod == "HEAD") c.Response.ContentLength64 = body.Length;
            })) {
                site.UseAsSiteRoot();
                string rel = "user_data/f1/案件电子卷宗/" + Guid.NewGuid().ToString("N") + "/起诉状.pdf";
                PreviewPlan plan = PreviewCache.Plan(new Uri(site.Root + "/api/preview_file?path=" + Uri.EscapeDataString(rel)), AppInfo.SiteRoot, TestSite.NewTempDir());
                MainForm f = NewForm();
                try {
                    Assert.Equal(PreviewDownloadStatus.Success, await Call<PreviewDownloadStatus>(f, "DownloadForPreviewAsync", null, plan));
                    Assert.Equal(body, File.ReadAllBytes(plan.LocalPath));
                    Assert.Equal("\"v1\"", PreviewCache.ReadMeta(AppInfo.DataDir, rel).Tag);
                    Assert.Equal(1, downloads);

                    tag = "W/\"v2\"";
                    Assert.False(await Call<bool>(f, "IsLocalFreshAsync", null, plan));
                    tag = "W/\"v1\"";
                    Assert.True(await Call<bool>(f, "IsLocalFreshAsync", null, plan));
                } finally { f.Dispose(); }
            }
        }

        [Fact]
        public async Task UnreachableServerKeepsTheLocalCopy() {
            string root = TestSite.NewTempDir();
            using (TestSite site = new TestSite(c => { })) site.UseAsSiteRoot();
            PreviewPlan plan = PreviewCache.Plan(new Uri(AppInfo.SiteRoot + "/api/preview_file?path=user_data/f1/a/b.png"), AppInfo.SiteRoot, root);
            Directory.CreateDirectory(Path.GetDirectoryName(plan.LocalPath));
            File.WriteAllText(plan.LocalPath, "png");
            MainForm f = NewForm();
            try { Assert.True(await Call<bool>(f, "IsLocalFreshAsync", null, plan)); } finally { f.Dispose(); }
        }
    }
}
