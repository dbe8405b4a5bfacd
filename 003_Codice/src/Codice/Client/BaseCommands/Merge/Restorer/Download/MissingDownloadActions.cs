/*
 * Supplies the download callbacks that restore missing workspace files. After each file is
 * written, its timestamp and file-system protection are adjusted and the resulting local timestamp
 * is stored in the file info. After a batch, each file gets a workspace tree node built from its
 * repository spec, revision and local info. The other hooks do nothing, and the downloader is
 * never cancelled through this class.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands;
using Codice.Client.Common.WkTree;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Merge.Restorer.Download
{
    class MissingDownloadActions : IDownloadActions
    {
        public MissingDownloadActions(
            WorkspaceInfo wkInfo,
            ReadOnlySetter readOnlySetter,
            IWorkspaceTreeHandler treeHander)
        {
            mWkInfo = wkInfo;
            mReadOnlySetter = readOnlySetter;
            mTreeHandler = treeHander;
        }

        public void AdjustFileAttributes(DownloadFileInfo info)
        {
            // Files that were not written keep no local timestamp and are not touched on disk.
            if (!info.bWritten)
                return;

            // Only MissingDownloadFileInfo items are expected; any other DownloadFileInfo subtype
            // throws InvalidCastException here.
            MissingDownloadFileInfo missingInfo = (MissingDownloadFileInfo)info;

            // The file may stay writable when the workspace's read-only setter says so for this
            // path.
            DateTime localFileTimestamp = BaseServices.AdjustFile(
                info.outputfile,
                missingInfo.RevInfo.UtcTimeStamp,
                true,
                missingInfo.FSProtection,
                mReadOnlySetter.KeepWritable(info.outputfile));

            info.SetLocalFileTimestamp(localFileTimestamp);
        }

        public void BeforeBigFileSegmentDownloaded(DownloadFileInfo fileInfo)
        {
        }

        public void UpdateDownloadedProgress(int size)
        {
        }

        public void BeforeFilesDownloaded(DownloadFileInfo[] files)
        {
        }

        public void AfterFilesDownloaded(IList<DownloadFileInfo> data)
        {
            if (data == null)
                return;

            // The typed foreach casts each item, so it has the same rule as AdjustFileAttributes:
            // only MissingDownloadFileInfo items are allowed.
            foreach (MissingDownloadFileInfo item in data)
            {
                mTreeHandler.UpdateNode(
                    mWkInfo,
                    WorkspaceNodeBuilder.CreateStandardNode(
                        item.RepSpec,
                        item.RevInfo,
                        item.GetCalculatedLocalFileInfo(),
                        item.outputfile,
                        item.FSProtection));
            }
        }

        /// <summary>
        /// Always false, so a download through these actions cannot be cancelled here.
        /// </summary>
        public bool IsCanceled()
        {
            return false;
        }

        public void AddMissingFilesToDownload(int missingFilesToDownloadCount)
        {
        }

        WorkspaceInfo mWkInfo;
        ReadOnlySetter mReadOnlySetter;
        IWorkspaceTreeHandler mTreeHandler;
    }
}
