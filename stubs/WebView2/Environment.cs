// Stand-in for the WebView2 runtime: drives Debian's chromium (/usr/bin/chromium) over the Chrome DevTools Protocol.
// CoreWebView2Environment: one headless chromium per user data folder.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        { AdditionalBrowserArguments = additionalBrowserArguments; Language = language; TargetCompatibleBrowserVersion = targetCompatibleBrowserVersion; AllowSingleSignOnUsingOSPrimaryAccount = allowSingleSignOnUsingOSPrimaryAccount; }
        public string AdditionalBrowserArguments { get; set; }
        public string Language { get; set; }
        public string TargetCompatibleBrowserVersion { get; set; }
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal readonly CdpBrowser Browser;
        CoreWebView2Environment(CdpBrowser b, string udf) { Browser = b; UserDataFolder = udf; }

        public string UserDataFolder { get; private set; }
        public string BrowserVersionString { get { return Browser.Version; } }

        /// <summary>Starts (or reuses) the headless chromium for userDataFolder. Extra flags come from
        /// options.AdditionalBrowserArguments and the WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS environment variable.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            string udf = string.IsNullOrEmpty(userDataFolder) ? DefaultFolder() : userDataFolder.Replace('\\', Path.DirectorySeparatorChar);
            string extra = ((options == null ? "" : options.AdditionalBrowserArguments) + " " + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")).Trim();
            return Task.Run(() => new CoreWebView2Environment(CdpBrowser.Get(browserExecutableFolder, udf, extra), Path.GetFullPath(udf)));
        }

        internal static string DefaultFolder()
        {
            string exe = "app";
            try { exe = Path.GetFileNameWithoutExtension(System.Windows.Forms.Application.ExecutablePath); } catch { }
            return Path.Combine(Path.GetTempPath(), exe + ".WebView2");
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse(Content, StatusCode, ReasonPhrase, Headers);
        }
    }
}
