using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LawDesktop {
    /// <summary>
    /// 预览缓存：站点 /api/preview_file?path=&lt;服务器路径&gt; 的请求改由本地副本应答。
    /// 本地路径与映射盘一致（&lt;根&gt;\&lt;目录树&gt;），索引（ETag、大小）记在 DataDir\preview-meta。
    /// </summary>
    internal static class PreviewCache {
        const string CacheFolderName = "律师办缓存";
        static readonly string[] OfficeExts = { "doc", "docx", "xls", "xlsx", "ppt", "pptx", "wps" };
        static readonly Dictionary<string, string> Mimes = new Dictionary<string, string> {
            { "pdf", "application/pdf" }, { "png", "image/png" }, { "jpg", "image/jpeg" }, { "jpeg", "image/jpeg" },
            { "gif", "image/gif" }, { "bmp", "image/bmp" }, { "webp", "image/webp" }, { "svg", "image/svg+xml" },
            { "txt", "text/plain; charset=utf-8" }, { "mp4", "video/mp4" }, { "mp3", "audio/mpeg" }
        };

        public static PreviewPlan Plan(Uri uri, string siteRoot, string localRoot) {
            Uri site;
            if (uri == null || !Uri.TryCreate(siteRoot ?? "", UriKind.Absolute, out site)) return null;
            if (!string.Equals(uri.Scheme, site.Scheme, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(uri.Host, site.Host, StringComparison.OrdinalIgnoreCase) || uri.Port != site.Port) return null;
            if (!string.Equals(uri.AbsolutePath, site.AbsolutePath.TrimEnd('/') + "/api/preview_file", StringComparison.OrdinalIgnoreCase)) return null;
            string rel = "";
            foreach (string kv in uri.Query.TrimStart('?').Split('&'))
                if (kv.StartsWith("path=")) rel = Uri.UnescapeDataString(kv.Substring(5).Replace('+', ' '));
            string ext = ExtOf(rel);
            if (rel.Length == 0) return null;
            PreviewPlan p = new PreviewPlan { Rel = rel, Ext = ext, LocalPath = "" };
            if (Array.IndexOf(OfficeExts, ext) >= 0) p.Kind = PreviewKind.Office;
            else if (Mimes.ContainsKey(ext)) p.Kind = PreviewKind.Cacheable;
            else return null;
            if (!string.IsNullOrEmpty(localRoot)) p.LocalPath = LocalPathFor(localRoot, rel);
            return p;
        }

        public static string LocalPathFor(string root, string rel) { return PathUtil.MapToLocal(root, rel); }

        /// <summary>root 下文件的目录树路径（以 / 分隔）；不在 root 下返回空。</summary>
        public static string RelUnderRoot(string root, string localPath) {
            string r = (root ?? "").Replace('\\', '/').TrimEnd('/'), p = (localPath ?? "").Replace('\\', '/');
            if (r.Length == 0 || !p.StartsWith(r + "/", StringComparison.OrdinalIgnoreCase)) return "";
            string rel = p.Substring(r.Length + 1).Trim('/');
            return PathUtil.MapToLocal(root, rel).Length > 0 ? rel : "";
        }

        public static string ExtOf(string rel) {
            string name = (rel ?? "").Substring((rel ?? "").LastIndexOfAny(new char[] { '/', '\\' }) + 1);
            int i = name.LastIndexOf('.');
            return i < 0 ? "" : name.Substring(i + 1).ToLowerInvariant();
        }

        /// <summary>选的是盘符根目录时加一层「律师办缓存」；空仍为空。</summary>
        public static string ResolveCacheRoot(string picked) {
            string p = (picked ?? "").Trim();
            if (p.Length == 0) return "";
            if (Regex.IsMatch(p, @"^[A-Za-z]:[\\/]?$")) return p.Substring(0, 2) + "\\" + CacheFolderName;
            if (p == "/") return "/" + CacheFolderName;
            return p;
        }

        /// <summary>网络位置不能做缓存：UNC 路径、映射盘（mappedRoot）及其下、网络驱动器。</summary>
        public static bool IsUnsafeCacheRoot(string root, string mappedRoot, out string why) {
            why = "";
            string r = (root ?? "").Trim();
            if (r.Length == 0) return false;
            if (r.StartsWith("\\\\") || r.StartsWith("//")) { why = "网络共享路径 " + r; return true; }
            string m = (mappedRoot ?? "").Trim().Replace('/', '\\').TrimEnd('\\');
            string rn = r.Replace('/', '\\').TrimEnd('\\');
            if (m.Length > 0 && (string.Equals(rn, m, StringComparison.OrdinalIgnoreCase) || rn.StartsWith(m + "\\", StringComparison.OrdinalIgnoreCase))) {
                why = "映射盘 " + mappedRoot + " 下的 " + r; return true;
            }
            try {
                string pr = Path.GetPathRoot(r);
                if (!string.IsNullOrEmpty(pr) && new DriveInfo(pr).DriveType == DriveType.Network) { why = "网络驱动器 " + pr; return true; }
            } catch { }
            return false;
        }

        /// <summary>系统盘以外的第一个本地固定盘根目录（以分隔符结尾），没有返回空。</summary>
        public static string SuggestSafeCacheRoot() {
            try {
                string sys = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
                foreach (DriveInfo d in DriveInfo.GetDrives()) {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    string root = d.RootDirectory.FullName;
                    if (sys.Length == 0 || string.Equals(root, sys, StringComparison.OrdinalIgnoreCase)) continue;
                    return root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
                }
            } catch { }
            return "";
        }

        public static bool IsUsableRoot(string root) {
            try {
                if (string.IsNullOrEmpty(root) || !Path.IsPathRooted(root)) return false;
                Directory.CreateDirectory(root);
                return Directory.Exists(root);
            } catch { return false; }
        }

        public static bool IsCacheRootConfigured(string cacheRootFile, MirrorConfig mirrorCfg, string cacheRoot) {
            if (!string.IsNullOrEmpty(cacheRoot) || (mirrorCfg != null && mirrorCfg.RootConfigured)) return true;
            try { return File.Exists(cacheRootFile) && File.ReadAllText(cacheRootFile).Trim().Length > 0; } catch { return false; }
        }

        public static string FormatBytes(long n) {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = Math.Max(0, n); int u = 0;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return (u == 0 ? v.ToString("0") : v.ToString("0.#")) + " " + units[u];
        }

        // ---- 索引：每个服务器路径一份 .meta（key=value 行）----
        static string MetaDir(string dataDir) { return Path.Combine(dataDir, "preview-meta"); }

        static string MetaFile(string dataDir, string rel) {
            using (SHA1 sha = SHA1.Create())
                return Path.Combine(MetaDir(dataDir), BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(rel ?? ""))).Replace("-", "") + ".meta");
        }

        public static void WriteMeta(string dataDir, string rel, string tag, long size, string localPath) {
            try {
                Directory.CreateDirectory(MetaDir(dataDir));
                File.WriteAllText(MetaFile(dataDir, rel), "rel=" + rel + "\ntag=" + tag + "\nsize=" + size + "\npath=" + localPath + "\n", Encoding.UTF8);
            } catch (Exception ex) { AppInfo.Log("preview meta write FAILED " + ex.Message); }
        }

        public static PreviewMeta ReadMeta(string dataDir, string rel) {
            try {
                string f = MetaFile(dataDir, rel);
                return File.Exists(f) ? ParseMeta(f) : null;
            } catch { return null; }
        }

        static PreviewMeta ParseMeta(string file) {
            PreviewMeta m = new PreviewMeta();
            foreach (string l in File.ReadAllLines(file, Encoding.UTF8)) {
                int i = l.IndexOf('='); if (i <= 0) continue;
                string k = l.Substring(0, i), v = l.Substring(i + 1);
                if (k == "rel") m.Rel = v; else if (k == "tag") m.Tag = v; else if (k == "path") m.LocalPath = v;
                else if (k == "size") long.TryParse(v, out m.Size);
            }
            return m;
        }

        public static void ClearAllMeta(string dataDir) {
            try { if (Directory.Exists(MetaDir(dataDir))) Directory.Delete(MetaDir(dataDir), true); } catch (Exception ex) { AppInfo.Log("preview meta clear FAILED " + ex.Message); }
        }

        /// <summary>删掉本地路径为 path（isDir 时为 path 下任意文件）的索引。</summary>
        public static void DeleteMetaByPath(string dataDir, string path, bool isDir) {
            try {
                if (!Directory.Exists(MetaDir(dataDir))) return;
                string p = (path ?? "").Replace('\\', '/').TrimEnd('/');
                foreach (string f in Directory.GetFiles(MetaDir(dataDir), "*.meta")) {
                    string lp = (ParseMeta(f).LocalPath ?? "").Replace('\\', '/');
                    if (isDir ? lp.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase) : string.Equals(lp, p, StringComparison.OrdinalIgnoreCase)) File.Delete(f);
                }
            } catch (Exception ex) { AppInfo.Log("preview meta delete FAILED " + ex.Message); }
        }

        // ---- HTTP ----
        /// <summary>ETag 比较：忽略弱标记 W/ 和引号。</summary>
        public static bool SameTag(string a, string b) {
            string x = NormTag(a), y = NormTag(b);
            return x.Length > 0 && x == y;
        }

        static string NormTag(string t) {
            t = (t ?? "").Trim();
            if (t.StartsWith("W/", StringComparison.OrdinalIgnoreCase)) t = t.Substring(2);
            return t.Trim('"');
        }

        /// <summary>带 Cookie 发 HEAD，取 ETag / 长度 / 修改时间；任何失败返回 false。</summary>
        public static bool TryHead(string url, string cookie, out string tag, out long length, out DateTime lastModified) {
            tag = ""; length = -1; lastModified = DateTime.MinValue;
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "HEAD";
                req.Timeout = 8000;
                if (!string.IsNullOrEmpty(cookie)) req.Headers[HttpRequestHeader.Cookie] = cookie;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                    tag = resp.Headers[HttpResponseHeader.ETag] ?? "";
                    length = resp.ContentLength;
                    DateTime lm;
                    string lms = resp.Headers[HttpResponseHeader.LastModified];
                    if (!string.IsNullOrEmpty(lms) && DateTime.TryParse(lms, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out lm))
                        lastModified = DateTime.SpecifyKind(lm, DateTimeKind.Utc);
                    return true;
                }
            } catch { return false; }
        }

        /// <summary>解析 Range: bytes=a-b / a- / -n。返回 false 时 start = 0、count = length。</summary>
        public static bool TryParseRange(string range, long length, out long start, out long count) {
            start = 0; count = length;
            Match m = Regex.Match(range ?? "", @"^\s*bytes\s*=\s*(\d*)\s*-\s*(\d*)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success || (m.Groups[1].Value.Length == 0 && m.Groups[2].Value.Length == 0)) return false;
            long a, b;
            if (m.Groups[1].Value.Length == 0) {
                if (!long.TryParse(m.Groups[2].Value, out b) || b <= 0) return false;
                a = Math.Max(0, length - b); b = length - 1;
            } else {
                if (!long.TryParse(m.Groups[1].Value, out a)) return false;
                if (m.Groups[2].Value.Length == 0 || !long.TryParse(m.Groups[2].Value, out b) || b >= length) b = length - 1;
            }
            if (a >= length || b < a) return false;
            start = a; count = b - a + 1;
            return true;
        }

        public static string MimeType(string ext) {
            string m;
            return Mimes.TryGetValue((ext ?? "").TrimStart('.').ToLowerInvariant(), out m) ? m : "application/octet-stream";
        }

        public static string HtmlPage(string title, string bodyHtml) {
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + HtmlEscape(title) + " - 律师办</title><style>"
                + "body{font-family:'Microsoft YaHei UI',sans-serif;background:#f8fafc;color:#334155;padding:48px}"
                + "h1{font-size:22px}.ok{color:#16a34a}.err{color:#dc2626}code{background:#e2e8f0;padding:2px 6px;border-radius:4px}"
                + "</style></head><body>" + bodyHtml + "</body></html>";
        }

        public static string HtmlEscape(string s) {
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
