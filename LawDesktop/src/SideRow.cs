namespace LawDesktop {
    /// <summary>侧栏的一行：Header 为分组标题，否则是带图标的导航项。</summary>
    internal class SideRow {
        public bool Header;
        public string Icon;
        public string Text;
        public string Path;
    }
}
