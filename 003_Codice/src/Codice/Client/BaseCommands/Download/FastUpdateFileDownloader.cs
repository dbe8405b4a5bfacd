/*
 * Downloads files for the fast-update path and records the outcome on workspace tree nodes.
 * FastUpdateFileDownloader wraps each request in a FastUpdateDownloadFileInfo that carries the
 * node, protections, result collector and added flag, and hands it to the base FileDownloader.
 * FastDownloadActions is the callback set the base uses to set file attributes and report
 * progress. After a batch, it either stores a warning or sets the node's local info. The progress
 * object is optional, and every progress call is skipped when it is null.
 */
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common.WkTree;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Download
{
    internal class FastUpdateFileDownloader : FileDownloader
    {
        internal FastUpdateFileDownloader(
            ReadOnlySetter readOnlySetter,
            FastUpdateApplierProgress progress)
            : base(
                ClientConfig.Get().GetDownloadPoolSize(),
                false,
                true,
                new FastDownloadActions(readOnlySetter, progress))
        {
        }

        /// <summary>
        /// The server and repository id come from the node's own repository spec and revision info,
        /// so the node must carry both.
        /// </summary>
        internal void Download(
            IItemHandler itemHandler,
            WorkspaceTreeNode wkNode,
            int itemFSProtection,
            string wkPath,
            bool bFileExists,
            FastUpdateApplierResult updResult,
            bool bIsAdded)
        {
            FastUpdateDownloadFileInfo info = new FastUpdateDownloadFileInfo(
                wkNode,
                itemFSProtection,
                wkPath,
                bFileExists,
                updResult,
                bIsAdded);

            Download(wkNode.RepSpec.Server, wkNode.RevInfo.RepId,
                info, itemHandler);
        }
    }

    internal class FastDownloadActions : IDownloadActions
    {
        public FastDownloadActions(
            ReadOnlySetter readOnlySetter,
            FastUpdateApplierProgress progress)
        {
            mReadOnlySetter = readOnlySetter;
            mProgress = progress;
        }

        /// <summary>
        /// Files that were not written are left alone. The cast means every info reaching these
        /// actions must be a FastUpdateDownloadFileInfo, otherwise an InvalidCastException is
        /// thrown. The timestamp returned after adjusting the file is stored on the info.
        /// </summary>
        public void AdjustFileAttributes(DownloadFileInfo info)
        {
            if (!info.bWritten)
                return;

            FastUpdateDownloadFileInfo updateInfo = (FastUpdateDownloadFileInfo)info;

            System.DateTime localFileTimestamp = BaseServices.AdjustFile(
                info.outputfile, updateInfo.WkNode.RevInfo.UtcTimeStamp, true,
                updateInfo.ItemFSProtections, mReadOnlySetter.KeepWritable(updateInfo.outputfile));

            info.SetLocalFileTimestamp(localFileTimestamp);
        }

        /// <summary>
        /// Each file counts toward progress whether it succeeded or not. A failed file adds a
        /// warning tagged Add or Update according to the added flag and leaves its node untouched.
        /// A successful file copies the calculated local info onto its node. The foreach casts each
        /// element, so every entry must be a FastUpdateDownloadFileInfo.
        /// </summary>
        public void AfterFilesDownloaded(System.Collections.Generic.IList<DownloadFileInfo> data)
        {
            foreach (FastUpdateDownloadFileInfo fileInfo in data)
            {
                if (mProgress != null)
                    mProgress.AddDownloadedFile();

                if (!fileInfo.IsCorrect)
                {
                    FastUpdateWarningOperation wrnOper = fileInfo.IsAdded
                        ? FastUpdateWarningOperation.Add
                        : FastUpdateWarningOperation.Update;
                    fileInfo.UpdateResult.AddWarning(
                        new FastUpdateWarning(
                            fileInfo.outputfile, wrnOper, fileInfo.error));
                    continue;
                }

                WorkspaceTreeNode.Raw.SetLocalInfo(
                    fileInfo.WkNode, fileInfo.GetCalculatedLocalFileInfo());
            }
        }

        public void BeforeBigFileSegmentDownloaded(DownloadFileInfo fileInfo) { }

        public void UpdateDownloadedProgress(int size)
        {
            if (mProgress == null)
                return;

            mProgress.AddDownloadedSize(size);
        }

        public void BeforeFilesDownloaded(DownloadFileInfo[] files)
        {
        }

        /// <summary>
        /// Downloads run through these actions are never reported as cancelled.
        /// </summary>
        public bool IsCanceled()
        {
            return false;
        }

        /// <summary>
        /// A count of zero is skipped, so the progress total changes only when files were actually
        /// added.
        /// </summary>
        public void AddMissingFilesToDownload(int missingFilesToDownloadCount)
        {
            if (mProgress == null || missingFilesToDownloadCount == 0)
                return;

            mProgress.IncrementTotal(missingFilesToDownloadCount);
        }

        ReadOnlySetter mReadOnlySetter;
        FastUpdateApplierProgress mProgress;
    }

    /// <summary>
    /// Download request for one fast-update file. The revision id, size, hash and type go to the
    /// base from the node's revision info. The extra fields carry what the actions need once the
    /// batch finishes.
    /// </summary>
    internal class FastUpdateDownloadFileInfo : DownloadFileInfo
    {
        internal FastUpdateDownloadFileInfo(
            WorkspaceTreeNode wkNode,
            int itemFSProtection,
            string outputfile,
            bool bFileExist,
            FastUpdateApplierResult updResult,
            bool bIsAdded)
            : base(
                wkNode.RepSpec.Server,
                wkNode.RevInfo.RepId,
                wkNode.RevInfo.Id,
                wkNode.RevInfo.Size,
                wkNode.RevInfo.Hash,
                wkNode.RevInfo.Type,
                true,
                outputfile,
                bFileExist)
        {
            mWkNode = wkNode;
            mItemFSProtection = itemFSProtection;
            mUpdResult = updResult;
            mbIsAdded = bIsAdded;
        }

        internal WorkspaceTreeNode WkNode { get { return mWkNode; } }
        internal int ItemFSProtections { get { return mItemFSProtection; } }
        internal FastUpdateApplierResult UpdateResult { get { return mUpdResult; } }
        internal bool IsAdded { get { return mbIsAdded; } }

        WorkspaceTreeNode mWkNode;
        int mItemFSProtection;
        FastUpdateApplierResult mUpdResult;
        bool mbIsAdded;
    }
}
