namespace LawDesktop {
    /// <summary>一次预览请求的处理方案：Rel 为服务器路径，LocalPath 为本地缓存位置。</summary>
    internal class PreviewPlan {
        public PreviewKind Kind;
        public string Rel;
        public string Ext;
        public string LocalPath;
    }
}
