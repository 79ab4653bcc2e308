/*
 * Intercepts GET requests in WebView2 tabs and serves previewable files from a local disk cache,
 * downloading them first when the local copy is missing or stale. SetupPreviewCache hooks every
 * request into HandlePreviewRequestAsync, which asks PreviewCache.Plan whether the URL is a
 * preview and then goes to the Office path or to ServeCachedPreviewAsync. That method checks
 * freshness with IsLocalFreshAsync, downloads with DownloadForPreviewAsync when needed, and
 * answers through RespondLocalFile with byte-range support. When no response is set, the request
 * simply goes to the network. The locked previewCaching, previewValidatedAt and
 * previewResponseStreams collections and the previewHeadFailedAt timestamp are shared across
 * concurrent requests. The cache root comes from the mirror configuration or from a user choice
 * made in the onboarding dialog.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Net.Http;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Globalization;
using System.Web.Script.Serialization;

namespace LawDesktop
{
partial class MainForm : Form
{
    /// <summary>
    /// Prefers the mirror root when it is configured, usable and not flagged unsafe against the
    /// local root, and otherwise falls back to EnsureCacheRoot. An empty result tells callers not
    /// to cache, so the request goes to the network. Any exception during the mirror check is
    /// swallowed and leaves root empty, which leads to the fallback.
    /// </summary>
    private string PreviewCacheRoot()
    {
        string root = "";
        try
        {
            if (mirrorCfg != null && mirrorCfg.RootConfigured && PreviewCache.IsUsableRoot(mirrorCfg.Root))
            {
                root = mirrorCfg.Root;
                string unsafeWhy;
                if (PreviewCache.IsUnsafeCacheRoot(root, LoadLocalRoot(), out unsafeWhy))
                {
                    // An unsafe mirror root is logged with its reason and cleared, so the fallback
                    // below runs instead.
                    AppInfo.Log("preview cache: mirror root UNSAFE (" + unsafeWhy + ") -> " + root + " ; fallback");
                    root = "";
                }
            }
        }
        catch { }
        if (string.IsNullOrEmpty(root))
        {
            // After the user has declined, this returns empty without consulting EnsureCacheRoot
            // at all.
            if (previewRootDeclined) return "";
            root = EnsureCacheRoot();
        }
        return root;
    }

    /// <summary>
    /// Returns false when the picked path or its resolved form is unsafe, when resolution yields
    /// nothing, or when the user cancels the confirmation. The check is repeated after
    /// ResolveCacheRoot because the resolved path can differ from the picked one. On success the
    /// root is persisted and the mirror configuration is aligned with it.
    /// </summary>
    private bool ApplyCacheRootPicked(string picked, bool confirmMirrorChange)
    {
        string unsafeWhy;
        if (PreviewCache.IsUnsafeCacheRoot(picked, LoadLocalRoot(), out unsafeWhy))
        {
            AppInfo.Log("cache root REJECTED (unsafe): " + picked + " -> " + unsafeWhy);
            ShowUnsafeCacheRootMessage(unsafeWhy);
            return false;
        }
        string resolved = PreviewCache.ResolveCacheRoot(picked);
        if (string.IsNullOrEmpty(resolved)) return false;
        if (PreviewCache.IsUnsafeCacheRoot(resolved, LoadLocalRoot(), out unsafeWhy))
        {
            AppInfo.Log("cache root REJECTED (resolved, unsafe): " + resolved + " -> " + unsafeWhy);
            ShowUnsafeCacheRootMessage(unsafeWhy);
            return false;
        }

        // Trailing backslashes are trimmed and case is ignored, so "D:\Cache\" and "d:\cache"
        // count as the same root: no change is detected and no prompt is shown.
        bool mirrorChange = mirrorCfg != null && mirrorCfg.RootConfigured
            && !string.Equals((mirrorCfg.Root ?? "").TrimEnd('\\'), resolved.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        // Only callers that ask for confirmation see the prompt; the onboarding dialog passes
        // false.
        if (confirmMirrorChange && mirrorChange)
        {
            DialogResult ok = MessageBox.Show(
                "这个目录会同时作为「本地映射 / 本地卷宗」的根目录（预览缓存与整案缓存共用同一棵树）。\n\n"
                + "原目录：" + mirrorCfg.Root + "\n新目录：" + resolved + "\n\n"
                + "已有缓存文件不会自动搬移。确认更换？",
                AppInfo.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);
            if (ok != DialogResult.OK) return false;
        }

        cacheRoot = resolved;
        // A failed write is ignored, so the new root still applies for this session through
        // cacheRoot.
        try { File.WriteAllText(CacheRootFile, cacheRoot, Encoding.UTF8); } catch { }
        if (mirrorCfg != null)
        {
            // The mirror is rewritten and force-enabled only when its root differs or was never
            // configured. An identical, already configured root leaves Enabled as it was.
            if (mirrorChange || !mirrorCfg.RootConfigured)
            {
                mirrorCfg.Root = resolved;
                mirrorCfg.RootConfigured = true;
                mirrorCfg.Enabled = true;
                mirrorCfg.Save();
            }
        }
        // Clearing the decline lets PreviewCacheRoot use EnsureCacheRoot again.
        previewRootDeclined = false;
        AppInfo.Log("cache root -> " + resolved);
        return true;
    }

    /// <summary>
    /// Adopts the given root only while the mirror has no configured root, so an existing mirror
    /// root is never overwritten. Errors are swallowed.
    /// </summary>
    private void SyncMirrorRoot(string root)
    {
        try
        {
            if (mirrorCfg == null || string.IsNullOrEmpty(root) || mirrorCfg.RootConfigured) return;
            mirrorCfg.Root = root;
            mirrorCfg.RootConfigured = true;
            mirrorCfg.Save();
            AppInfo.Log("mirror root aligned with cache root: " + root);
        }
        catch { }
    }

    /// <summary>
    /// Shows the onboarding at most once per session, and only after a real http(s) page other than
    /// a login page has loaded. It stays silent in self-test or screenshot mode and after a
    /// persisted skip.
    /// </summary>
    private void MaybePromptCacheDir(CoreWebView2 core)
    {
        if (SelfTest || ShotMode.On) return;
        if (cacheDirPromptShown || cacheDirOnboardingSkipped) return;
        if (CacheOnboardingSkippedPersisted()) { cacheDirOnboardingSkipped = true; return; }
        string src = "";
        try { src = core == null ? "" : (core.Source ?? ""); } catch { src = ""; }
        // StartsWith("http") also matches https URLs.
        if (!src.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
        if (src.IndexOf("/login", StringComparison.OrdinalIgnoreCase) >= 0) return;
        // The flag is set before the configured check, so later navigations do not repeat these
        // checks even when no dialog appears.
        cacheDirPromptShown = true;
        if (CacheRootConfigured()) return;
        try { ShowCacheDirOnboarding(null); } catch (Exception e) { AppInfo.Log("cache onboarding FAILED " + e.Message); }
    }

    private bool CacheRootConfigured()
    {
        return PreviewCache.IsCacheRootConfigured(CacheRootFile, mirrorCfg, cacheRoot);
    }

    private bool CacheOnboardingSkippedPersisted()
    {
        // The skip is persisted as a file whose trimmed content is "skipped". A read error counts
        // as not skipped.
        try { return File.Exists(CacheOnboardingFile) && File.ReadAllText(CacheOnboardingFile).Trim() == "skipped"; }
        catch { return false; }
    }

    private void MarkCacheOnboardingSkipped()
    {
        try { File.WriteAllText(CacheOnboardingFile, "skipped", Encoding.UTF8); } catch { }
    }

    /// <summary>
    /// Removes the persisted skip and the in-memory flag. cacheDirPromptShown stays set, so
    /// MaybePromptCacheDir will not prompt again in this session.
    /// </summary>
    private void ResetCacheOnboarding()
    {
        try { if (File.Exists(CacheOnboardingFile)) File.Delete(CacheOnboardingFile); } catch { }
        cacheDirOnboardingSkipped = false;
        AppInfo.Log("cache onboarding reset");
    }

    /// <summary>
    /// Builds a suffix for the root's drive that starts with a full-width semicolon and gives free
    /// and total space. It returns empty when the path has no root, when the drive is not ready, or
    /// on any error.
    /// </summary>
    private static string DescribeDiskSpace(string root)
    {
        try
        {
            string pathRoot = Path.GetPathRoot(root ?? "");
            if (string.IsNullOrEmpty(pathRoot)) return "";
            DriveInfo d = new DriveInfo(pathRoot);
            if (!d.IsReady) return "";
            return "；磁盘可用 " + PreviewCache.FormatBytes(d.AvailableFreeSpace) + " / 共 " + PreviewCache.FormatBytes(d.TotalSize);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Builds a modal dialog whose sizes are scaled by uiScale; at 1.5 the 620 by 520 window
    /// becomes 930 by 780 pixels. "Skip" persists the skip marker, while "choose" applies a folder
    /// without the mirror confirmation and then shows a toast. The form is disposed once ShowDialog
    /// returns.
    /// </summary>
    private void ShowCacheDirOnboarding(IWin32Window owner = null)
    {
        Form f = new Form();
        f.Text = AppInfo.Name;
        f.Width = (int)(620 * uiScale);
        f.Height = (int)(520 * uiScale);
        f.StartPosition = FormStartPosition.CenterParent;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MinimizeBox = false;
        f.MaximizeBox = false;
        f.ShowInTaskbar = false;
        f.BackColor = Color.White;
        f.Font = new Font("Microsoft YaHei UI", 9f);

        Label title = new Label();
        title.Text = "设置本地缓存目录";
        title.Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold);
        title.ForeColor = Color.FromArgb(15, 23, 42);
        title.SetBounds((int)(24 * uiScale), (int)(20 * uiScale), (int)(560 * uiScale), (int)(32 * uiScale));
        f.Controls.Add(title);

        TextBox txt = new TextBox();
        txt.Multiline = true;
        txt.ReadOnly = true;
        txt.BorderStyle = BorderStyle.None;
        txt.BackColor = Color.White;
        txt.Font = new Font("Microsoft YaHei UI", 9.6f);
        txt.ForeColor = Color.FromArgb(71, 85, 105);
        txt.ScrollBars = ScrollBars.Vertical;
        txt.TabStop = false;
        txt.SetBounds((int)(24 * uiScale), (int)(62 * uiScale), (int)(560 * uiScale), (int)(360 * uiScale));
        txt.Text =
            "律师办会把您预览过的文件（PDF、图片、Word 等）自动存一份到本地，\r\n"
          + "下次再看同一个文件就不用重新下载，打开更快。\r\n"
          + "\r\n"
          + "缓存目录就是存这些文件的地方：\r\n"
          + "  · 建议选空间大的非系统盘，例如 D:\\律师办缓存\r\n"
          + "  · 文件按「合同 / 客户 / 程序」的目录结构存放，跟服务器上完全一致\r\n"
          + "  · 律师更新了文件，本地会自动同步，不会看到旧版本\r\n"
          + "  · 缓存只占您自己电脑的空间，删掉不影响服务器上的文件\r\n"
          + "\r\n"
          + "选盘符根目录（如 D:\\）时会自动建一个「律师办缓存」文件夹。";
        f.Controls.Add(txt);

        Panel bar = new Panel();
        bar.Dock = DockStyle.Bottom;
        bar.Height = (int)(64 * uiScale);
        bar.BackColor = Color.White;
        f.Controls.Add(bar);

        Button skip = new Button();
        skip.Text = "稍后再说";
        skip.SetBounds((int)(300 * uiScale), (int)(14 * uiScale), (int)(120 * uiScale), (int)(34 * uiScale));
        skip.FlatStyle = FlatStyle.Flat;
        skip.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
        skip.BackColor = Color.White;
        skip.ForeColor = Color.FromArgb(71, 85, 105);
        // Closing the window with its title-bar button does not run this handler, so the skip is
        // not persisted that way.
        skip.Click += delegate
        {
            cacheDirOnboardingSkipped = true;
            MarkCacheOnboardingSkipped();
            AppInfo.Log("cache onboarding skipped by user (persisted)");
            f.Close();
        };
        bar.Controls.Add(skip);

        Button choose = new Button();
        choose.Text = "选择目录…";
        choose.SetBounds((int)(430 * uiScale), (int)(14 * uiScale), (int)(160 * uiScale), (int)(34 * uiScale));
        choose.FlatStyle = FlatStyle.Flat;
        choose.FlatAppearance.BorderColor = Color.FromArgb(37, 99, 235);
        choose.BackColor = Color.FromArgb(37, 99, 235);
        choose.ForeColor = Color.White;
        choose.Click += delegate
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择本地缓存目录（选盘符根目录会自动建「律师办缓存」；不要选网络盘）";
                // The browser starts at the previously saved raw root, or at a suggested root when
                // none is saved.
                string start = LoadCacheRootRaw();
                if (string.IsNullOrEmpty(start)) start = PreviewCache.SuggestSafeCacheRoot();
                dlg.SelectedPath = start;
                if (dlg.ShowDialog(f) != DialogResult.OK) return;
                // When the choice is rejected, the dialog stays open so the user can pick another
                // folder.
                if (!ApplyCacheRootPicked(dlg.SelectedPath, false)) return;
                AppInfo.Log("cache onboarding done -> " + cacheRoot);
                f.Close();
                ShowToast("本地卷宗已启用", "以后预览过的文件会自动存到：\n" + cacheRoot, null);
            }
        };
        bar.Controls.Add(choose);

        f.AcceptButton = choose;
        // Pressing Esc clicks the skip button, which persists the skip.
        f.CancelButton = skip;
        f.ShowDialog(owner ?? this);
        f.Dispose();
    }

    /// <summary>
    /// The "*" filter over all contexts routes every request through the handler. A deferral lets
    /// the async handler finish before WebView2 continues, and the finally block always completes
    /// it, even after a failure. If the handler leaves e.Response unset, the request is loaded from
    /// the network.
    /// </summary>
    private void SetupPreviewCache(CoreWebView2 core, TabItem tab)
    {
        if (core == null) return;
        try
        {
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += async delegate (object sender, CoreWebView2WebResourceRequestedEventArgs e)
            {
                CoreWebView2Deferral def = null;
                try
                {
                    def = e.GetDeferral();
                    await HandlePreviewRequestAsync(core, e, tab);
                }
                catch (Exception ex)
                {
                    AppInfo.Log("preview intercept FAILED: " + ex.Message);
                }
                finally { if (def != null) { try { def.Complete(); } catch { } } }
            };
            AppInfo.Log("preview intercept ready");
        }
        catch (Exception ex) { AppInfo.Log("preview intercept setup FAILED: " + ex.Message); }
    }

    /// <summary>
    /// Only GET requests with an absolute URI are considered, and anything not planned as a preview
    /// is left alone. Cacheable previews are skipped when the mirror has AutoCache turned off.
    /// Office files branch to OpenOfficeFromCacheAsync.
    /// </summary>
    private async Task HandlePreviewRequestAsync(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, TabItem tab)
    {
        CoreWebView2WebResourceRequest req = e.Request;
        if (req == null || !string.Equals(req.Method, "GET", StringComparison.OrdinalIgnoreCase)) return;
        Uri uri;
        if (!Uri.TryCreate(req.Uri ?? "", UriKind.Absolute, out uri)) return;
        PreviewPlan plan = PreviewCache.Plan(uri, AppInfo.SiteRoot, "");
        if (plan == null) return;
        if (plan.Kind == PreviewKind.Cacheable && mirrorCfg != null && !mirrorCfg.AutoCache) return; // 显式关闭后退回远程
        string local = PreviewCacheRoot();
        if (string.IsNullOrEmpty(local)) return;
        // An empty local path means the relative path could not be mapped under the root, so the
        // network handles the request.
        plan.LocalPath = PreviewCache.LocalPathFor(local, plan.Rel);
        if (string.IsNullOrEmpty(plan.LocalPath)) return;
        if (plan.Kind == PreviewKind.Office)
        {
            await OpenOfficeFromCacheAsync(core, e, plan);
            return;
        }
        await ServeCachedPreviewAsync(core, e, plan, tab);
    }

    /// <summary>
    /// The order is: a local file that exists and is fresh is served; otherwise the file is
    /// downloaded and then served. Any failed step only logs the fallback and leaves the response
    /// unset, so the network serves the request.
    /// </summary>
    private async Task ServeCachedPreviewAsync(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, PreviewPlan plan, TabItem tab)
    {
        if (HasLocalFile(plan.LocalPath))
        {
            if (await IsLocalFreshAsync(core, plan))
            {
                if (ServeLocalAndRemember(core, e, plan, tab)) return;
            }
            else AppInfo.Log("preview STALE -> sync download " + plan.Rel);
        }
        else AppInfo.Log("preview MISS -> sync download " + plan.Rel);

        PreviewDownloadStatus st = await DownloadForPreviewAsync(core, plan);
        if (st == PreviewDownloadStatus.Success)
        {
            // Marking the file validated right after the download lets requests within the next 20
            // seconds skip the HEAD check.
            MarkPreviewValidated(plan.Rel);
            if (ServeLocalAndRemember(core, e, plan, tab)) return;
        }
        AppInfo.Log("preview FALLBACK network " + plan.Rel + " (" + st.ToString() + ")");
    }

    /// <summary>
    /// On a successful local response, the path is recorded on the tab for OpenLocalForTab and the
    /// "open locally" button is injected.
    /// </summary>
    private bool ServeLocalAndRemember(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, PreviewPlan plan, TabItem tab)
    {
        if (!RespondLocalFile(core, e, plan)) return false;
        try { if (tab != null) tab.PreviewLocalPath = plan.LocalPath; } catch { }
        InjectOpenLocalButton(core);
        AppInfo.Log("preview HIT(local) " + plan.Rel);
        return true;
    }

    /// <summary>
    /// The script first removes any earlier button with the same id, then adds a fixed-position
    /// button that posts the web message "openlocal:" to the host. Its label reverts 2 seconds
    /// after a click, and the button removes itself after 20 seconds. The script task is not
    /// awaited.
    /// </summary>
    private void InjectOpenLocalButton(CoreWebView2 core)
    {
        try
        {
            string js = "(function(){try{var id='lawdeskOpenLocal';var old=document.getElementById(id);if(old){old.parentNode.removeChild(old);}if(!document.body)return;var b=document.createElement('button');b.id=id;b.type='button';b.textContent='\\ud83d\\udcc2 在本地打开';b.title='在资源管理器里显示这份缓存文件';b.style.cssText='position:fixed;top:44px;right:14px;z-index:2147483646;height:28px;padding:0 12px;border-radius:7px;border:1px solid #FDE68A;background:#FFFBEB;color:#B45309;font-size:12px;font-weight:600;cursor:pointer;font-family:\\'Microsoft YaHei UI\\',sans-serif;box-shadow:0 2px 8px rgba(15,23,42,.12)';b.onclick=function(e){e.preventDefault();e.stopPropagation();try{window.chrome.webview.postMessage('openlocal:');}catch(x){}b.textContent='已在资源管理器打开';setTimeout(function(){try{b.textContent='\\ud83d\\udcc2 在本地打开';}catch(x){}},2000);};document.body.appendChild(b);setTimeout(function(){try{if(b.parentNode){b.parentNode.removeChild(b);}}catch(x){}},20000);}catch(e){}})();";
            core.ExecuteScriptAsync(js);
        }
        catch (Exception ex) { AppInfo.Log("openlocal inject FAILED " + ex.Message); }
    }

    /// <summary>
    /// Opens Explorer with the tab's cached file selected, or shows a message when that file no
    /// longer exists. If starting Explorer throws, it tries to open the containing folder instead.
    /// </summary>
    private void OpenLocalForTab(TabItem tab)
    {
        try
        {
            string p = tab == null ? "" : (tab.PreviewLocalPath ?? "");
            if (string.IsNullOrEmpty(p) || !File.Exists(p))
            {
                MessageBox.Show("本地缓存文件不存在（可能已被清理）。", AppInfo.Name);
                return;
            }
            Process.Start("explorer.exe", "/select,\"" + p + "\"");
            AppInfo.Log("openlocal " + p);
        }
        catch (Exception ex)
        {
            AppInfo.Log("openlocal FAILED " + ex.Message);
            try
            {
                string dir = tab == null ? "" : Path.GetDirectoryName(tab.PreviewLocalPath);
                if (!string.IsNullOrEmpty(dir)) Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch { }
        }
    }

    /// <summary>
    /// A zero-length file counts as absent, so an empty leftover triggers a new download.
    /// </summary>
    private static bool HasLocalFile(string path)
    {
        try { FileInfo fi = new FileInfo(path); return fi.Exists && fi.Length > 0; }
        catch { return false; }
    }

    private async Task<PreviewDownloadStatus> DownloadForPreviewAsync(CoreWebView2 core, PreviewPlan plan)
    {
        string target = plan.LocalPath;
        bool claimed;
        // Only one download per target path runs at a time. A second request for the same file
        // does not start another write to that path; it polls until the first one releases its
        // claim, then takes the file that it left.
        lock (previewCaching) claimed = previewCaching.Add(target);
        if (!claimed)
        {
            // A waiter polls at most 1200 times at 500 ms, which is 600 seconds and matches the
            // owner's timeout. It reports Success only if a non-empty file exists once the claim
            // is released.
            for (int i = 0; i < 1200; i++)
            {
                bool busy; lock (previewCaching) busy = previewCaching.Contains(target);
                if (!busy) return HasLocalFile(target) ? PreviewDownloadStatus.Success : PreviewDownloadStatus.Failed;
                await Task.Delay(500);
            }
            AppInfo.Log("preview sync download FAIL " + plan.Rel + " : another download stuck");
            return PreviewDownloadStatus.Failed;
        }
        // The state object is written by the download thread's progress callback and read by the
        // progress window.
        PreviewProgressState state = new PreviewProgressState();
        PreviewProgressForm prog = null;
        System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
        DateTime started = DateTime.UtcNow;
        string name = ""; try { name = Path.GetFileName(target); } catch { name = plan.Rel; }
        try
        {
            // The WebView's cookies are passed along so the server download carries the same
            // session. A failure to read them leaves the cookie empty.
            string cookie = ""; try { cookie = await CookieHeaderAsync(core); } catch { cookie = ""; }
            AppInfo.Log("preview sync download START " + plan.Rel);
            // The relative path is escaped as one query value; for example, a space becomes %20
            // and "/" becomes %2F.
            string url = AppInfo.Url("/download_file?path=" + Uri.EscapeDataString(plan.Rel) + "&action=download");
            string tmpDir = Path.Combine(AppInfo.DataDir, "dl_tmp");
            string tag = ""; long size = 0; string err = "";
            System.Threading.CancellationToken token = cts.Token;
            // tag, size and err are written on the worker thread and read only after dl has
            // completed.
            Task<PreviewDownloadStatus> dl = Task.Run(delegate
            {
                return PreviewDownload.DownloadToFile(http, url, cookie, target, tmpDir,
                    delegate (string t, long s) { tag = t; size = s; },
                    out err, delegate (long done, long total) { state.Set(done, total); }, token);
            });
            // 小文件先完成则不弹窗；否则 600ms 后展示进度
            if ((await Task.WhenAny(dl, Task.Delay(600))) != dl)
                prog = ShowPreviewProgress(name, state, delegate { try { cts.Cancel(); } catch { } });
            // 安全兜底：10 分钟强制超时
            if ((await Task.WhenAny(dl, Task.Delay(600000))) != dl)
            {
                // On timeout the token is signalled and Failed is returned without waiting for the
                // task to finish.
                try { cts.Cancel(); } catch { }
                AppInfo.Log("preview sync download FAIL " + plan.Rel + " : timeout(600s)");
                return PreviewDownloadStatus.Failed;
            }
            PreviewDownloadStatus st = await dl;
            long ms = (long)(DateTime.UtcNow - started).TotalMilliseconds;
            if (st == PreviewDownloadStatus.Success)
            {
                // The stored tag and size are what IsLocalFreshAsync later compares against the
                // server.
                PreviewCache.WriteMeta(AppInfo.DataDir, plan.Rel, tag, size, target);
                AppInfo.Log("preview sync download DONE " + plan.Rel + " " + ms + "ms size=" + size);
            }
            else if (st == PreviewDownloadStatus.Canceled)
            {
                AppInfo.Log("preview sync download CANCEL " + plan.Rel + " after " + ms + "ms");
            }
            else AppInfo.Log("preview sync download FAIL " + plan.Rel + " : " + err);
            return st;
        }
        catch (Exception ex)
        {
            AppInfo.Log("preview sync download FAIL " + plan.Rel + " : " + ex.Message);
            return PreviewDownloadStatus.Failed;
        }
        finally
        {
            // Runs on every exit, including timeout and exceptions. It closes the progress window
            // and releases the claim so that waiting requests can continue.
            try { if (prog != null) prog.CloseNow(); } catch { }
            try { cts.Dispose(); } catch { }
            lock (previewCaching) previewCaching.Remove(target);
        }
    }

    /// <summary>
    /// Returns false when the local file is missing or empty. It returns true without a network
    /// check while inside the 60-second offline window or within 20 seconds of the last validation.
    /// Otherwise it sends a HEAD request and compares tags, or else length and modification time.
    /// </summary>
    private async Task<bool> IsLocalFreshAsync(CoreWebView2 core, PreviewPlan plan)
    {
        PreviewMeta meta = PreviewCache.ReadMeta(AppInfo.DataDir, plan.Rel);
        FileInfo local;
        try
        {
            local = new FileInfo(plan.LocalPath);
            if (!local.Exists || local.Length <= 0) return false;
        }
        catch { return false; }

        // 离线60秒内不反复探测 → 直接用本地文件，零卡顿
        if (previewHeadFailedAt != DateTime.MinValue && (DateTime.UtcNow - previewHeadFailedAt).TotalSeconds < 60)
            return true;
        lock (previewValidatedAt)
        {
            DateTime lastV;
            if (previewValidatedAt.TryGetValue(plan.Rel, out lastV) && (DateTime.UtcNow - lastV).TotalSeconds < 20)
                return true;
        }

        string cookie = "";
        try { cookie = await CookieHeaderAsync(core); } catch { cookie = ""; }
        string url = AppInfo.Url("/api/preview_file?path=" + Uri.EscapeDataString(plan.Rel));
        string tag = "";
        long length = -1;
        DateTime lastModified = DateTime.MinValue;
        bool ok = false;
        // The HEAD request runs on the thread pool so the UI thread is not blocked; ok and the out
        // values are set inside the closure.
        await Task.Run(delegate { ok = PreviewCache.TryHead(url, cookie, out tag, out length, out lastModified); });
        // A failed HEAD treats the local copy as fresh and starts the 60-second offline window.
        if (!ok) { previewHeadFailedAt = DateTime.UtcNow; AppInfo.Log("preview HEAD failed -> local " + plan.Rel); return true; }
        previewHeadFailedAt = DateTime.MinValue;

        // When the tags differ, the result is false and nothing is marked, so the next request
        // repeats the HEAD check.
        if (meta != null && !string.IsNullOrEmpty(meta.Tag) && !string.IsNullOrEmpty(tag))
        {
            bool same = PreviewCache.SameTag(meta.Tag, tag);
            if (same) MarkPreviewValidated(plan.Rel);
            return same;
        }
        if (length > 0)
        {
            if (local.Length != length) return false;
            // A date later than year 1 counts as a real Last-Modified value. A difference of up to
            // 2 seconds is tolerated: 10:00:01 against 10:00:03 stays fresh, while 3 seconds apart
            // is stale.
            if (lastModified > DateTime.MinValue.AddYears(1))
            {
                if (Math.Abs((local.LastWriteTimeUtc - lastModified.ToUniversalTime()).TotalSeconds) > 2) return false;
            }
            // 无 tag 也把 HEAD 的结果落地成 meta
            PreviewCache.WriteMeta(AppInfo.DataDir, plan.Rel, tag, length, plan.LocalPath);
            MarkPreviewValidated(plan.Rel);
            return true;
        }
        // With no usable tag and no length, the local file is trusted.
        MarkPreviewValidated(plan.Rel);
        return true;
    }

    /// <summary>
    /// Once the dictionary holds more than 512 entries it is cleared entirely instead of evicting
    /// single entries. This bounds memory but makes every path need a HEAD check again.
    /// </summary>
    private void MarkPreviewValidated(string rel)
    {
        try
        {
            lock (previewValidatedAt)
            {
                if (previewValidatedAt.Count > 512) previewValidatedAt.Clear();
                previewValidatedAt[rel] = DateTime.UtcNow;
            }
        }
        catch { }
    }

    /// <summary>
    /// The file is opened with ReadWrite and Delete sharing, so the cache file can still be
    /// replaced or removed while it is being served. If TryParseRange yields start 100 and count
    /// 100 for a 1000-byte file, the response is 206 with Content-Range bytes 100-199/1000. A range
    /// covering the whole file reuses fs as the body but is still answered as 206.
    /// </summary>
    private bool RespondLocalFile(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, PreviewPlan plan)
    {
        FileStream fs = null;
        try
        {
            string range = "";
            try
            {
                CoreWebView2HttpRequestHeaders hdr = e.Request.Headers;
                if (hdr != null && hdr.Contains("Range")) range = hdr.GetHeader("Range");
            }
            catch { }
            fs = new FileStream(plan.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long length = fs.Length;
            long start; long count; bool part = PreviewCache.TryParseRange(range, length, out start, out count) && count > 0;
            Stream body = part && !(start == 0 && count == length) ? (Stream)new RangeFileStream(fs, start, count) : fs;
            StringBuilder sb = new StringBuilder();
            sb.Append("Content-Type: ").Append(PreviewCache.MimeType(plan.Ext)).Append("\r\n");
            sb.Append("Accept-Ranges: bytes\r\n");
            sb.Append("Content-Disposition: inline\r\n");
            sb.Append("Cache-Control: no-store\r\n");
            sb.Append("Content-Length: ").Append(count.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            if (part)
                sb.Append("Content-Range: bytes ").Append(start.ToString(CultureInfo.InvariantCulture)).Append("-")
                  .Append((start + count - 1).ToString(CultureInfo.InvariantCulture)).Append("/")
                  .Append(length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            // On success the stream is handed to the response and kept in the tracked list; it is
            // not disposed here.
            TrackPreviewStream(body);
            e.Response = core.Environment.CreateWebResourceResponse(body, part ? 206 : 200, part ? "Partial Content" : "OK", sb.ToString());
            return true;
        }
        catch (Exception ex)
        {
            AppInfo.Log("preview serve local FAILED " + plan.Rel + " : " + ex.Message);
            // On failure only the file stream opened here is disposed, and the caller falls back
            // to the network.
            try { if (fs != null) fs.Dispose(); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Keeps references to at most the 256 newest response streams. Older ones are dropped from the
    /// list without being disposed here.
    /// </summary>
    private void TrackPreviewStream(Stream s)
    {
        if (s == null) return;
        lock (previewResponseStreams)
        {
            previewResponseStreams.Add(s);
            while (previewResponseStreams.Count > 256) previewResponseStreams.RemoveAt(0);
        }
    }

    // 预览进度窗（简单版）：与 MainForm 解耦，通过 Action 取消下载
    private PreviewProgressForm ShowPreviewProgress(string name, PreviewProgressState state, Action onCancel)
    {
        try
        {
            PreviewProgressForm f;
            // Only one progress window exists at a time. A second download gets null, so it has no
            // window and no cancel button.
            if (previewProgressForm != null && !previewProgressForm.IsDisposed) return null;
            f = new PreviewProgressForm(name, state, onCancel, uiScale);
            // The field is cleared only if it still refers to this form, so a newer window is
            // never forgotten by mistake.
            f.FormClosed += (_, __) => { if (previewProgressForm == f) previewProgressForm = null; };
            previewProgressForm = f;
            f.Place(Screen.FromControl(this).WorkingArea);
            f.Show();
            return f;
        }
        catch (Exception ex) { AppInfo.Log("preview progress FAILED " + ex.Message); return null; }
    }


}

}
