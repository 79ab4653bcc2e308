namespace LawDesktop {
    /// <summary>截图模式（--shots DIR）：启动后依次截几张页面图到 Dir 再退出。</summary>
    internal static class ShotMode {
        public static bool On;
        public static string Dir = "";
    }
}
