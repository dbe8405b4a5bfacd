/*
 * Provides the callbacks FileDownloader uses during an update. They report the current file,
 * downloaded bytes, missing files and cancellation through UpdateProgress, and they fix each
 * written file's attributes and timestamp. After each batch they record every correctly downloaded
 * file as a node in the workspace tree and the changed tree.
 */
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Update;
using Codice.Client.Commands;
using Codice.Client.Common.WkTree;
using Codice.CM.Common;

namespace Codice.Client.GameUI.Update
{
    public class UpdateDownloaderActions : IDownloadActions
    {
        public UpdateDownloaderActions(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler wkTreeHandler,
            UpdateProgress progress,
            ReadOnlySetter readOnlySetter)
        {
            mWkTreeHandler = wkTreeHandler;
            mWkInfo = wkInfo;
            mProgress = progress;
            mReadOnlySetter = readOnlySetter;
        }

        public void AdjustFileAttributes(DownloadFileInfo info)
        {
            // Files that were not written to disk keep their attributes and local timestamp
            // unchanged.
            if (!info.bWritten)
                return;

            // Without a read-only setter, every written file stays writable.
            bool writable = true;

            if (mReadOnlySetter != null)
                writable = mReadOnlySetter.KeepWritable(info.outputfile);

            // For a DownloadFileInfo of another type, the adjustment gets the default timestamp
            // and protection -1 instead of revision values.
            ConfigurationFileInfo file = info as ConfigurationFileInfo;

            var utcTimeStamp = BaseServices.AdjustFile(
                info.outputfile,
                file != null ? file.RevInfo.UtcTimeStamp : default,
                info.bCalculateFileInfo,
                file != null ? file.ItemFSProtection : -1,
                writable);

            // The timestamp returned by AdjustFile is stored on the info object.
            info.SetLocalFileTimestamp(utcTimeStamp);
        }

        public void AfterFilesDownloaded(System.Collections.Generic.IList<DownloadFileInfo> files)
        {
            int timer = StatTimer.GetTime();

            // The foreach casts each entry to ConfigurationFileInfo, so an entry of another type
            // throws InvalidCastException.
            foreach (ConfigurationFileInfo file in files)
            {
                // Each file is counted before the correctness check, so failed files still raise
                // the downloaded-file count.
                mProgress.AddDownloadedFile();

                // A failed file is reported with its error and left out of the workspace tree; the
                // rest of the batch continues.
                if (!file.IsCorrect)
                {
                    mProgress.AddErrorMessage(file.outputfile, file.error);
                    continue;
                }

                UpdateWorkspaceRevision(file);
            }

            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerDownload, timer);
        }

        public void BeforeFilesDownloaded(DownloadFileInfo[] data)
        {
            if (data == null || data.Length == 0)
                return;

            // Only the first file of the batch is shown as the current file.
            mProgress.SetCurrentFile(data[0].outputfile);
        }

        public bool IsCanceled()
        {
            return mProgress.IsCanceled;
        }

        public void BeforeBigFileSegmentDownloaded(DownloadFileInfo fileInfo)
        {
            mProgress.SetCurrentFile(fileInfo.outputfile);
        }

        public void UpdateDownloadedProgress(int size)
        {
            mProgress.AddDownloadedSize(size);
        }

        public void AddMissingFilesToDownload(int missingFilesToDownloadCount)
        {
            // Zero is skipped, so progress is left untouched when nothing is missing.
            if (missingFilesToDownloadCount == 0)
                return;

            mProgress.AddMissingFilesToDownload(missingFilesToDownloadCount);
        }

        void UpdateWorkspaceRevision(ConfigurationFileInfo file)
        {
            mWkTreeHandler.UpdateNodeInWorkspaceTreeAndChangedTree(
                mWkInfo,
                WorkspaceNodeBuilder.CreateStandardNode(
                    file.RepSpec,
                    file.RevInfo,
                    file.GetCalculatedLocalFileInfo(),
                    file.outputfile,
                    file.ItemFSProtection));
        }

        IWorkspaceTreeHandler mWkTreeHandler;
        WorkspaceInfo mWkInfo;

        UpdateProgress mProgress;
        ReadOnlySetter mReadOnlySetter;
    }
}
