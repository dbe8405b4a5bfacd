/*
 * Front end for archive downloads. Build pairs an ArchiveDownloader with a DownloadQueue sized by
 * the configured download pool size. Download enqueues files, and DownloadAll flushes the queue
 * and then turns missing files into errors. The segment list and byte total come straight from the
 * downloader and reflect what has been written so far.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands.Download;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Archive
{
    public class ArchiveFileDownloader
    {
        public static ArchiveFileDownloader Build(
            Guid volume, string baseFileName, string server, RepId repId, IItemHandler itemHandler)
        {
            ArchiveDownloader downloader = new ArchiveDownloader(
                server,
                repId,
                volume,
                baseFileName,
                DownloadQueueBuilder.BuildStandardPackageDownloader(server, repId, itemHandler));

            DownloadQueue queue = new DownloadQueue(
                server, repId, downloader, null, ClientConfig.Get().GetDownloadPoolSize());

            return new ArchiveFileDownloader(downloader, queue);
        }

        public void Download(DownloadFileInfo fileInfo) { mDownloadQueue.DownloadFile(fileInfo); }

        public void DownloadAll()
        {
            mDownloadQueue.Flush();
            // Flush runs first, so missing files are marked only after the queued downloads.
            mDownloadQueue.SetMissingFilesAsErrors();
        }

        public List<DownloadedSegment> GetDownloadedSegments() { return mDownloader.GetDownloadedSegments(); }

        public long GetTotalBytesDownloaded() { return mDownloader.DownloadedBytes; }

        ArchiveFileDownloader(ArchiveDownloader downloader, DownloadQueue downloadQueue)
        {
            mDownloader = downloader;
            mDownloadQueue = downloadQueue;
        }

        readonly ArchiveDownloader mDownloader;
        readonly DownloadQueue mDownloadQueue;
    }
}
