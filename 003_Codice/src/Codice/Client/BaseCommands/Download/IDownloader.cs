/*
 * Downloads file data in three shapes (big-file segments, raw files and batches of small files)
 * and exposes what was downloaded. A stop-on-exception switch can be turned on and off, and the
 * missing files are added either with or without data to download.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Download
{
    public interface IDownloader
    {
        DownloadedFiles DownloadedFiles { get; }

        bool IsStopOnExceptionEnabled { get; }

        void EnableStopOnException();

        void DisableStopOnException();

        void DownloadBigFileSegment(DownloadSegmentInfo segmentInfo);

        void DownloadRawFile(DownloadSegmentInfo info);

        void DownloadToSmallFiles(DownloadFileInfo[] smallFiles);

        void AddMissingFilesWithoutAvailableData(
            List<DownloadFileInfo> infos);

        void AddMissingFilesToDownload(
            List<DownloadMissingFilesDataSource> missingFilesToDownload);
    }
}
