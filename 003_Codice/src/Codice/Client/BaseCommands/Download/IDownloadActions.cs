/*
 * Callbacks a download calls into: adjusting file attributes, hooks before and after file batches
 * and big-file segments, progress and missing-file counts, and a cancel check.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Download
{
    public interface IDownloadActions
    {
        void AdjustFileAttributes(DownloadFileInfo info);

        void BeforeBigFileSegmentDownloaded(DownloadFileInfo fileInfo);

        void UpdateDownloadedProgress(int size);

        void BeforeFilesDownloaded(DownloadFileInfo[] files);

        void AfterFilesDownloaded(IList<DownloadFileInfo> files);

        void AddMissingFilesToDownload(int missingFilesToDownloadCount);

        bool IsCanceled();
    }
}
