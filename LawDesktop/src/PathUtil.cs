using System;
using System.IO;
using System.Text.RegularExpressions;

namespace LawDesktop {
    internal static class PathUtil {
        /// <summary>在 `net use` 输出里找远程地址含 hostPart 的映射，返回盘符根目录（如 X:\），没有则返回空。</summary>
        public static string ParseNetUseDrive(string netUseText, string hostPart) {
            foreach (string line in (netUseText ?? "").Split('\n')) {
                Match m = Regex.Match(line, @"(?:^|\s)([A-Za-z]:)\s+(\S+)");
                if (m.Success && m.Groups[2].Value.IndexOf(hostPart, StringComparison.OrdinalIgnoreCase) >= 0)
                    return m.Groups[1].Value.ToUpperInvariant() + "\\";
            }
            return "";
        }

        /// <summary>服务器路径 user_data/&lt;律所&gt;/&lt;目录树&gt;（或直接是目录树，正反斜杠均可）→ root 下的同一棵树；
        /// 越出 root 的路径返回空。</summary>
        public static string MapToLocal(string root, string rel) {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(rel)) return "";
            string[] parts = rel.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            int skip = parts.Length > 2 && parts[0] == "user_data" ? 2 : 0;
            string local = root;
            for (int i = skip; i < parts.Length; i++) {
                if (parts[i] == ".." || parts[i].IndexOf(':') >= 0) return "";
                local = Path.Combine(local, parts[i]);
            }
            return local;
        }
    }
}
