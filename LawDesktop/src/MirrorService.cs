using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace LawDesktop {
    /// <summary>本地卷宗副本的文件操作：服务器路径映射、旧版本（_旧版本）移入与清理。</summary>
    internal static class MirrorService {
        public const string OldFolderName = "_旧版本";
        public const string TempFolderName = "_临时";

        /// <summary>JavaScriptSerializer 给出的数组（ArrayList / object[]）逐项返回；null 不返回任何项。</summary>
        public static IEnumerable<object> AsItems(object obj) {
            // A string is also IEnumerable, so it is excluded rather than split into chars. null
            // fails the cast and yields nothing.
            IEnumerable list = obj as IEnumerable;
            if (list == null || obj is string) yield break;
            foreach (object o in list) yield return o;
        }

        public static string MirrorPathFromRel(MirrorConfig cfg, string serverPath) {
            return PathUtil.MapToLocal(cfg.Root, serverPath);
        }

        /// <summary>把已有文件移到 _旧版本 下相同子目录，命名为 &lt;名&gt;.&lt;替换时间&gt;&lt;扩展名&gt;；每个文件只留一份旧版。</summary>
        public static void MoveToOld(MirrorConfig cfg, string path) {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            string oldRoot = Path.Combine(cfg.Root, OldFolderName);
            // The old copy keeps the file's folder structure relative to the root, placed under
            // _旧版本.
            string rel = PreviewCache.RelUnderRoot(cfg.Root, Path.GetDirectoryName(path));
            string dir = string.IsNullOrEmpty(rel) ? oldRoot : PathUtil.MapToLocal(oldRoot, rel);
            Directory.CreateDirectory(dir);
            string baseName = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            foreach (string f in Directory.GetFiles(dir)) {
                string n = Path.GetFileName(f);
                // Deletes earlier copies named <base>.<stamp><ext> whose middle part has no dot.
                // This keeps a single old version per file.
                if (n.Length > baseName.Length + ext.Length + 1 && n.StartsWith(baseName + ".", StringComparison.OrdinalIgnoreCase)
                    && n.EndsWith(ext, StringComparison.OrdinalIgnoreCase)
                    && n.Substring(baseName.Length + 1, n.Length - baseName.Length - 1 - ext.Length).IndexOf('.') < 0)
                    File.Delete(f);
            }
            DateTime now = DateTime.Now;
            string target = Path.Combine(dir, baseName + "." + now.ToString("yyyyMMddHHmmss") + ext);
            File.Move(path, target);
            // File.Move keeps the original timestamp. Resetting it makes CleanOld count age from
            // the replacement.
            File.SetLastWriteTime(target, now);
        }

        /// <summary>删除超过 days 天的旧版本，再按最旧优先删到 cfg.MaxOldGB 以内。</summary>
        public static void CleanOld(MirrorConfig cfg, int days) {
            try {
                string oldRoot = Path.Combine(cfg.Root, OldFolderName);
                if (!Directory.Exists(oldRoot)) return;
                List<FileInfo> files = new List<FileInfo>();
                foreach (string f in Directory.GetFiles(oldRoot, "*", SearchOption.AllDirectories)) files.Add(new FileInfo(f));
                files.Sort((a, b) => a.LastWriteTime.CompareTo(b.LastWriteTime));
                long total = 0;
                foreach (FileInfo fi in files) total += fi.Length;
                // The cast to long comes before multiplying, so 5 GB gives 5368709120 without int
                // overflow.
                long max = (long)cfg.MaxOldGB * 1024 * 1024 * 1024;
                DateTime cut = DateTime.Now.AddDays(-days);
                foreach (FileInfo fi in files) {
                    // The list is oldest first. Deletion stops at the first file that is both
                    // recent and within quota. A failed delete leaves total unchanged.
                    if (fi.LastWriteTime >= cut && total <= max) break;
                    try { fi.Delete(); total -= fi.Length; } catch { }
                }
            } catch (Exception ex) { AppInfo.Log("clean old FAILED " + ex.Message); }
        }
    }
}
