using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace LawDesktop {
    internal static class PreviewDownload {
        /// <summary>
        /// 带 Cookie GET url，流式写入 tmpDir 下的临时文件，完成后移到 target。
        /// onMeta 收到 ETag 和长度；token 触发为 Canceled，其余失败为 Failed（err 说明原因）；target 不会留下半截文件。
        /// </summary>
        public static PreviewDownloadStatus DownloadToFile(HttpClient http, string url, string cookie, string target, string tmpDir,
            Action<string, long> onMeta, out string err, Action<long, long> progress, CancellationToken token) {
            err = "";
            string tmp = Path.Combine(tmpDir, Guid.NewGuid().ToString("N") + ".part");
            try {
                Directory.CreateDirectory(tmpDir);
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
                if (!string.IsNullOrEmpty(cookie)) req.Headers.TryAddWithoutValidation("Cookie", cookie);
                using (HttpResponseMessage resp = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token).GetAwaiter().GetResult()) {
                    if (!resp.IsSuccessStatusCode) { err = "HTTP " + (int)resp.StatusCode; return PreviewDownloadStatus.Failed; }
                    long total = resp.Content.Headers.ContentLength ?? -1, done = 0;
                    using (Stream src = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (FileStream dst = new FileStream(tmp, FileMode.Create, FileAccess.Write)) {
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                            token.ThrowIfCancellationRequested();
                            dst.Write(buf, 0, n);
                            done += n;
                            if (progress != null) progress(done, total);
                        }
                    }
                    string tag = resp.Headers.ETag != null ? resp.Headers.ETag.ToString() : "";
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(tmp, target);
                    if (resp.Content.Headers.LastModified.HasValue) File.SetLastWriteTimeUtc(target, resp.Content.Headers.LastModified.Value.UtcDateTime);
                    if (onMeta != null) onMeta(tag, done);
                    return PreviewDownloadStatus.Success;
                }
            } catch (Exception ex) {
                if (token.IsCancellationRequested) { err = "canceled"; return PreviewDownloadStatus.Canceled; }
                err = ex.GetBaseException().Message;
                return PreviewDownloadStatus.Failed;
            } finally {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }
}
