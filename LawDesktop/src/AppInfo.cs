/*
 * Holds the application-wide constants and paths: the name and version, the install directory, a
 * writable data directory chosen by probing candidates, and the server root read from an optional
 * file. The static constructor runs once before first use. It copies legacy data files into the
 * chosen data directory and then logs the resolved paths. DataDir is cached after the first
 * successful probe, and Log, the migration and other callers all write under it. Each file
 * operation here catches its own exceptions, so path resolution and logging do not throw.
 */
using System;
using System.IO;
using System.Text;

namespace LawDesktop {
    internal static class AppInfo {
        public const string Name = "norbevik";
        public const string Version = "3.18.32";

        /// <summary>
        /// Cache for DataDir; it stays null until the first probe completes, and after that the
        /// same directory is returned for the rest of the process.
        /// </summary>
        private static string _dataDir = null;

        public static string BaseDir {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        // 可写数据目录探测：优先 BaseDir\data（便携运行可用），只读失败则回退 %LOCALAPPDATA%\LawDesktop
        public static string DataDir {
            get {
                if (_dataDir != null) return _dataDir;
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) ?? "";
                string pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) ?? "";
                // A case-insensitive prefix check against both Program Files folders decides
                // whether the install-directory data folder is left out of the candidates.
                bool underProgramFiles = (!string.IsNullOrEmpty(pf) && BaseDir.StartsWith(pf, StringComparison.OrdinalIgnoreCase))
                                      || (!string.IsNullOrEmpty(pfx86) && BaseDir.StartsWith(pfx86, StringComparison.OrdinalIgnoreCase));
                string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // 安装版（Program Files 下）：绝不写 BaseDir\data（UAC 虚拟化会把它重定向到不可见的
                // VirtualStore，导致设置/登录态无法持久化，且覆盖升级时这里的数据会被静默丢弃）；
                // 直接用 %LOCALAPPDATA%，多个候选目录依次尝试，最差情况也要落到 %TEMP% 兜底非空目录
                string[] cands = underProgramFiles
                    ? new string[] { Path.Combine(la, "LawDesktop"), Path.Combine(la, Name, "data"), Path.Combine(Path.GetTempPath(), "LawDesktop") }
                    : new string[] { Path.Combine(BaseDir, "data"), Path.Combine(la, "LawDesktop"), Path.Combine(la, Name, "data"), Path.Combine(Path.GetTempPath(), "LawDesktop") };
                foreach (string cand in cands) {
                    try {
                        if (string.IsNullOrEmpty(cand)) continue;
                        // A candidate wins only if a probe file can be created in it and then
                        // deleted; any exception moves on to the next candidate.
                        Directory.CreateDirectory(cand);
                        string t = Path.Combine(cand, ".wtest");
                        File.WriteAllText(t, "1");
                        File.Delete(t);
                        _dataDir = cand; return cand;
                    } catch { continue; }
                }
                // If every candidate fails, the temp directory itself is used as the last resort
                // and cached like any other result.
                _dataDir = Path.GetTempPath();
                return _dataDir;
            }
        }

        // 站点地址：优先读取安装目录下的 server-url.txt，否则默认域名
        public static string SiteRoot {
            get {
                try {
                    string f = Path.Combine(BaseDir, "server-url.txt");
                    if (File.Exists(f)) {
                        string u = File.ReadAllText(f).Trim();
                        // Only text that starts with http is accepted, and trailing slashes are
                        // removed so that Url can append a path beginning with '/'. The file is
                        // read again on every access.
                        if (u.StartsWith("http")) return u.TrimEnd('/');
                    }
                } catch { }
                return "https://desk-server.example";
            }
        }

        // 升级迁移：旧版数据存在 BaseDir\data；新版数据目录可能变了（之前 Program Files 下静默丢数据）。
        // 仅当目标目录里还没有该文件时才复制，绝不覆盖新版数据
        private static void MigrateLegacyData() {
            try {
                string src = Path.Combine(BaseDir, "data");
                string dst = DataDir;
                // Skips the migration when the legacy folder already is the data directory,
                // comparing full paths case-insensitively and without trailing backslashes.
                if (string.IsNullOrEmpty(dst) || string.Equals(Path.GetFullPath(src).TrimEnd('\\'), Path.GetFullPath(dst).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
                if (!Directory.Exists(src)) return;
                string[] names = { "server-url.txt", "settings.json", "mirror.json", "mirror.cfg", "prefs.json", "token.txt" };
                foreach (string n in names) {
                    try {
                        string sf = Path.Combine(src, n), df = Path.Combine(dst, n);
                        if (File.Exists(sf) && !File.Exists(df)) File.Copy(sf, df, true);
                    } catch { }
                }
            } catch { }
        }

        static AppInfo() {
            try { MigrateLegacyData(); } catch { }
            try { Log("DataDir=" + DataDir + " | BaseDir=" + BaseDir + " | Version=" + Version); } catch { }
        }

        // 拼完整地址
        public static string Url(string path) {
            // For example, Url("cases") returns SiteRoot + "/cases". A null or empty path yields
            // the login page, and a path that already starts with http is returned unchanged.
            if (string.IsNullOrEmpty(path)) return SiteRoot + "/login";
            if (path.StartsWith("http")) return path;
            if (!path.StartsWith("/")) path = "/" + path;
            return SiteRoot + path;
        }

        public static void Log(string m) {
            try {
                string p = Path.Combine(DataDir, "client.log");
                // Appends one timestamped line per call; failures are ignored, so logging cannot
                // break its callers.
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m + "\r\n", Encoding.UTF8);
            } catch { }
        }
    }
}
