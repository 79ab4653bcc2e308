using System.Windows.Forms;

namespace LawDesktop {
    /// <summary>对话框外观：与主窗口一致的深色标题栏和圆角，标题为「标题 · 副标题」。</summary>
    internal static class ModernDialogChrome {
        public static void Attach(Form f, string title, string subtitle) {
            if (f == null) return;
            f.Text = string.IsNullOrEmpty(subtitle) ? (title ?? "") : title + " · " + subtitle;
            // DWM attributes need a window handle; a handle that already exists gets them now.
            f.HandleCreated += delegate { UiTheme.ApplyDarkTitleBar(f); UiTheme.ApplyRoundedCorners(f); };
            if (f.IsHandleCreated) { UiTheme.ApplyDarkTitleBar(f); UiTheme.ApplyRoundedCorners(f); }
        }
    }
}
