using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace LawDesktop {
    /// <summary>一个标签页：标签头、标题、页面视图，以及预览命中的本地缓存文件。</summary>
    internal class TabItem {
        public Panel Header;
        public Label Label;
        public WebView2 View;
        /// <summary>跟随页面标题的外壳控件；当前没有创建它的地方，保持 null。</summary>
        public Control Shell;
        public string PreviewLocalPath;
    }
}
