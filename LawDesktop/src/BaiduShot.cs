/*
 * Takes a PNG screenshot of a web page by hosting a WebView2 control in an off-screen borderless
 * form. The form runs on its own STA thread with its own message loop. Once the form is shown, the
 * code creates the WebView2 environment, navigates, waits a fixed time and captures the preview.
 * It then closes the form, which ends the loop and signals the waiting caller.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace LawDesktop {
    /// <summary>百度搜索快递单号后截图，WebView2 用户数据文件夹为 DataDir\wv2。
    /// WebView2 离屏截图：独立线程、短生命周期，截完关闭窗口。</summary>
    public static class BaiduShot {
        public static byte[] Capture(string url, int waitMs) {
            byte[] result = null;
            // Set in the worker's finally block, whether or not the capture succeeded.
            ManualResetEvent done = new ManualResetEvent(false);
            Form host = null;

            Thread wt = new Thread(() => {
                try {
                    host = new Form { Width = 1280, Height = 900, StartPosition = FormStartPosition.Manual,
                                      Location = new System.Drawing.Point(-3000, -3000), ShowInTaskbar = false,
                                      FormBorderStyle = FormBorderStyle.None };
                    WebView2 wv = new WebView2 { Dock = DockStyle.Fill };
                    host.Controls.Add(wv);
                    host.Shown += async (s, ev) => {
                        try {
                            string userDataFolder = Path.Combine(AppInfo.DataDir, "wv2");
                            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                            await wv.EnsureCoreWebView2Async(env);
                            wv.CoreWebView2.Navigate(url);
                            // Waits a fixed waitMs rather than for a navigation event, so a slow
                            // page may be captured before it finishes loading.
                            await System.Threading.Tasks.Task.Delay(waitMs);
                            using (MemoryStream ms = new MemoryStream()) {
                                await wv.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                                result = ms.ToArray();
                            }
                        } catch (Exception ex) { AppInfo.Log("baidu capture FAILED " + ex.Message);
                        } finally { try { host.Close(); } catch { } }
                    };
                    Application.Run(host);
                } catch (Exception ex) { AppInfo.Log("baidu shot thread FAILED " + ex.Message);
                } finally { try { done.Set(); } catch { } }
            });
            // WebView2 and WinForms need a single-threaded apartment; the thread runs in the
            // background so it does not keep the process alive.
            wt.SetApartmentState(ApartmentState.STA);
            wt.IsBackground = true;
            wt.Start();
            // Blocks for up to 60 seconds and returns whatever result holds at that point, which
            // is null if the capture failed or had not finished.
            done.WaitOne(60000);
            return result;
        }
    }
}
