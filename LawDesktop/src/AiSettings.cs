/*
 * Loads and saves the AI service settings (base URL, model and API key) as key=value lines in
 * ai.json under DataDir. The whole text is encrypted with DPAPI for the current Windows user and
 * stored as base64. Load swallows every error and falls back to the defaults, so a missing,
 * corrupted or undecryptable file yields a fresh object.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LawDesktop {
    /// <summary>AI 识别服务设置（v3.8 DeepSeek 多模态）——API Key 用 Windows DPAPI 加密存储。
    /// 文件：DataDir\ai.json，加密后内容为 base64 的 DPAPI 密文，换机器/换账号则解不开（安全设计）。</summary>
    public class AiSettings {
        public string BaseUrl = "https://api.deepseek.com";
        public string Model = "deepseek-flash";
        public string ApiKey = "";   // 解密后的明文 Key

        private static string PathFile { get { return Path.Combine(AppInfo.DataDir, "ai.json"); } }

        public static AiSettings Load() {
            AiSettings s = new AiSettings();
            try {
                if (File.Exists(PathFile)) {
                    string raw = File.ReadAllText(PathFile, Encoding.UTF8);
                    string plain = Unprotect(raw);   // 解密
                    string[] lines = plain.Split('\n');
                    foreach (string ln in lines) {
                        // Splits on the first '=', so a value may itself contain '='; for example,
                        // api_key=ab=c gives key api_key and value ab=c. Lines with no '=' or a
                        // leading '=' are skipped.
                        int i = ln.IndexOf('=');
                        if (i <= 0) continue;
                        string k = ln.Substring(0, i).Trim();
                        string v = ln.Substring(i + 1).Trim();
                        // An empty base_url or model keeps the default value, whereas an empty
                        // api_key is accepted as it is.
                        if (k == "base_url" && v.Length > 0) s.BaseUrl = v;
                        else if (k == "model" && v.Length > 0) s.Model = v;
                        else if (k == "api_key") s.ApiKey = v;
                    }
                }
            } catch { }
            return s;
        }

        public void Save() {
            try {
                string plain = "base_url=" + BaseUrl + "\nmodel=" + Model + "\napi_key=" + ApiKey + "\n";
                File.WriteAllText(PathFile, Protect(plain), Encoding.UTF8);
            } catch (Exception ex) { AppInfo.Log("ai settings save FAILED " + ex.Message); }
        }

        /// <summary>
        /// If DPAPI throws, the text is written unencrypted behind a PLAIN: prefix, which Unprotect
        /// recognises and strips on the next Load.
        /// </summary>
        private static string Protect(string plain) {
            try {
                byte[] data = Encoding.UTF8.GetBytes(plain);
                byte[] enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(enc);
            } catch { return "PLAIN:" + plain; }
        }

        /// <summary>
        /// Returns an empty string on any failure, including bad base64 or a file encrypted by
        /// another user, and Load then treats that as no saved settings.
        /// </summary>
        private static string Unprotect(string raw) {
            try {
                if (raw.StartsWith("PLAIN:")) return raw.Substring(6);
                byte[] enc = Convert.FromBase64String(raw.Trim());
                byte[] data = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            } catch { return ""; }
        }
    }
}
