/*
 * Performs the disk side of loading and unloading workspace items. A file is kept when the copy on
 * disk already matches the revision's size and hash, and is otherwise handed to the
 * IUpdateDownloader. A directory is created when missing, and an entry of the other kind standing
 * in its place is marked private first. Unloading deletes a file only when it exists and is
 * unchanged against its recorded local info, and removes directories bottom up only once they are
 * empty. Each directory and each file unloaded adds one applied operation to the shared
 * UpdateProgress.
 */
using System;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Update;
using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.GameUI.Update
{
    internal class DiskUpdater
    {
        internal DiskUpdater(IUpdateDownloader downloader, UpdateProgress progress)
        {
            mProgress = progress;
            mDownloader = downloader;
        }

        internal IUpdateDownloader Downloader {
            get { return mDownloader; }
        }

        internal void DownloadFileOnDisk(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string path,
            FsNode fsNode,
            int itemFsProtection)
        {
            // Anything already at the path, whether file or directory, is marked private before
            // the download writes there.
            if (ExistsDirectoryOnDisk(fsNode) ||
                ExistFileOnDisk(path, fsNode))
            {
                BaseServices.MarkAsPrivate(path);
            }

            DownloadFile(repSpec, revInfo, path, itemFsProtection);
        }

        internal void LoadDirectoryOnDisk(string path, FsNode fsNode, int fsProtection)
        {
            FSUnsupportedFilter.CheckTrailingDots(path);

            CreateDirectoryOnDiskIfNeeded(path, fsNode);

            BaseServices.SetItemFSProtection(path, true, fsProtection, true);
        }

        internal void SetItemFsProtection(
            string path,
            FsNode fsNode,
            bool bIsDirectory,
            int fsProtection)
        {
            // Changes protection only when the entry exists on disk and is of the expected kind.
            if (fsNode.IsMissing)
                return;

            if (fsNode.IsDir != bIsDirectory)
                return;

            BaseServices.SetItemFSProtection(path, bIsDirectory, fsProtection, false);
        }

        internal void UnloadFromDisk(
            string path,
            ConfigurationTreeNode node,
            FsNode fsNode,
            bool bIsVfs)
        {
            if (node.IsDirectory)
            {
                UnloadDirectoryFromDisk(path, node, bIsVfs);
                return;
            }

            UnloadFileFromDisk(path, node, fsNode, bIsVfs);
        }

        /// <summary>
        /// Walks the subtree depth first. Unchanged files are removed, subdirectories are handled
        /// by recursion, and the directory itself is then deleted only if empty, so a changed file
        /// kept inside also keeps its parent directories. Each directory visited counts one applied
        /// operation, and cancellation is checked only on entering a directory.
        /// </summary>
        void UnloadDirectoryFromDisk(
            string path,
            ConfigurationTreeNode node,
            bool bIsVfs)
        {
            if (mProgress.IsCanceled)
                return;

            if (!node.HasChildren)
            {
                BaseServices.DeleteDirectoryIfEmtpy(path);
                mProgress.AddAppliedOperation();
                return;
            }

            //As the fs structure is required, we need to read all the directory files
            //in this case the complete hierarchy is required
            //this means that the name is case sensitive
            ChildrenFsNodes dirChildrenFsNodes = new ChildrenFsNodes(path, mFsReader);

            foreach (ConfigurationTreeNode child in node.Children)
            {
                string node_path = Path.Combine(path, child.Name);

                if (!child.IsDirectory)
                {
                    FsNode fsNode = dirChildrenFsNodes.GetFsNode(child.Name);
                    UnloadFileFromDisk(node_path, child, fsNode, bIsVfs);
                    continue;
                }

                UnloadDirectoryFromDisk(node_path, child, bIsVfs);
            }

            BaseServices.DeleteDirectoryIfEmtpy(path);
            mProgress.AddAppliedOperation();
        }

        /// <summary>
        /// Keeps the on-disk file only when it exists and matches the revision. On success the
        /// node's local info is replaced with freshly measured values; on failure the node is left
        /// as it was.
        /// </summary>
        internal bool TryPreserveFile(
            string path,
            ConfigurationTreeNode cfgNode,
            FsNode fsNode,
            bool bIsVfs)
        {
            if (!ExistFileOnDisk(path, fsNode))
                return false;

            FileLocalInfo localInfo;
            if (!TryPreserveFile(path, cfgNode.RevInfo,
                    fsNode, cfgNode.ItemFsProtection, bIsVfs, out localInfo))
            {
                return false;
            }

            cfgNode.SetLocalInfo(localInfo);
            return true;
        }

        internal bool TryPreserveFile(
            string path,
            RevisionInfo revInfo,
            FsNode fsNode,
            int itemFsProtection,
            bool bIsVfs,
            out FileLocalInfo localInfo)
        {
            // Size is not compared for symlinks. For other files, a size difference rejects the
            // file before any hashing.
            if (!IsSymlink(revInfo) && fsNode.Size != revInfo.Size)
            {
                localInfo = null;
                return false;
            }

            HashInfo onDiskHash = BaseServices.CalcHashInfo(path, bIsVfs,
                revInfo.Hash.HashAlgorithm);

            // On a hash mismatch, the measured local info is still returned, stamped with the
            // current UTC time, but the result is false.
            if (!onDiskHash.Equals(revInfo.Hash))
            {
                localInfo = new FileLocalInfo(DateTime.UtcNow,
                    fsNode.Size, onDiskHash);
                return false;
            }

            // On a match, the file's timestamp and protection are set from the revision, and the
            // resulting timestamp goes into the returned local info.
            DateTime localTS = BaseServices.AdjustFile(path,
                revInfo.UtcTimeStamp, true, itemFsProtection, true);

            localInfo = new FileLocalInfo(localTS, fsNode.Size, onDiskHash);
            return true;
        }

        /// <summary>
        /// Uses the cheapest evidence first: an empty file with an empty recorded hash counts as
        /// unchanged, and a known disk hash is compared directly. Only when neither applies is
        /// ChangedFileChecker asked, with false as its last argument.
        /// </summary>
        internal static bool IsChanged(
            string path,
            FsNode fsNode,
            FileLocalInfo wkLocalInfo,
            bool bIsVfs,
            HashInfo diskHash)
        {
            //length and timestamp are ignored for empty files as on windows
            //the element is created with a different timestamp in certain folders
            //and the hash is the same
            if (fsNode.Size == 0 && wkLocalInfo.Hash.IsEmpty)
                return false;

            //if by the pruning we know the hash, do not use changed file checker
            //that recalculates it
            if (!diskHash.IsEmpty)
                return !wkLocalInfo.Hash.Equals(diskHash);

            return ChangedFileChecker.IsChangedFsNode(
                wkLocalInfo, path, fsNode, bIsVfs, false);
        }

        internal void DownloadFile(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string path,
            int itemFsProtection)
        {
            mDownloader.DownloadFile(
                repSpec, revInfo, path, itemFsProtection, false);
        }

        /// <summary>
        /// A symlink counts as present only if it is still a symlink on disk. Any other existing
        /// entry counts as a file unless it is a directory.
        /// </summary>
        internal bool ExistFileOnDisk(string path, FsNode fsNode)
        {
            if (fsNode.IsMissing)
                return false;

            if (fsNode.IsSymlink)
                return BaseServices.Symlink.IsSymlinkOnDisk(path);

            return !fsNode.IsDir;
        }

        /// <summary>
        /// Returns true when a directory was created. An existing directory returns false and is
        /// left untouched. A file in the way is marked private, and the directory is then created
        /// in its place.
        /// </summary>
        internal static bool CreateDirectoryOnDiskIfNeeded(string path, FsNode fsNode)
        {
            if (fsNode.IsMissing)
            {
                BaseServices.CreateDirectory(path);
                return true;
            }

            if (fsNode.IsDir)
                return false;

            BaseServices.MarkAsPrivate(path);
            BaseServices.CreateDirectory(path);
            return true;
        }

        void UnloadFileFromDisk(
            string path,
            ConfigurationTreeNode node,
            FsNode fsNode,
            bool bIsVfs)
        {
            // The operation is counted whether or not anything was deleted.
            if (ExistFileOnDisk(path, fsNode) && !IsChanged(path, node, fsNode, bIsVfs))
            {
                //if the file doesn't exist or has been changed, leave it
                if (fsNode.IsSymlink)
                    BaseServices.Symlink.Delete(path);
                else
                    BaseServices.DeleteFile(path);
            }

            mProgress.AddAppliedOperation();
        }

        /// <summary>
        /// Unlike the static overload, this compares against the node's stored local info and
        /// always asks ChangedFileChecker, passing true as its last argument.
        /// </summary>
        static bool IsChanged(
            string path,
            ConfigurationTreeNode node,
            FsNode fsNode,
            bool bIsVfs)
        {
            return ChangedFileChecker.IsChangedFsNode(
                node.LocalInfo, path, fsNode, bIsVfs, true);
        }

        bool ExistsDirectoryOnDisk(FsNode fsNode)
        {
            if (fsNode.IsMissing)
                return false;

            return fsNode.IsDir;
        }

        bool IsSymlink(RevisionInfo revInfo)
        {
            return revInfo.Type == EnumRevisionType.enSymLink;
        }

        IUpdateDownloader mDownloader = null;

        FsReader mFsReader = new FsReader();
        UpdateProgress mProgress;
    }
}
