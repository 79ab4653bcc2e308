namespace LawDesktop {
    /// <summary>Cacheable：浏览器直接显示（pdf、图片、文本…）；Office：缓存后用本机程序打开。</summary>
    internal enum PreviewKind { Cacheable, Office }
}
