/*
 * Holds the local mirror settings and reads or writes them as a flat JSON object in mirror.json
 * under the data directory. Load starts from the defaults and overrides only the keys present, and
 * any read or parse error returns an all-default instance. Save writes every field except
 * RootConfigured, and it discards all errors.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LawDesktop
{
    // 本地镜像配置（桌面自管 data\mirror.json；默认 D:\律师办本地卷宗）
    internal class MirrorConfig
    {
        public bool Enabled = false;
        public bool RootConfigured = false;
        public string Root = @"D:\律师办本地卷宗";
        public bool AutoCache = true;
        public string CheckMode = "auto";
        public int FocusDays = 7;
        public int KeepOldDays = 30;
        public int MaxOldGB = 2;
        static string FilePath { get { return Path.Combine(AppInfo.DataDir, "mirror.json"); } }
        public static MirrorConfig Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var ser = new JavaScriptSerializer();
                    var d = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath, Encoding.UTF8));
                    var c = new MirrorConfig();
                    // A value that cannot be converted throws, which discards the whole file and
                    // returns the defaults.
                    if (d.ContainsKey("enabled")) c.Enabled = Convert.ToBoolean(d["enabled"]);
                    // RootConfigured is not stored; it is true only when a root key is present and
                    // non-empty. Because Save always writes root, a non-empty Root is reported as
                    // configured on the next Load.
                    if (d.ContainsKey("root")) { c.Root = Convert.ToString(d["root"]); c.RootConfigured = !string.IsNullOrEmpty(c.Root); }
                    if (d.ContainsKey("auto_cache")) c.AutoCache = Convert.ToBoolean(d["auto_cache"]);
                    if (d.ContainsKey("check_mode")) c.CheckMode = Convert.ToString(d["check_mode"]);
                    if (d.ContainsKey("focus_days")) c.FocusDays = Convert.ToInt32(d["focus_days"]);
                    if (d.ContainsKey("keep_old_days")) c.KeepOldDays = Convert.ToInt32(d["keep_old_days"]);
                    if (d.ContainsKey("max_old_gb")) c.MaxOldGB = Convert.ToInt32(d["max_old_gb"]);
                    return c;
                }
            }
            catch { }
            return new MirrorConfig();
        }
        public void Save()
        {
            try
            {
                var d = new Dictionary<string, object>();
                d["enabled"] = Enabled; d["root"] = Root; d["auto_cache"] = AutoCache;
                d["check_mode"] = CheckMode; d["focus_days"] = FocusDays; d["keep_old_days"] = KeepOldDays; d["max_old_gb"] = MaxOldGB;
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(d), new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
