/*
 * Supplies the update's callbacks for the generic file downloader: progress messages before
 * downloads, timestamp and protection changes for each written file, and workspace-tree updates
 * plus item messages after a batch. Each DownloadFileInfo it receives is cast to
 * UpdateDownloadFileInfo, so it only works with downloads created from update nodes. Output goes
 * through the shared MessageManager and UpdateReport. An error on a single file is recorded and
 * the remaining files are still processed.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Update
{
    internal class UpdateDownloadActions : IDownloadActions
    {
        internal UpdateDownloadActions(
            bool bSilent,
            bool bMachineReadable,
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler wkTreeHandler,
            MessageManager messageManager,
            UpdateReport report,
            ReadOnlySetter readOnlySetter)
        {
            mReport = report;
            mbSilent = bSilent;
            mbMachineReadable = bMachineReadable;
            mWkInfo = wkInfo;
            mWkTreeHandler = wkTreeHandler;
            mMessageManager = messageManager;
            mReadOnlySetter = readOnlySetter;
        }

        public void AdjustFileAttributes(DownloadFileInfo info)
        {
            //Some files might be missed downloading, so only update those which seemed to be written and have 
            //no errors
            if (!info.bWritten)
                return;

            try
            {
                UpdateDownloadFileInfo updateInfo = (UpdateDownloadFileInfo)info;

                // Applies the revision's UTC timestamp and its stored protection. The file stays
                // writable when the read-only setter asks for that. The timestamp actually set is
                // stored back on the info.
                System.DateTime adjustedTimestamp = BaseServices.AdjustFile(
                    info.outputfile,
                    updateInfo.Node.TreeNode.RevInfo.UtcTimeStamp,
                    true,
                    updateInfo.Node.TreeNode.ItemFSProtection,
                    mReadOnlySetter.KeepWritable(info.outputfile));

                info.SetLocalFileTimestamp(adjustedTimestamp);
            }
            catch (CmException e)
            {
                // This is done in the inner loop, so no explicit return of the file
                // is done here, just adding the messages and continuing the processing

                // WARNING use Warning because no client errors for update are used
                // (for destination folder in source control as error for example)
                mReport.AddErrorLine(BuildUpdateReport.Warning(e.Message, info.outputfile, true));
            }
        }

        /// <summary>
        /// Each file counts as downloaded even when it failed, so the file progress still reaches
        /// its total. A failed file gets an error and leaves its workspace tree node unchanged.
        /// </summary>
        public void AfterFilesDownloaded(IList<DownloadFileInfo> files)
        {
            int totalTiming = StatTimer.GetTime();

            foreach (UpdateDownloadFileInfo updateFileInfo in files)
            {
                mMessageManager.AddDownloadedFile();

                if (!updateFileInfo.IsCorrect)
                {
                    NotifyErrorUpdatedItem(updateFileInfo);

                    continue;
                }

                // The tree node is rebuilt from the repository, the tree node, the calculated
                // local file info and the output path, so the workspace tree reflects the file
                // just written.
                mWkTreeHandler.UpdateNode(
                    mWkInfo,
                    UpdateWorkspaceTree.BuildNode(
                        updateFileInfo.Node.Mount.RepSpec,
                        updateFileInfo.Node.TreeNode,
                        updateFileInfo.GetCalculatedLocalFileInfo(),
                        updateFileInfo.outputfile));

                NotifyUpdatedItem(
                    updateFileInfo.Node.Mount.RepSpec,
                    updateFileInfo);
            }

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerDownload,
                totalTiming);
        }

        public void BeforeBigFileSegmentDownloaded(DownloadFileInfo fileInfo)
        {
            mMessageManager.NotifyDownloadingBigFile(
                ((UpdateDownloadFileInfo)fileInfo).Node.Mount.RepSpec,
                fileInfo.outputfile, fileInfo.Size);
        }

        public void UpdateDownloadedProgress(int size)
        {
            mMessageManager.AddDownloadedSize(size);
        }

        /// <summary>
        /// An empty batch shows nothing. A single file gets the big-file message with its path and
        /// size, and a larger batch gets the block message with the file count and the size from
        /// GetDownloadSize.
        /// </summary>
        public void BeforeFilesDownloaded(DownloadFileInfo[] files)
        {
            if (files.Length == 0)
                return;

            //All files belong to an item from the same repository
            RepositorySpec repSpec = ((UpdateDownloadFileInfo)files[0]).Node.Mount.RepSpec;

            //If we are just going to download 1 file, show the big file message
            if (files.Length == 1)
            {
                mMessageManager.NotifyDownloadingBigFile(
                    repSpec, files[0].outputfile, files[0].Size);
                return;
            }

            mMessageManager.NotifyDownloadingBlock(
                repSpec, files.Length, GetDownloadSize.FromFiles(files));
        }

        public bool IsCanceled()
        {
            return false;
        }

        /// <summary>
        /// A file that was not written produces no message and no report line. U means the file
        /// existed before the download and C that it was created; the same code goes to the
        /// notifier and the report.
        /// </summary>
        private void NotifyUpdatedItem(
            RepositorySpec repSpec,
            UpdateDownloadFileInfo file)
        {
            int notifyTimingStart = StatTimer.GetTime();

            if (!file.bWritten)
                return;

            string msgCode = file.bFileExist ? "U" : "C";
            mMessageManager.NotifyUpdatedItem(
                msgCode, repSpec, file.outputfile, file.Node.TreeNode.RevInfo,
                /* bDirectory */ false);

            mMessageManager.ReportUpdatedItem(msgCode, file.Node.Path, mReport);

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerGenMessages,
                notifyTimingStart);
        }

        /// <summary>
        /// The error goes both to the notifier and to the update report, and the time spent is
        /// added to the message-generation timer.
        /// </summary>
        private void NotifyErrorUpdatedItem(UpdateDownloadFileInfo file)
        {
            int notifyTimingStart = StatTimer.GetTime();

            mMessageManager.NotifyErrorUpdatedItem(file.outputfile, file.error);
            mReport.AddErrorLine(BuildUpdateReport.Error(file.error, file.outputfile, true));

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerGenMessages,
                notifyTimingStart);
        }

        /// <summary>
        /// A zero count is skipped, so the status is only locked when the total really changes.
        /// </summary>
        public void AddMissingFilesToDownload(int missingFilesToDownloadCount)
        {
            if (missingFilesToDownloadCount == 0)
                return;

            mMessageManager.AddMissingFilesToDownload(missingFilesToDownloadCount);
        }

        UpdateReport mReport;
        bool mbSilent;
        bool mbMachineReadable;
        WorkspaceInfo mWkInfo;
        IWorkspaceTreeHandler mWkTreeHandler;
        MessageManager mMessageManager;
        ReadOnlySetter mReadOnlySetter;
    }
}
