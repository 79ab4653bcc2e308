// Stand-in for the WebView2 runtime: drives Debian's chromium (/usr/bin/chromium) over the Chrome DevTools Protocol.
// CoreWebView2Environment: the headless chromium of one user data folder (started once, shared by its views).
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal readonly CdpBrowser Browser;
        CoreWebView2Environment(CdpBrowser b, string udf) { Browser = b; UserDataFolder = udf; }
        public string UserDataFolder { get; private set; }

        /// <summary>Starts (or reuses) the headless chromium of userDataFolder (default: a folder under the temp folder).
        /// Extra flags: options.AdditionalBrowserArguments and the WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS environment variable.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            string udf = Path.GetFullPath(string.IsNullOrEmpty(userDataFolder) ? Path.Combine(Path.GetTempPath(), AppDomain.CurrentDomain.FriendlyName + ".WebView2") : userDataFolder.Replace('\\', '/'));
            string extra = (options == null ? "" : options.AdditionalBrowserArguments) + " " + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
            return Task.Run(() => new CoreWebView2Environment(CdpBrowser.Get(browserExecutableFolder, udf, extra), udf));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse(Content, StatusCode, ReasonPhrase, Headers);
        }
    }
}
