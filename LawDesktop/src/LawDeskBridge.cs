/*
 * Exposes a COM-visible bridge whose methods take and return JSON strings, plus a static helper
 * that talks to a DeepSeek chat completions endpoint over raw HTTP. OcrImage sends an image data
 * URL with an extraction prompt, pulls fields out of the model's JSON answer and grades them
 * green, yellow or red. QueryTracking uses BaiduShot to screenshot a Baidu search for a tracking
 * number. It sends that image through the same vision call and turns the extracted fields into a
 * delivery status. Settings are reloaded from AiSettings on every call, and failures come back as
 * an error or ok:false JSON instead of being thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.RegularExpressions;
namespace LawDesktop {
    /// <summary>
    /// AutoDual exposes the public methods through a dual COM interface so a script host can call
    /// them by name; each method returns a JSON string.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.Guid("9A7C2E14-5B3D-4C8A-9E21-7D6B2F8A0C33")]
    public class LawDeskBridge
    {
        public string Ping()
        {
            // Lets the caller check that the bridge answers and see which client version it is
            // running.
            return "{\"ok\":true,\"version\":\"" + AppInfo.Version + "\"}";
        }

        // 识别快递单截图（由 nw 主程序传入 dataURL），调用 AI，校验字段后返回 JSON：{tracking_no, courier, sender, recipient, remark, status, msg}
        public string OcrImage(string dataUrl, string kind)
        {
            try
            {
                AiSettings cfg = AiSettings.Load();
                // Holds the model's reply text, which is expected to be a JSON object; the
                // 90-second limit applies both to getting the response and to reading it.
                string body = MailAiCore.CallVision(cfg, dataUrl, MailAiCore.OcrPrompt, 90);
                // Spaces are stripped before validation; for example, "1234 5678 90123" becomes a
                // 13-digit number that passes ValidTracking.
                string no = MailAiCore.Field(body, "tracking_no").Replace(" ", "");
                string courier = MailAiCore.Field(body, "courier");
                string sender = MailAiCore.Field(body, "sender");
                string recipient = MailAiCore.Field(body, "recipient");
                string remark = MailAiCore.Field(body, "remark");
                string status = "green";
                List<string> warns = new List<string>();
                // Red means the tracking number is missing or malformed. The yellow checks run
                // only when the status is not red, so a red result never also lists missing names.
                // For example, a valid number with an empty recipient gives yellow with one
                // warning.
                if (string.IsNullOrEmpty(no)) { status = "red"; warns.Add("未识别到快递单号，请重传清晰截图或手动填写"); }
                else if (!MailAiCore.ValidTracking(no)) { status = "red"; warns.Add("单号格式不正确（" + no + "），请核对后手动修改"); }
                if (status != "red")
                {
                    if (string.IsNullOrEmpty(recipient)) { status = "yellow"; warns.Add("未识别到收件人"); }
                    if (string.IsNullOrEmpty(sender)) { status = "yellow"; warns.Add("未识别到寄件人"); }
                    if (string.IsNullOrEmpty(remark)) { status = "yellow"; warns.Add("未识别到备注/内件品名"); }
                }
                StringBuilder sbo = new StringBuilder();
                sbo.Append("{");
                sbo.Append("\"tracking_no\":" + MailAiCore.JsonStr(no) + ",");
                sbo.Append("\"courier\":" + MailAiCore.JsonStr(courier) + ",");
                sbo.Append("\"sender\":" + MailAiCore.JsonStr(sender) + ",");
                sbo.Append("\"recipient\":" + MailAiCore.JsonStr(recipient) + ",");
                sbo.Append("\"remark\":" + MailAiCore.JsonStr(remark) + ",");
                sbo.Append("\"status\":" + MailAiCore.JsonStr(status) + ",");
                // Warnings are joined with a full-width semicolon, and msg is empty when the
                // status stays green.
                sbo.Append("\"msg\":" + MailAiCore.JsonStr(string.Join("；", warns.ToArray())));
                sbo.Append("}");
                return sbo.ToString();
            }
            catch (Exception ex)
            {
                AppInfo.Log("ocrImage FAILED " + ex.Message);
                // Errors, including the missing-API-key exception thrown by CallVision, are
                // returned as an error object rather than thrown across COM.
                return "{\"error\":" + MailAiCore.JsonStr(ex.Message) + "}";
            }
        }

        // 查询快递单号（百度搜索截图 + AI 识别），返回 JSON：{status, msg, raw, shotBase64}
        public string QueryTracking(string trackingNo)
        {
            try
            {
                if (string.IsNullOrEmpty(trackingNo))
                    return "{\"error\":\"单号为空\"}";
                // The trimmed number is URL-encoded into a Baidu search query, and the capture
                // waits 8 seconds for the results page to render.
                string baiduUrl = "https://www.baidu.com/s?wd=" + Uri.EscapeDataString(trackingNo.Trim());
                byte[] png = BaiduShot.Capture(baiduUrl, 8000);
                // A null PNG, or one under 1000 bytes, is treated as a failed capture.
                if (png == null || png.Length < 1000) return "{\"error\":\"截图失败\"}";
                AiSettings cfg = AiSettings.Load();
                string dataUrl = "data:image/png;base64," + Convert.ToBase64String(png);
                string body = MailAiCore.CallVision(cfg, dataUrl, MailAiCore.QueryPrompt, 120);
                string signed = MailAiCore.Field(body, "是否签收");
                string backto = MailAiCore.Field(body, "是否有退回拒收");
                string way = MailAiCore.Field(body, "签收方式");
                string tm = MailAiCore.Field(body, "签收时间");
                string track = MailAiCore.Field(body, "最新轨迹");
                string bad = MailAiCore.Field(body, "问题");
                string status = "unknown"; string msg;
                // The order of checks matters. A return or refusal flag, or either of those words
                // in the sign-off method or latest track, wins over a signed answer. Next, a
                // signed answer gives ok. After that comes a problem text other than the none
                // answer. Otherwise the latest track is shown, or a not-found message when it is
                // empty.
                if (backto == "是" || (way + track).Contains("退回") || (way + track).Contains("拒收")) { status = "abnormal"; msg = "查签异常：" + (string.IsNullOrEmpty(way) ? track : way); }
                else if (signed == "是") { status = "ok"; msg = "已签收" + (string.IsNullOrEmpty(way) ? "" : "（" + way + "）") + (string.IsNullOrEmpty(tm) ? "" : " " + tm); }
                else if (!string.IsNullOrEmpty(bad) && bad != "无") { status = "unknown"; msg = bad + (string.IsNullOrEmpty(track) ? "" : "：" + track); }
                else { status = "unknown"; msg = string.IsNullOrEmpty(track) ? "暂未查到物流信息" : track; }
                StringBuilder sbq = new StringBuilder();
                sbq.Append("{");
                sbq.Append("\"status\":" + MailAiCore.JsonStr(status) + ",");
                sbq.Append("\"msg\":" + MailAiCore.JsonStr(msg) + ",");
                // raw carries the model reply and shotBase64 carries the screenshot as a data URL,
                // so the caller can display both.
                sbq.Append("\"raw\":" + MailAiCore.JsonStr(body) + ",");
                sbq.Append("\"shotBase64\":" + MailAiCore.JsonStr("data:image/png;base64," + Convert.ToBase64String(png)));
                sbq.Append("}");
                return sbq.ToString();
            }
            catch (Exception ex)
            {
                AppInfo.Log("queryTracking FAILED " + ex.Message);
                return "{\"error\":" + MailAiCore.JsonStr(ex.Message) + "}";
            }
        }

        // 测试当前设置的 API Key 是否可用：对供应商的 /models 端点做一次 HTTP 探测（不消耗图片配额）
        public string TestKey()
        {
            try
            {
                AiSettings cfg = AiSettings.Load();
                if (string.IsNullOrEmpty(cfg.ApiKey))
                    return "{\"ok\":false,\"msg\":\"未填写 API Key\"}";
                // A GET on the models list checks the key without sending any image.
                string url = cfg.BaseUrl.TrimEnd('/') + "/models";
                // This sets the process-wide TLS choice before the request. Any non-success status
                // makes GetResponse throw, and that is reported as ok:false with the exception
                // message.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Headers.Add("Authorization", "Bearer " + cfg.ApiKey);
                req.Timeout = 15000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    return "{\"ok\":true,\"msg\":\"连接正常（HTTP " + ((int)resp.StatusCode) + "）\"}";
                }
            }
            catch (Exception ex)
            {
                return "{\"ok\":false,\"msg\":" + MailAiCore.JsonStr(ex.Message) + "}";
            }
        }
    }

    // AI 识别服务（v3.8 DeepSeek）—— 纯 HTTP + 字符串解析，无需引用 JSON 库
    public static class MailAiCore
    {
        // 识别快递单截图的提示词（返回严格 JSON）
        public const string OcrPrompt =
            "这是中国邮政EMS/快递的单据截图。请只输出 JSON，不要任何解释：\n" +
            "{\"tracking_no\":\"快递单号(纯数字或字母,EMS通常13位)\",\"courier\":\"EMS/顺丰/中通/圆通/韵达/京东/其他\"," +
            "\"sender\":\"寄件人\",\"recipient\":\"收件人\",\"remark\":\"备注/内件品名\",\"kind\":\"mailing或delivery\"}\n" +
            "识别不到的字段填空字符串。";

        // 快递查询提示词（对百度搜索结果截图做抽取；返回严格 JSON）
        public const string QueryPrompt =
            "这是百度搜索快递单号后的截图。请只输出 JSON：\n" +
            "{\"查询单号\":\"\",\"快递公司\":\"\",\"是否签收\":\"是/否/未知\",\"签收方式\":\"\",\"签收时间\":\"\"," +
            "\"是否有退回拒收\":\"是/否\",\"最新轨迹\":\"最多80字\",\"问题\":\"无/没有查到物流信息/其他\"}\n" +
            "只要 JSON，不要解释。";

        // 调用 DeepSeek 视觉识别：抽出 choices[0].message.content（用 HttpWebRequest 直接请求）
        public static string CallVision(AiSettings cfg, string dataUrl, string prompt, int timeoutSec)
        {
            if (string.IsNullOrEmpty(cfg.ApiKey))
                throw new Exception("尚未设置 DeepSeek API Key（设置 → AI 识别）");
            string url = cfg.BaseUrl.TrimEnd('/') + "/chat/completions";
            // Builds an OpenAI-style chat body by hand: one user message with a text part and an
            // image_url part carrying the data URL, at temperature 0. Every string value passes
            // through JsonStr.
            string body = "{\"model\":" + JsonStr(cfg.Model) + ",\"messages\":[{\"role\":\"user\",\"content\":[{\"type\":\"text\",\"text\":" + JsonStr(prompt)
                + "},{\"type\":\"image_url\",\"image_url\":{\"url\":" + JsonStr(dataUrl) + "}}]}],\"temperature\":0}";
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Headers.Add("Authorization", "Bearer " + cfg.ApiKey);
            // Timeout covers waiting for the response, and ReadWriteTimeout covers writing the
            // body and reading the response stream.
            req.Timeout = timeoutSec * 1000;
            req.ReadWriteTimeout = timeoutSec * 1000;
            byte[] data = Encoding.UTF8.GetBytes(body);
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                string json = sr.ReadToEnd();
                // Takes the first "content":" occurrence and unescapes characters up to the first
                // unescaped quote. If the pattern is absent, for instance in an error body or when
                // content is null, the whole response text is returned instead.
                int ci = json.IndexOf("\"content\":\"");
                if (ci < 0) return json;
                int start = ci + 11;
                StringBuilder sb = new StringBuilder();
                for (int i = start; i < json.Length; i++)
                {
                    char c = json[i];
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        char n = json[i + 1];
                        switch (n) { case 'n': sb.Append('\n'); i++; break; case 't': sb.Append('\t'); i++; break; case '"': sb.Append('"'); i++; break; case '\\': sb.Append('\\'); i++; break; case 'r': sb.Append('\r'); i++; break; case 'u': if (i + 5 < json.Length) { try { sb.Append((char)Convert.ToInt32(json.Substring(i + 2, 4), 16)); i += 5; } catch { } } else { sb.Append(n); i++; } break; default: sb.Append(n); i++; break; }
                    }
                    else if (c == '"') break;
                    else sb.Append(c);
                }
                return sb.ToString();
            }
        }

        // 字符串JSON转义（双引号/反斜杠/控制字符）—— 公开以供 LawDeskBridge 复用
        public static string JsonStr(string s)
        {
            if (s == null) s = "";
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append("\"");
            return sb.ToString();
        }

        // 从 JSON 文本里取某字段的字符串值（如 "tracking_no":"..."），正则兼顾转义引号
        public static string Field(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return "";
            // Matches the first "key" : "value" pair, allowing whitespace around the colon and
            // escaped characters inside the value. Values that are not strings, such as numbers or
            // null, do not match and give an empty string.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return "";
            string v = m.Groups[1].Value;
            // Only \n, \" and \\ are unescaped, in that order, and the result is then trimmed.
            return v.Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\").Trim();
        }

        // 单号格式校验
        public static bool ValidTracking(string no)
        {
            // Accepts 13 digits, or two letters, nine digits and two letters (such as
            // AB123456789CD), or 10 to 20 digits. Inputs such as 12345, or a number with dashes,
            // fail all three patterns.
            if (string.IsNullOrEmpty(no)) return false;
            // Spaces are removed here as well, so the check gives the same answer when called
            // directly with spaced input.
            no = no.Replace(" ", "");
            if (Regex.IsMatch(no, "^\\d{13}$")) return true;          // EMS纯数字13位
            if (Regex.IsMatch(no, "^[A-Za-z]{2}\\d{9}[A-Za-z]{2}$")) return true; // EMS标准字母数字
            if (Regex.IsMatch(no, "^\\d{10,20}$")) return true;        // 其他快递公司纯数字
            return false;
        }
    }
}
