namespace LawDesktop {
    internal enum PreviewDownloadStatus { Success, Failed, Canceled }
}
