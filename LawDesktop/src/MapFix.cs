/*
 * Repairs a network drive mapping to a WebDAV share by running net use through cmd.exe and reading
 * its console output back as text. Repair first drops every mapping that points at the configured
 * host, plus the target drive letter, then maps again with the stored account. If the output
 * reports a multiple-connection conflict, it disconnects all mappings and retries once. Success is
 * judged by whether the drive root exists afterwards, not by the command output. Watchdog loads
 * the settings and calls Repair only when a password is stored and the drive is unreachable, then
 * logs the result.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LawDesktop
{
    // ================= 网盘映射盘修复 =================
    public static class MapFix
    {
        // 用 GB2312(CP936) 解码子进程输出：net use / sc 等在中文 Windows 下走本地代码页
        public static string Run(string cmd)
        {
            try
            {
                // Output and error are both redirected and read, and the result joins them with a
                // newline so callers can search either stream for error codes. Any exception, such
                // as a failed start, is returned as a string beginning with ERR: instead of being
                // thrown.
                using (var p = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + cmd)
                {
                    UseShellExecute = false, RedirectStandardOutput = true,
                    RedirectStandardError = true, CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.GetEncoding(936),
                    StandardErrorEncoding = Encoding.GetEncoding(936)
                }))
                {
                    // Both streams are read to the end before waiting. The wait is capped at 20
                    // seconds, and the collected text is returned either way.
                    string a = p.StandardOutput.ReadToEnd(), b = p.StandardError.ReadToEnd();
                    p.WaitForExit(20000);
                    return (a + "\n" + b).Trim();
                }
            }
            catch (Exception e) { return "ERR:" + e.Message; }
        }

        // 命令行参数加引号（去掉内嵌引号），避免特殊字符被 cmd 解释
        static string Quote(string s)
        {
            // Embedded double quotes are removed rather than escaped, so a"b becomes "ab", and
            // null becomes "".
            return "\"" + (s ?? "").Replace("\"", "") + "\"";
        }

        // 断开所有指向该服务器的旧映射（UNC 路径与 WebDAV URL）
        public static void CleanStale(string host)
        {
            string nu = Run("net use");
            // The first pattern matches an uppercase drive letter followed by a UNC path to the
            // host, and the second matches one followed by an http or https URL to it. The host is
            // regex-escaped so its dots match literally, and each captured letter such as Y: is
            // deleted.
            foreach (Match m in Regex.Matches(nu ?? "", @"([A-Z]:)\s+\\\\?" + Regex.Escape(host) + @"\S*"))
                Run("net use " + m.Groups[1].Value + " /delete /y");
            foreach (Match m in Regex.Matches(nu ?? "", @"([A-Z]:)\s+(https?://" + Regex.Escape(host) + @"\S*)"))
                Run("net use " + m.Groups[1].Value + " /delete /y");
        }

        // 修复：清旧映射后重新映射网盘
        public static string Repair(MapSettings cfg)
        {
            // Without a password the method returns a prompt before any mapping is touched.
            if (string.IsNullOrEmpty(cfg.Password))
                return "请先在设置里填写网盘密码（只存本机加密），再点修复";

            // new Uri throws on a malformed Url; Repair does not catch it, and Watchdog's catch
            // logs it.
            string host = new Uri(cfg.Url).Host;
            // The drive is normalised so that null becomes X:, "Y:\" becomes "Y:" and "y" becomes
            // "y:".
            string drv = (cfg.Drive ?? "X:").Trim().TrimEnd('\\');
            if (!drv.EndsWith(":")) drv += ":";

            // 1) 清旧映射（净场）
            CleanStale(host);
            // The target letter is deleted even if it points elsewhere, so the new mapping can
            // take it.
            Run("net use " + Quote(drv) + " /delete /y");
            // 2) 映射盘（1219 冲突通常靠上面的 CleanStale 化解）
            string map = "net use " + Quote(drv) + " " + Quote(cfg.Url) + " /user:" + Quote(cfg.User) + " " + Quote(cfg.Password) + " /persistent:yes";
            string res = Run(map);
            // The conflict is recognised by code 1219 or by its Chinese or English message text.
            if (res.IndexOf("1219") >= 0 || res.IndexOf("多重连接") >= 0
                || res.IndexOf("multiple connections", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // 残留兜底：退连全部 net use 再硬映射
                Run("net use * /delete /y");
                res = Run(map);
            }

            // Only the existence of the drive root decides success, whatever the command printed.
            if (Directory.Exists(drv + "\\"))
                return "已修复：映射盘 " + drv + " 可正常访问";

            // Line breaks are flattened to spaces and the text is capped at 240 characters for the
            // message.
            string detail = res.Replace("\r", "").Replace("\n", " ").Trim();
            if (detail.Length > 240) detail = detail.Substring(0, 240);
            string hint = "";
            // Hints are plain substring tests checked in order, and only the first that matches is
            // used, so "53" anywhere in the text selects the network hint.
            if (detail.IndexOf("1219") >= 0)
                hint = "\n提示：系统里还有其它账号连过该网盘，已尝试全部断开";
            else if (detail.IndexOf("67") >= 0 || detail.IndexOf("53") >= 0)
                hint = "\n提示：网络不通或 WebClient 服务未启动";
            else if (detail.IndexOf("5") >= 0 && detail.IndexOf("拒绝") >= 0)
                hint = "\n提示：账号或密码不对（账号一般是 davuser，不是 Administrator）";
            return "修复失败：" + detail + hint;
        }

        // 诊断信息（复制给技术人员）
        public static string Diagnose(MapSettings cfg)
        {
            // The report has the url, drive, user, current status, raw net use output and the
            // WebClient service query, but not the password.
            var sb = new StringBuilder();
            sb.AppendLine("网盘地址：" + cfg.Url);
            sb.AppendLine("盘符：" + cfg.Drive + "　账号：" + cfg.User);
            sb.AppendLine("当前状态：" + Status(cfg));
            sb.AppendLine("---- net use ----");
            sb.AppendLine(Run("net use"));
            sb.AppendLine("---- WebClient 服务 ----");
            sb.AppendLine(Run("sc query webclient"));
            return sb.ToString();
        }

        // 看门狗：映射盘不可访问时自动修复一次
        public static void Watchdog()
        {
            try
            {
                MapSettings cfg = MapSettings.Load();
                // 只有坏了才动（X: 已挂上就不打扰）
                if (!string.IsNullOrEmpty(cfg.Password) && !Directory.Exists(cfg.Drive + "\\"))
                {
                    AppInfo.Log("map watchdog: " + Repair(cfg));
                }
            }
            catch (Exception ex) { AppInfo.Log("map watchdog FAILED " + ex.Message); }
        }

        public static string Status(MapSettings cfg)
        {
            try
            {
                // Status only tests whether the drive root exists, and any exception yields the
                // unknown-state text.
                if (Directory.Exists(cfg.Drive + "\\"))
                    return "映射盘 " + cfg.Drive + " 正常";
                return "映射盘 " + cfg.Drive + " 不可访问（未映射或凭据失效）";
            }
            catch { return "映射盘状态未知"; }
        }
    }

    // ================= 映射盘设置（data\map.json，整体按当前用户加密）=================
    public class MapSettings
    {
        /// <summary>
        /// Url and Drive keep these defaults when the file holds empty values, while User and
        /// Password take stored empty values as they are.
        /// </summary>
        public string Url = "https://dav.example/zm";
        public string Drive = "X:";
        public string User = "";
        public string Password = "";

        static string PathFile {
            get { return Path.Combine(AppInfo.DataDir, "map.json"); }
        }

        public static MapSettings Load()
        {
            var c = new MapSettings();
            try
            {
                if (File.Exists(PathFile))
                {
                    // Each line is key=value split at the first '=', so a password containing '='
                    // survives. Lines without '=' or starting with it are skipped, and any failure
                    // leaves the defaults.
                    foreach (var line in Unprotect(File.ReadAllText(PathFile, Encoding.UTF8)).Split('\n'))
                    {
                        int i = line.IndexOf('='); if (i <= 0) continue;
                        string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                        if (k == "url" && v.Length > 0) c.Url = v;
                        else if (k == "drive" && v.Length > 0) c.Drive = v;
                        else if (k == "user") c.User = v;
                        else if (k == "password") c.Password = v;
                    }
                }
            } catch { }
            return c;
        }

        public void Save()
        {
            try
            {
                // Written in the same key=value layout that Load parses.
                string text = "url=" + Url + "\ndrive=" + Drive + "\nuser=" + User + "\npassword=" + Password + "\n";
                File.WriteAllText(PathFile, Protect(text), Encoding.UTF8);
            }
            catch (Exception ex) { AppInfo.Log("map settings save FAILED " + ex.Message); }
        }

        static string Protect(string plain)
        {
            try
            {
                // DPAPI with CurrentUser scope means only the same Windows account can decrypt it.
                // If protection throws, the text is stored with a PLAIN: prefix instead.
                return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
            }
            catch { return "PLAIN:" + plain; } // 降级
        }
        static string Unprotect(string raw)
        {
            try
            {
                // On any failure this returns an empty string, so Load finds no lines and keeps
                // the defaults.
                if (raw.StartsWith("PLAIN:")) return raw.Substring(6);
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(raw.Trim()), null, DataProtectionScope.CurrentUser));
            }
            catch { return ""; }
        }
    }
}
