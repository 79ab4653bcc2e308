namespace LawDesktop {
    /// <summary>预览缓存索引的一条记录（DataDir\preview-meta\*.meta）。</summary>
    internal class PreviewMeta {
        public string Rel;
        public string Tag;
        public long Size;
        public string LocalPath;
    }
}
