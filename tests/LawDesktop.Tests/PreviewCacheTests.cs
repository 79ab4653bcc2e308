/*
 * Tests the document-preview cache and its downloader. A preview URL on the site is planned as a
 * cacheable or an Office preview, with a relative path, an extension and a local file under the
 * cache root. Range requests are answered from a windowed file stream, and an ETag index in the
 * data folder records what each cached file holds. Downloads run against a TestSite server to
 * check streaming, tag and size capture, the cookie header, 404 and cancel handling, and cleanup
 * of the temporary folder.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace LawDesktop.Tests {
    public class PreviewCacheTests {
        /// <summary>
        /// The site origin that Plan compares request URLs against; a URL on another host or port
        /// gets no plan.
        /// </summary>
        const string Site = "http://127.0.0.1:8123";
        const string Rel = "user_data/f1/案件电子卷宗/合同A/客户B/一审/起诉状.pdf";

        [Fact]
        public void PreviewUrlIsPlannedAndMappedToItsLocalPath() {
            string root = TestSite.NewTempDir();
            // The path query is escaped; Plan unescapes it into Rel and maps it under root by
            // dropping user_data/f1.
            PreviewPlan p = PreviewCache.Plan(new Uri(Site + "/api/preview_file?path=" + Uri.EscapeDataString(Rel)), Site, root);
            Assert.Equal(PreviewKind.Cacheable, p.Kind);
            Assert.Equal(Rel, p.Rel);
            Assert.Equal("pdf", p.Ext);
            Assert.Equal(Path.Combine(root, "案件电子卷宗", "合同A", "客户B", "一审", "起诉状.pdf"), p.LocalPath);
            // RelUnderRoot reverses the mapping and gives a forward-slash path relative to root.
            Assert.Equal("案件电子卷宗/合同A/客户B/一审/起诉状.pdf", PreviewCache.RelUnderRoot(root, p.LocalPath));

            // Office files are recognised by extension regardless of case, and with an empty root
            // there is no local path.
            Assert.Equal(PreviewKind.Office, PreviewCache.Plan(new Uri(Site + "/api/preview_file?path=user_data/f1/a/b.DOCX"), Site, "").Kind);
            Assert.Equal("", PreviewCache.Plan(new Uri(Site + "/api/preview_file?path=user_data/f1/a/b.docx"), Site, "").LocalPath);
        }

        [Fact]
        public void OtherRequestsAndEscapingPathsGetNoPlan() {
            Assert.Null(PreviewCache.Plan(new Uri("http://other.example:8123/api/preview_file?path=a/b.pdf"), Site, ""));
            Assert.Null(PreviewCache.Plan(new Uri(Site + "/download_file?path=a/b.pdf"), Site, ""));
            // A .zip preview is neither cacheable nor Office, so it has no plan.
            Assert.Null(PreviewCache.Plan(new Uri(Site + "/api/preview_file?path=a/b.zip"), Site, ""));
            // A path that climbs out of the root with .. maps to an empty string.
            Assert.Equal("", PreviewCache.LocalPathFor("/tmp/root", "user_data/f1/../../etc/passwd"));
            // A sibling folder that only shares the root's name as a prefix does not count as
            // under it.
            Assert.Equal("", PreviewCache.RelUnderRoot("/tmp/root", "/tmp/rootx/a.pdf"));
        }

        [Fact]
        public void RangeHeadersAreParsed() {
            long s, c;
            // Each range becomes a start and a count over a 100-byte file: 10-19 gives 10 bytes,
            // an open end runs to the end of the file, -30 means the last 30 bytes, and an end
            // past the file is clipped to 50 bytes.
            Assert.True(PreviewCache.TryParseRange("bytes=10-19", 100, out s, out c)); Assert.Equal(10, s); Assert.Equal(10, c);
            Assert.True(PreviewCache.TryParseRange("bytes=90-", 100, out s, out c)); Assert.Equal(90, s); Assert.Equal(10, c);
            Assert.True(PreviewCache.TryParseRange("bytes=-30", 100, out s, out c)); Assert.Equal(70, s); Assert.Equal(30, c);
            Assert.True(PreviewCache.TryParseRange("bytes=50-500", 100, out s, out c)); Assert.Equal(50, c);
            // A start at or past the length, or an empty header, fails and leaves start 0 and the
            // whole length as count, ready for a full response.
            Assert.False(PreviewCache.TryParseRange("bytes=100-", 100, out s, out c)); Assert.Equal(0, s); Assert.Equal(100, c);
            Assert.False(PreviewCache.TryParseRange("", 100, out s, out c)); Assert.Equal(100, c);
        }

        [Fact]
        public void RangeStreamReadsOnlyItsPartAndClosesTheFile() {
            string f = Path.Combine(TestSite.NewTempDir(), "x.bin");
            File.WriteAllBytes(f, new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 });
            FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read);
            // Reads 4 bytes from offset 3; disposing the range stream also closes the file stream
            // it was given.
            using (RangeFileStream r = new RangeFileStream(fs, 3, 4)) {
                MemoryStream ms = new MemoryStream();
                r.CopyTo(ms);
                Assert.Equal(new byte[] { 3, 4, 5, 6 }, ms.ToArray());
            }
            Assert.False(fs.CanRead);
        }

        [Fact]
        public void CacheRootRules() {
            // A bare drive root gets a fixed cache folder name appended, an empty setting stays
            // empty, and any other path is used as it is.
            Assert.Equal("D:\\律师办缓存", PreviewCache.ResolveCacheRoot("D:\\"));
            Assert.Equal("", PreviewCache.ResolveCacheRoot(""));
            Assert.Equal("/data/cache", PreviewCache.ResolveCacheRoot("/data/cache"));
            string why;
            // A network share path, or a path on the mapped mirror drive in any letter case, is
            // unsafe, and why names the reason; a local temporary folder is not.
            Assert.True(PreviewCache.IsUnsafeCacheRoot("\\\\nas\\share\\cache", "", out why)); Assert.Contains("\\\\nas", why);
            Assert.True(PreviewCache.IsUnsafeCacheRoot("x:\\律师办缓存", "X:\\", out why)); Assert.Contains("映射盘", why);
            Assert.False(PreviewCache.IsUnsafeCacheRoot(TestSite.NewTempDir(), "X:\\", out why));
            // SameTag ignores a weak W/ prefix and never matches empty tags, so a missing ETag
            // cannot vouch for a cached file.
            Assert.True(PreviewCache.SameTag("W/\"abc\"", "\"abc\""));
            Assert.False(PreviewCache.SameTag("\"abc\"", "\"abd\""));
            Assert.False(PreviewCache.SameTag("", ""));
        }

        [Fact]
        public void MetaIndexIsWrittenReadAndDeletedByPath() {
            string data = TestSite.NewTempDir(), root = TestSite.NewTempDir();
            string local = PreviewCache.LocalPathFor(root, Rel);
            // Stores tag, size and local path keyed by Rel under the data folder; ReadMeta returns
            // null once the entry is gone.
            PreviewCache.WriteMeta(data, Rel, "\"v1\"", 42, local);
            PreviewMeta m = PreviewCache.ReadMeta(data, Rel);
            Assert.Equal("\"v1\"", m.Tag); Assert.Equal(42, m.Size); Assert.Equal(local, m.LocalPath);
            // Deleting by a parent folder of the local file, with true as the last argument,
            // removes the entry of the file beneath it.
            PreviewCache.DeleteMetaByPath(data, Path.Combine(root, "案件电子卷宗", "合同A"), true);
            Assert.Null(PreviewCache.ReadMeta(data, Rel));
            PreviewCache.WriteMeta(data, Rel, "t", 1, local);
            PreviewCache.ClearAllMeta(data);
            Assert.Null(PreviewCache.ReadMeta(data, Rel));
        }

        [Fact]
        public void DownloadIsStreamedToTargetWithItsTag() {
            byte[] body = new byte[300000];
            new Random(1).NextBytes(body);
            string cookieSeen = null;
            using (TestSite site = new TestSite(c => {
                cookieSeen = c.Request.Headers["Cookie"];
                if (c.Request.Url.AbsolutePath != "/f.pdf") { c.Response.StatusCode = 404; return; }
                c.Response.AddHeader("ETag", "\"e1\"");
                c.Response.ContentLength64 = body.Length;
                c.Response.OutputStream.Write(body, 0, body.Length);
            })) {
                // The target's parent folder a does not exist yet, so the download has to create
                // it; tmp holds the partial file while downloading.
                string dir = TestSite.NewTempDir(), target = Path.Combine(dir, "a", "f.pdf"), tmp = Path.Combine(dir, "tmp");
                string tag = null, err; long size = 0, last = 0;
                HttpClient http = new HttpClient();
                PreviewDownloadStatus st = PreviewDownload.DownloadToFile(http, site.Root + "/f.pdf", "sid=1; ", target, tmp,
                    (t, s) => { tag = t; size = s; }, out err, (d, t) => last = d, CancellationToken.None);
                Assert.Equal(PreviewDownloadStatus.Success, st);
                Assert.Equal(body, File.ReadAllBytes(target));
                Assert.Equal("\"e1\"", tag); Assert.Equal(body.Length, size); Assert.Equal(body.Length, last);
                // The cookie string is sent as the Cookie header, apart from surrounding spaces.
                Assert.Equal("sid=1;", cookieSeen.Trim());
                Assert.Empty(Directory.GetFiles(tmp));

                string missing = Path.Combine(dir, "m.pdf");
                // A 404 reply returns Failed, with the status code in err.
                Assert.Equal(PreviewDownloadStatus.Failed, PreviewDownload.DownloadToFile(http, site.Root + "/nope", "", missing, tmp, null, out err, null, CancellationToken.None));
                Assert.Contains("404", err);
                CancellationTokenSource cts = new CancellationTokenSource();
                // Cancelling from the first progress callback returns Canceled and leaves neither
                // a target file nor a partial file in tmp.
                Assert.Equal(PreviewDownloadStatus.Canceled, PreviewDownload.DownloadToFile(http, site.Root + "/f.pdf", "", missing, tmp, null, out err, (d, t) => cts.Cancel(), cts.Token));
                Assert.False(File.Exists(missing));
                Assert.Empty(Directory.GetFiles(tmp));
            }
        }
    }
}
