/*
 * Fetches file revisions from a server repository into temporary ".pushed" files and keeps track
 * of every temporary path it hands out. GetDiskFile reserves such a path and passes a download
 * request for it to a FileDownloader that the instance owns. DownloadAll forwards to that same
 * downloader. RemoveDownloadedFiles deletes every tracked file and clears the list, so the
 * instance can be reused for another batch.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Sync.Xlinks.Git;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    public class SyncFileDownloader : ForeignTreeBuilder.IFileDownloader,
        GitXlinkPusher.IDownloader
    {
        public SyncFileDownloader(string server, RepId repId)
        {
            mServer = server;
            mRepId = repId;
            mItemHandler = CmConnection.Get().GetItemHandler(server);
        }

        /// <summary>
        /// The returned path is the one registered for the request. Callers should not assume it
        /// holds content before the downloader has processed the request.
        /// </summary>
        public string GetDiskFile(RevisionInfo revInfo)
        {
            string diskPath = GetTmpDiskPath();

            DownloadFileInfo downloadFileInfo = new DownloadFileInfo(
                mServer,
                mRepId,
                revInfo.Id,
                revInfo.Size,
                revInfo.Hash,
                revInfo.Type,
                false,
                diskPath,
                false);
            downloadFileInfo.bWriteSymlinkContentToFile = true;
            mDownloader.Download(mServer, mRepId, downloadFileInfo, mItemHandler);

            return diskPath;
        }

        public string GetTmpDiskPath()
        {
            string tmpDiskPath = BaseServices.GetTmpFilePathWithExtension(
                ".pushed");
            // Every path is recorded, including those requested directly by callers outside
            // GetDiskFile, so that RemoveDownloadedFiles cleans them all up.
            mTmpDiskBlobs.Add(tmpDiskPath);
            return tmpDiskPath;
        }

        public void DownloadAll()
        {
            mDownloader.DownloadAll();
        }

        /// <summary>
        /// A failed delete is logged and skipped, so the remaining files are still removed. The
        /// list is cleared regardless, which means a file that failed to delete is no longer
        /// tracked.
        /// </summary>
        public void RemoveDownloadedFiles()
        {
            foreach (string tmpDisk in mTmpDiskBlobs)
            {
                try
                {
                    File.Delete(tmpDisk);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Cannot delete file {0}. Error: {1}", tmpDisk, ex.Message);
                }
            }
            mTmpDiskBlobs.Clear();
        }

        /// <summary>
        /// The downloader's pool size comes from the client configuration, and all requests from
        /// this instance share it.
        /// </summary>
        FileDownloader mDownloader = new FileDownloader(
            ClientConfig.Get().GetDownloadPoolSize(), false, true, null);
        List<string> mTmpDiskBlobs = new List<string>();
        readonly string mServer;
        readonly RepId mRepId;
        IItemHandler mItemHandler;

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
