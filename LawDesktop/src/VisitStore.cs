using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LawDesktop {
    /// <summary>客户端里打开过的程序（proceeding）记录：DataDir\visits.txt，每行「id|打开时间」。</summary>
    internal static class VisitStore {
        static string FilePath { get { return Path.Combine(AppInfo.DataDir, "visits.txt"); } }

        static Dictionary<int, DateTime> Load() {
            Dictionary<int, DateTime> d = new Dictionary<int, DateTime>();
            try {
                if (!File.Exists(FilePath)) return d;
                foreach (string l in File.ReadAllLines(FilePath, Encoding.UTF8)) {
                    string[] p = l.Split('|');
                    int id; long ticks;
                    if (p.Length == 2 && int.TryParse(p[0], out id) && long.TryParse(p[1], out ticks)) d[id] = new DateTime(ticks, DateTimeKind.Utc);
                }
            } catch { }
            return d;
        }

        /// <summary>最近 days 天内打开过的程序 id，最近打开的在前。</summary>
        public static List<int> Recent(int days) {
            DateTime since = DateTime.UtcNow.AddDays(-days);
            List<KeyValuePair<int, DateTime>> all = new List<KeyValuePair<int, DateTime>>(Load());
            all.RemoveAll(kv => kv.Value < since);
            all.Sort((a, b) => b.Value.CompareTo(a.Value));
            return all.ConvertAll(kv => kv.Key);
        }

        public static void Record(int id) {
            try {
                Dictionary<int, DateTime> d = Load();
                d[id] = DateTime.UtcNow;
                List<string> lines = new List<string>();
                foreach (KeyValuePair<int, DateTime> kv in d) lines.Add(kv.Key + "|" + kv.Value.Ticks);
                File.WriteAllLines(FilePath, lines.ToArray(), Encoding.UTF8);
            } catch (Exception ex) { AppInfo.Log("visit record FAILED " + ex.Message); }
        }
    }
}
