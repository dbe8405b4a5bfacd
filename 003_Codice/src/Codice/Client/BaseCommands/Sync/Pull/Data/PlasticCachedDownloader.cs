/*
 * Downloads revision contents into temporary files and caches each file path by revision id.
 * GetDataDiskPath gives each uncached revision to the file downloader with a new temporary
 * destination and caches that path. DownloadAll is passed on to the downloader, and Clear deletes
 * every cached file.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands.Download;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    internal sealed class PlasticCachedDownloader : IPlasticCachedDownloader
    {
        internal PlasticCachedDownloader(string server, RepId repId)
        {
            mServer = server;
            mRepId = repId;
            mIItemHandler = CmConnection.Get().GetItemHandler(server);
            mDownloader = new FileDownloader(
                ClientConfig.Get().GetDownloadPoolSize(),false, true, null);
        }

        public string GetDataDiskPath(RevisionInfo revInfo)
        {
            // Null revisions and directories have no data and get null; neither is ever cached.
            if (revInfo == null || revInfo.Type == EnumRevisionType.enDirectory)
                return null;

            string diskPath;

            if (mCache.TryGetValue(revInfo.Id, out diskPath))
                return diskPath;

            diskPath = Download(revInfo);

            mCache[revInfo.Id] = diskPath;

            return diskPath;
        }

        public void DownloadAll()
        {
            mDownloader.DownloadAll();
        }

        /// <summary>
        /// Deletes each cached temporary file, then empties the cache so later requests download
        /// again.
        /// </summary>
        public void Clear()
        {
            foreach (string tmpFile in mCache.Values)
                BaseServices.DeleteTmpFile(tmpFile);

            mCache.Clear();
        }

        string Download(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return null;

            if (revInfo.Type == EnumRevisionType.enDirectory)
                return null;

            string destination = BaseServices.GetTmpFilePath();

            DownloadFileInfo downloadFileInfo = new DownloadFileInfo(
                mServer, mRepId, revInfo.Id, revInfo.Size,
                revInfo.Hash, revInfo.Type, false, destination, false);

            // This flag is set so that symlink content is written into the file at destination.
            downloadFileInfo.bWriteSymlinkContentToFile = true;
            mDownloader.Download(mServer, mRepId, downloadFileInfo, mIItemHandler);

            return destination;
        }

        readonly string mServer;
        readonly RepId mRepId;
        readonly IItemHandler mIItemHandler;
        readonly FileDownloader mDownloader;

        readonly Dictionary<long, string> mCache = new Dictionary<long, string>();
    }
}
