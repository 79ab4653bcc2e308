namespace LawDesktop {
    /// <summary>下载进度（下载线程写、进度窗读）。</summary>
    internal class PreviewProgressState {
        readonly object sync = new object();
        long done, total;
        public long Done { get { lock (sync) return done; } }
        public long Total { get { lock (sync) return total; } }
        public void Set(long d, long t) { lock (sync) { done = d; total = t; } }
    }
}
