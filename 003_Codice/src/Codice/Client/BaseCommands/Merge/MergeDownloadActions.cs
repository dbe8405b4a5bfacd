/*
 * Download callbacks for merges. They pass sizes and file counts to an optional UpdateProgress,
 * set timestamps and protection on written files, and copy each downloaded file's calculated local
 * info back to its workspace node. Every progress call is skipped when progress is null, and
 * IsCanceled always returns false, so these callbacks never cancel a download.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common.Threading;

namespace Codice.Client.BaseCommands.Merge
{
    internal class MergeDownloadActions : IDownloadActions
    {
        public MergeDownloadActions(
            ReadOnlySetter readOnlySetter,
            UpdateProgress progress)
        {
            mReadOnlySetter = readOnlySetter;
            mProgress = progress;
        }

        public void AdjustFileAttributes(DownloadFileInfo info)
        {
            // Files not written are left untouched. The cast requires every info to be a
            // MergeDownloadFileInfo, so the node's revision timestamp and protection are
            // available.
            if (!info.bWritten)
                return;

            MergeDownloadFileInfo fi = ((MergeDownloadFileInfo)info);

            DateTime localTimestamp = BaseServices.AdjustFile(
                info.outputfile, fi.WkNode.RevInfo.UtcTimeStamp, true,
                fi.WkNode.ItemFsProtection,
                mReadOnlySetter.KeepWritable(info.outputfile));

            info.SetLocalFileTimestamp(localTimestamp);
        }

        public void BeforeBigFileSegmentDownloaded(DownloadFileInfo fileInfo)
        {
            if (mProgress == null)
                return;

            mProgress.SetCurrentFile(fileInfo.outputfile);
            mProgress.SetCurrentSize(fileInfo.Size);
        }

        public void UpdateDownloadedProgress(int size)
        {
            if (mProgress == null)
                return;

            mProgress.AddDownloadedSize(size);
        }

        public void BeforeFilesDownloaded(DownloadFileInfo[] files)
        {
            if (mProgress == null)
                return;

            if (files == null || files.Length == 0)
                return;

            // One file shows its own path and size. Several show the file count as the current
            // file and their summed size; for example, three files show "3".
            if (files.Length == 1)
            {
                mProgress.SetCurrentFile(files[0].outputfile);
                mProgress.SetCurrentSize(files[0].Size);
                return;
            }

            mProgress.SetCurrentFile(files.Length.ToString());
            mProgress.SetCurrentSize(
                GetDownloadSize.FromFiles(files));
        }

        public void AfterFilesDownloaded(IList<DownloadFileInfo> data)
        {
            // The typed foreach casts each entry, so anything but a MergeDownloadFileInfo throws
            // InvalidCastException. Local info is stored even when progress is null.
            foreach (MergeDownloadFileInfo info in data)
            {
                if (mProgress != null)
                    mProgress.AddDownloadedFile();

                WorkspaceTreeNode.Raw.SetLocalInfo(
                    info.WkNode, info.GetCalculatedLocalFileInfo());
            }
        }

        public void AddMissingFilesToDownload(int missingFilesToDownloadCount)
        {
            if (mProgress == null)
                return;

            if (missingFilesToDownloadCount == 0)
                return;

            mProgress.AddMissingFilesToDownload(missingFilesToDownloadCount);
        }

        public bool IsCanceled()
        {
            return false;
        }

        readonly UpdateProgress mProgress;
        readonly ReadOnlySetter mReadOnlySetter;
    }
}
