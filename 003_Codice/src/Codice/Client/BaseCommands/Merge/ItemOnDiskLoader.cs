/*
 * Places one merged workspace node on disk. GetDiskStatus inspects the node and the local file to
 * pick a DiskStatus. LoadItemOnDisk then reports the item, runs that status's local action (create
 * a directory, keep a matching file, keep local data, or mark the file private), and hands the
 * node to the merge downloader for NotOnDisk, Overwrite and MarkAsPrivate. The item handler,
 * downloader and read-only setter are created on first use and reused for every later node;
 * nothing here calls DownloadPending, so callers flush downloads through GetDownloader().
 */
using System;

using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.Threading;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Merge
{
    class ItemOnDiskLoader
    {
        /// <summary>
        /// ShouldDownload maps NotOnDisk, Overwrite and MarkAsPrivate to a download, and the other
        /// three values to local work only.
        /// </summary>
        internal enum DiskStatus
        {
            NotOnDisk,
            Directory,
            Preserve,
            Overwrite,
            MarkAsPrivate,
            KeepLocalDataAndCheckout
        }

        internal ItemOnDiskLoader(
            WorkspaceInfo wkInfo,
            string server,
            ApplyMerge.INotifyMessage mergeNotifier,
            UpdateProgress updateProgress)
        {
            mWkInfo = wkInfo;
            mServer = server;
            mNotifyMergeMessage = mergeNotifier;
            mUpdateProgress = updateProgress;
            mRevSpecResolver = new RevisionSpecResolver();
        }

        /// <summary>
        /// Expects the status GetDiskStatus gave for this same node: for Preserve, PreserveFile
        /// reuses the size and hash that CanPreserveFile already stored in the node's local info.
        /// </summary>
        internal void LoadItemOnDisk(WorkspaceTreeNode wkNode, DiskStatus diskStatus)
        {
            mNotifyMergeMessage.NotifyMerge(
                string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CmdMsgMergeGoingtomerge),
                    wkNode.Name),
                    "DO_COPIED",
                    wkNode.Name);

            mNotifyMergeMessage.NotifyMsg(
                string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.LoadedRevision),
                    wkNode.Name,
                    mRevSpecResolver.GetRevisionSpec(wkNode.RevInfo)));

            switch (diskStatus)
            {
                case DiskStatus.Directory:
                    ProcessDirectory(wkNode);
                    break;

                case DiskStatus.Preserve:
                    NotifyMessage(BaseCommandsLocalization.Name.LocalAndDownloadedSameFile, wkNode);
                    PreserveFile(wkNode);
                    break;

                case DiskStatus.KeepLocalDataAndCheckout:
                    NotifyMessage(BaseCommandsLocalization.Name.LocalContentCheckedOut, wkNode);
                    break;

                // The local file is marked private first, and the revision is then downloaded with
                // bFileExists false.
                case DiskStatus.MarkAsPrivate:
                    NotifyMessage(BaseCommandsLocalization.Name.RenamedToDownloadFile, wkNode);
                    BaseServices.MarkAsPrivate(wkNode.Name);
                    break;

                default:
                    // Other options we overwrite
                    break;
            }

            if (ShouldDownload(diskStatus))
            {
                // Only Overwrite tells the downloader an existing file may be replaced; NotOnDisk
                // and MarkAsPrivate pass false.
                bool bOverwriteOkFile = diskStatus == DiskStatus.Overwrite;

                GetDownloader().Download(
                    GetItemHandler(), wkNode, bOverwriteOkFile);
            }
        }

        /// <summary>
        /// Fetched from the connection for mServer on first call and cached for later ones.
        /// </summary>
        internal Codice.CM.Interfaces.IItemHandler GetItemHandler()
        {
            if (mItemHandler != null)
                return mItemHandler;

            mItemHandler = CmConnection.Get().GetItemHandler(mServer);
            return mItemHandler;
        }

        /// <summary>
        /// Built once per loader, so every node this loader handles goes to the same downloader
        /// instance.
        /// </summary>
        internal IMergeDownloader GetDownloader()
        {
            if (mDownloader == null)
            {
                mDownloader = BuildMergeDownloader.ForWorkspace(
                    mWkInfo, GetReadOnlySetter(), mUpdateProgress);
            }

            return mDownloader;
        }

        ReadOnlySetter GetReadOnlySetter()
        {
            if (mReadOnlySetter == null)
            {
                mReadOnlySetter = ReadOnlySetter.CreateForWorkspace(mWkInfo);
            }

            return mReadOnlySetter;
        }

        internal DiskStatus GetDiskStatus(
            WorkspaceTreeNode wkNode,
            bool bAllowOverwrite,
            bool bKeepLocalDataAndCheckout,
            bool bIsVfs)
        {
            // Order matters: directories return before any disk check, then a missing file, then a
            // content match, and only an existing file that differs consults the flags. Example:
            // an existing file whose hash differs, with bKeepLocalDataAndCheckout false and
            // bAllowOverwrite false, yields MarkAsPrivate.
            if (wkNode.RevInfo.Type == EnumRevisionType.enDirectory)
                return DiskStatus.Directory;

            if (!BaseServices.FileExists(wkNode.Name))
                return DiskStatus.NotOnDisk;

            // CanPreserveFile also writes the node's local info when it returns true, even before
            // LoadItemOnDisk runs.
            if (CanPreserveFile(wkNode, bIsVfs))
                return DiskStatus.Preserve;

            if (bKeepLocalDataAndCheckout)
                return DiskStatus.KeepLocalDataAndCheckout;

            return bAllowOverwrite ?  DiskStatus.Overwrite : DiskStatus.MarkAsPrivate;
        }

        /// <summary>
        /// Returns true when the item on disk matches the revision, and stores its size, its hash
        /// and the current UTC time as the node's local info.
        /// </summary>
        static bool CanPreserveFile(WorkspaceTreeNode wkNode, bool bIsVfs)
        {
            long oSize;
            HashInfo oHashInfo;

            // Symlinks compare only the hash computed for the link; the size is recorded but not
            // checked against the revision.
            if (wkNode.RevInfo.Type == EnumRevisionType.enSymLink)
            {
                BaseServices.Symlink.CalcInfoForChangeDetection(
                    wkNode.Name, bIsVfs, wkNode.RevInfo.Hash.HashAlgorithm,
                    out oSize, out oHashInfo);

                if (!oHashInfo.Equals(wkNode.RevInfo.Hash))
                    return false;

                FileLocalInfo localinfo = new FileLocalInfo(
                    DateTime.UtcNow, oSize, oHashInfo);

                WorkspaceTreeNode.Raw.SetLocalInfo(wkNode, localinfo);

                return true;
            }

            // The size is checked first so that a differing length skips hashing the whole file.
            oSize = BaseServices.CalcFileSize(wkNode.Name, false);
            if (oSize != wkNode.RevInfo.Size)
                return false;

            oHashInfo = BaseServices.CalcFileHashInfo(
                wkNode.Name, bIsVfs, wkNode.RevInfo.Hash.HashAlgorithm);

            if (!oHashInfo.Equals(wkNode.RevInfo.Hash))
                return false;

            FileLocalInfo localInfo = new FileLocalInfo(
                DateTime.UtcNow, oSize, oHashInfo);

            WorkspaceTreeNode.Raw.SetLocalInfo(wkNode, localInfo);

            return true;
        }

        void NotifyMessage(
            BaseCommandsLocalization.Name messageKey,
            WorkspaceTreeNode wkNode)
        {
            // The message text gets the node name and the revision's changeset as format
            // arguments.
            mNotifyMergeMessage.NotifyMsg(
                string.Format(
                    BaseCommandsLocalization.GetString(messageKey),
                        wkNode.Name,
                        wkNode.RevInfo.Changeset));
        }

        /// <summary>
        /// Creates the directory only when it is missing, then applies the node's file-system
        /// protection in either case.
        /// </summary>
        static void ProcessDirectory(WorkspaceTreeNode wkNode)
        {
            if (!BaseServices.DirectoryExists(wkNode.Name))
                BaseServices.CreateDirectory(wkNode.Name);

            BaseServices.SetItemFSProtection(
                wkNode.Name, true, wkNode.ItemFsProtection, true);
        }

        /// <summary>
        /// Reapplies the revision timestamp and item protection to the kept file. It replaces the
        /// stored timestamp with the one AdjustFile returns, keeping the size and hash
        /// CanPreserveFile stored.
        /// </summary>
        void PreserveFile(WorkspaceTreeNode wkNode)
        {
            DateTime localTimestamp = BaseServices.AdjustFile(
                wkNode.Name, wkNode.RevInfo.UtcTimeStamp, true,
                wkNode.ItemFsProtection,
                GetReadOnlySetter().KeepWritable(wkNode.Name));

            WorkspaceTreeNode.Raw.SetLocalInfo(wkNode, new FileLocalInfo(
                localTimestamp, wkNode.LocalInfo.Size, wkNode.LocalInfo.Hash));
        }

        bool ShouldDownload(DiskStatus diskStatus)
        {
            if (diskStatus == DiskStatus.NotOnDisk)
                return true;

            return (diskStatus == DiskStatus.Overwrite) ||
                (diskStatus == DiskStatus.MarkAsPrivate);
        }

        Codice.CM.Interfaces.IItemHandler mItemHandler;

        IMergeDownloader mDownloader;
        ReadOnlySetter mReadOnlySetter;

        string mServer;
        WorkspaceInfo mWkInfo;
        ApplyMerge.INotifyMessage mNotifyMergeMessage;
        UpdateProgress mUpdateProgress;

        Codice.Client.Common.RevisionSpecResolver mRevSpecResolver;
    }
}
