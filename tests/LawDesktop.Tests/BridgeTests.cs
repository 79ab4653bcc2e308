using System.IO;
using Xunit;

namespace LawDesktop.Tests {
    /// <summary>LawDeskBridge's AI jobs against a test's own OpenAI-style service.</summary>
    public class BridgeTests {
        static string reply;

        static TestSite AiService() {
            return new TestSite(c => {
                if (c.Request.Headers["Authorization"] != "Bearer k1") { c.Response.StatusCode = 401; return; }
                if (c.Request.Url.AbsolutePath.EndsWith("/models")) { TestSite.Send(c, "{\"data\":[]}"); return; }
                string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                Assert.Contains("data:image/png;base64,AAAA", body);
                TestSite.Send(c, "{\"choices\":[{\"message\":{\"content\":" + MailAiCore.JsonStr(reply) + "}}]}");
            });
        }

        static void Configure(string baseUrl, string key) {
            new AiSettings { BaseUrl = baseUrl, ApiKey = key, Model = "m" }.Save();
        }

        [Fact]
        public void SlipIsReadAndRatedByItsFields() {
            using (TestSite ai = AiService()) {
                Configure(ai.Root + "/ai", "k1");
                LawDeskBridge b = new LawDeskBridge();
                reply = "{\"tracking_no\":\"1186 2345 67890\",\"courier\":\"EMS\",\"sender\":\"张律师\",\"recipient\":\"王五\",\"remark\":\"起诉状\"}";
                string r = b.OcrImage("data:image/png;base64,AAAA", "mailing");
                Assert.Equal("1186234567890", MailAiCore.Field(r, "tracking_no"));
                Assert.Equal("green", MailAiCore.Field(r, "status"));
                reply = "{\"tracking_no\":\"1186234567890\",\"sender\":\"张律师\",\"recipient\":\"\",\"remark\":\"x\"}";
                Assert.Equal("yellow", MailAiCore.Field(b.OcrImage("data:image/png;base64,AAAA", "mailing"), "status"));
                reply = "{\"tracking_no\":\"12AB\",\"sender\":\"a\",\"recipient\":\"b\",\"remark\":\"c\"}";
                r = b.OcrImage("data:image/png;base64,AAAA", "mailing");
                Assert.Equal("red", MailAiCore.Field(r, "status"));
                Assert.Contains("单号格式不正确", MailAiCore.Field(r, "msg"));
            }
        }

        [Fact]
        public void KeyTestPassesOnlyWithTheRightKey() {
            using (TestSite ai = AiService()) {
                Configure(ai.Root + "/ai", "k1");
                Assert.Contains("\"ok\":true", new LawDeskBridge().TestKey());
                Configure(ai.Root + "/ai", "wrong");
                Assert.Contains("\"ok\":false", new LawDeskBridge().TestKey());
                Configure(ai.Root + "/ai", "");
                Assert.Contains("未填写", new LawDeskBridge().TestKey());
            }
        }
    }
}
