/*
 * Applies the individual out-of-date operations of an update to one workspace. For each
 * difference, it turns the repository path into a local workspace path, changes the disk through a
 * DiskUpdater, records the result in the workspace tree handler, and reports the outcome to the
 * shared UpdateProgress. A caller runs UpdateNewItem, DeleteItem, MoveItem or UpdateExistingItem
 * once per difference, then DownloadAll, which asks the downloader to process its pending
 * downloads. One FsNodesCache is shared by all of these operations, and its entries are
 * invalidated after deletes, moves and parent-directory creation. Each public-facing method
 * catches its own exceptions and reports them, so one failing item does not stop the rest.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.WorkspaceServer.DataStore.Configuration;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.Utils;

using Path=System.IO.Path;

namespace Codice.Client.GameUI.Update
{
    /// <summary>
    /// Actually applies the operations for the out of date items.
    /// </summary>
    public class OutOfDateOperationsApplier
    {
        /// <summary>
        /// The DiskUpdater is built over the same downloader and progress object, so disk writes
        /// and the messages this class records end up in one report.
        /// </summary>
        public OutOfDateOperationsApplier(
            WorkspaceInfo wkInfo,
            IUpdateDownloader downloader,
            UpdateProgress progress)
        {
            mWkInfo = wkInfo;
            mDiskUpdater = new DiskUpdater(downloader, progress);
            mProgress = progress;
        }

        /// <summary>
        /// Handles a changed item in one of three ways, tested in this order: a change that only
        /// affects file-system protection applies just the protection, an xlink is loaded as a
        /// directory with an xlink node, and anything else goes through the content update in
        /// DoUpdateFile. The difference's path is replaced by the resolved repository path before
        /// any disk work starts.
        /// </summary>
        internal void UpdateExistingItem(
            RepositorySpec repSpec,
            Difference changed,
            MergePathResolver pathResolver)
        {
            try
            {
                string cmPath = pathResolver.GetDifferencePath(changed);

                changed.SetPath(cmPath);

                string wkPath = GetWorkspacePath(cmPath);

                // A protection-only change skips the content comparison and never downloads
                // anything.
                if (changed.OnlyChangedItemFsProtection)
                {
                    DoUpdateFsProtection(wkPath, changed.ItemFSProtection, changed.IsDirectory);
                    mProgress.AddChangedPath(wkPath, changed.IsDirectory);
                    return;
                }

                if (changed is DiffXlinkChanged)
                {
                    DiffXlinkChanged xlinkChanged = (DiffXlinkChanged)changed;

                    DoUpdateXlink(
                        (ClientXlink)xlinkChanged.Xlink,
                        changed.RevInfo,
                        wkPath, changed.ItemFSProtection);

                    mProgress.AddChangedPath(wkPath, xlinkChanged.IsDirectory);
                    return;
                }

                DoUpdateFile(repSpec, changed.RevInfo, changed.Base, wkPath, changed.ItemFSProtection);
                mProgress.AddChangedPath(wkPath, changed.IsDirectory);
            }
            catch (Exception e)
            {
                // The failure is recorded against the item and the method returns normally, so the
                // caller continues with the next difference.
                mProgress.AddErrorMessage(GetWorkspacePath(changed.Path), e);
            }
        }

        /// <summary>
        /// A directory is unloaded only when the tree shows no remaining children, and a file only
        /// when it is not locally changed. The finally block runs on success and on error, so the
        /// cached file-system entry is dropped and the operation is counted as applied either way.
        /// </summary>
        internal void DeleteItem(
            Difference deleted,
            MergePathResolver pathResolver)
        {
            string wkPath = null;
            try
            {
                string cmPath = pathResolver.GetDifferencePath(deleted);

                wkPath = GetWorkspacePath(cmPath);

                if (deleted.IsDirectory)
                    UnloadDirectory(wkPath);
                else
                    UnloadFile(deleted.RevInfo, wkPath);

                mProgress.AddDeletedPath(wkPath, deleted.IsDirectory);

                deleted.SetPath(cmPath);
            }
            catch (Exception e)
            {
                mProgress.AddErrorMessage(GetWorkspacePath(deleted.Path), e);
            }
            finally
            {
                mFsNodesCache.InvalidateFSEntry(wkPath);
                mProgress.AddAppliedOperation();
            }
        }

        /// <summary>
        /// An added xlink is reported as a changed path rather than an added one, because it goes
        /// through the same xlink loading as an update. Every other added item is created by
        /// DoUpdateNewItem.
        /// </summary>
        internal void UpdateNewItem(
            RepositorySpec repSpec,
            Difference added,
            MergePathResolver pathResolver)
        {
            try
            {
                string cmPath = pathResolver.GetDifferencePath(added);

                added.SetPath(cmPath);

                string wkPath = GetWorkspacePath(cmPath);

                if (added is DiffXlinkChanged)
                {
                    DiffXlinkChanged xlinkChanged = (DiffXlinkChanged)added;

                    DoUpdateXlink(
                        (ClientXlink)xlinkChanged.Xlink,
                        added.RevInfo,
                        wkPath, added.ItemFSProtection);
                    mProgress.AddChangedPath(wkPath, xlinkChanged.IsDirectory);
                    return;
                }
                DoUpdateNewItem(
                    repSpec,
                    added.RevInfo,
                    wkPath, added.ItemFSProtection, added.IsDirectory);
                mProgress.AddAddedPath(wkPath, added.IsDirectory);
            }
            catch (Exception e)
            {
                mProgress.AddErrorMessage(GetWorkspacePath(added.Path), e);
                // On failure, only a directory is counted as an applied operation here; a failed
                // file adds no applied operation in this method.
                if (added.IsDirectory)
                    mProgress.AddAppliedOperation();
            }
        }

        /// <summary>
        /// Both the source and the destination are resolved before anything moves. The difference
        /// receives the new repository paths only after the move on disk and in the tree has
        /// succeeded.
        /// </summary>
        internal void MoveItem(
            RepositorySpec repSpec,
            DiffMoved moved,
            MergePathResolver pathResolver)
        {
            string srcWkPath = null;
            string dstWkPath = null;
            try
            {
                string srcCmPath = pathResolver.GetMovedSrcPath(moved);
                string dstCmPath = pathResolver.GetMovedDstPath(moved);

                srcWkPath = GetWorkspacePath(srcCmPath);

                dstWkPath = GetWorkspacePath(dstCmPath);

                DoMoveItem(srcWkPath, dstWkPath);
                mProgress.AddMovedPath(srcWkPath, dstWkPath, moved.IsDirectory);

                moved.SetPath(dstCmPath);
                moved.SetSourcePath(srcCmPath);
            }
            catch (Exception e)
            {
                mProgress.AddErrorMessage(GetWorkspacePath(moved.SrcPath), e);
            }
            finally
            {
                // The source and destination entries are invalidated because the item no longer
                // sits at the source path after the move and now sits at the destination;
                // srcWkPath or dstWkPath is null if that path could not be resolved.
                mFsNodesCache.InvalidateFSEntry(srcWkPath);
                mFsNodesCache.InvalidateFSEntry(dstWkPath);
                mProgress.AddAppliedOperation();
            }
        }

        /// <summary>
        /// UpdateItemsByMount calls this once after all per-item operations of a mount, so the
        /// downloads queued for that mount are processed together.
        /// </summary>
        internal void DownloadAll()
        {
            mDiskUpdater.Downloader.DownloadPending();
        }

        /// <summary>
        /// The directory is loaded on disk first. The tree node is then built from the xlink's own
        /// repository spec rather than the mount's, with no local info.
        /// </summary>
        void DoUpdateXlink(
            ClientXlink xlink,
            RevisionInfo revInfo,
            string wkPath,
            int fsProtection)
        {
            FsNode wkFsNode = mFsNodesCache.GetFsNode(wkPath);

            mDiskUpdater.LoadDirectoryOnDisk(wkPath, wkFsNode, fsProtection);
            mWkTreeHandler.UpdateNode(mWkInfo,
                WorkspaceNodeBuilder.CreateXlinkNode(
                    xlink.RepSpec, revInfo, null, wkPath, fsProtection, xlink));
        }

        /// <summary>
        /// Applies the protection on disk and then in both the workspace tree and the changed tree.
        /// </summary>
        void DoUpdateFsProtection(
            string wkPath,
            int fsProtection,
            bool bIsDirectory)
        {
            FsNode wkFsNode = mFsNodesCache.GetFsNode(wkPath);

            mDiskUpdater.SetItemFsProtection(
                wkPath, wkFsNode, bIsDirectory, fsProtection);

            mWkTreeHandler.UpdateFsProtectionInWorkspaceTreeAndChangedTree(mWkInfo, wkPath, fsProtection);
        }

        /// <summary>
        /// Decides in a fixed order. If the base or local hash already equals the head, only the
        /// tree entry and protection are updated. If the file is missing, it is downloaded into an
        /// ensured parent directory. If DiskUpdater can preserve the file, the tree is updated from
        /// the preserved info. If the file is locally changed, the change is reported and the file
        /// is kept. Otherwise the file is downloaded over the existing one.
        /// </summary>
        void DoUpdateFile(
            RepositorySpec repSpec,
            RevisionInfo headRev,
            RevisionInfo baseRev,
            string wkpath,
            int fsProtection)
        {
            // This is null when the path has no workspace tree node, which is what
            // GetFileLocalInfo returns in that case.
            FileLocalInfo localInfo = GetFileLocalInfo(wkpath);

            FsNode wkFsNode = mFsNodesCache.GetFsNode(wkpath);

            //we have the same content, perhaps the attributes changed (readonly) or the time stamp changed
            if (HasSameContent(baseRev, headRev, localInfo))
            {
                UpdateNodeInWorkspaceTreeAndChangedTree(
                    repSpec, headRev, localInfo, wkpath, fsProtection);

                mDiskUpdater.SetItemFsProtection(
                    wkpath, wkFsNode, false, fsProtection);
                return;
            }

            // A file that is not on disk has no local edits to keep, so it is fetched as soon as
            // its parent directory exists.
            if (!mDiskUpdater.ExistFileOnDisk(wkpath, wkFsNode))
            {
                EnsureParentDirectoryIsOnDisk(wkpath, mFsNodesCache);

                DownloadFile(repSpec, headRev, wkpath, wkFsNode, fsProtection);
                return;
            }

            FileLocalInfo preservedFileLocalInfo;

            if (mDiskUpdater.TryPreserveFile(
                    wkpath, headRev, wkFsNode, fsProtection,
                    mWkInfo.IsDynamic,
                    out preservedFileLocalInfo))
            {
                UpdateNodeInWorkspaceTreeAndChangedTree(
                    repSpec, headRev, preservedFileLocalInfo,
                    wkpath, fsProtection);

                // The file's size is marked as not needing download, so progress still adds up
                // against the totals computed before the update.
                mProgress.SetFileUneededToDownload(headRev.Size);
                return;
            }

            // Even when preservation fails, the out value can carry a local hash, which IsChanged
            // then uses; HashInfo.Empty stands in when it is null.
            HashInfo localFileWkHash = preservedFileLocalInfo != null ?
                preservedFileLocalInfo.Hash : HashInfo.Empty;

            // A locally modified file is left untouched and reported with the ItemAlreadyChanged
            // message instead of being overwritten.
            if (DiskUpdater.IsChanged(
                wkpath, wkFsNode,
                localInfo, mWkInfo.IsDynamic, localFileWkHash))
            {
                ReportChangedFile(
                    BaseCommandsLocalization.Name.ItemAlreadyChanged, wkpath);

                mProgress.SetFileUneededToDownload(headRev.Size);
                return;
            }

            DownloadFile(repSpec, headRev, wkpath, wkFsNode, fsProtection);
        }

        /// <summary>
        /// A directory is loaded on disk and gets a tree node with null local info. A file that
        /// already exists and can be preserved is kept. Otherwise DiskUpdater.DownloadFileOnDisk is
        /// called directly; this path does not go through the read-only clearing in DownloadFile.
        /// </summary>
        void DoUpdateNewItem(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string wkPath,
            int fsProtection,
            bool bIsDir)
        {
            FsNode wkFsNode = mFsNodesCache.GetFsNode(wkPath);

            if (bIsDir)
            {
                mDiskUpdater.LoadDirectoryOnDisk(wkPath, wkFsNode, fsProtection);
                UpdateNodeInWorkspaceTreeAndChangedTree(
                    repSpec, revInfo, null, wkPath, fsProtection);
                return;
            }

            //with out of date changeset if the content of the file is the same we just hijack the file
            //DiskUpdater must do the hijack to update the timestamp

            if (mDiskUpdater.ExistFileOnDisk(wkPath, wkFsNode))
            {
                FileLocalInfo preservedFileLocalInfo;
                if (mDiskUpdater.TryPreserveFile(
                        wkPath, revInfo, wkFsNode,
                        fsProtection, mWkInfo.IsDynamic,
                        out preservedFileLocalInfo))
                {
                    UpdateNodeInWorkspaceTreeAndChangedTree(
                        repSpec, revInfo, preservedFileLocalInfo,
                        wkPath, fsProtection);

                    mProgress.SetFileUneededToDownload(revInfo.Size);
                    return;
                }
            }

            mDiskUpdater.DownloadFileOnDisk(
                repSpec, revInfo, wkPath, wkFsNode, fsProtection);
            return;
        }

        /// <summary>
        /// If something already exists at the destination, it is marked private before the move.
        /// The exception is a case-only rename: for example, moving a.txt to A.txt on a
        /// case-insensitive file system finds the source itself at the destination, so nothing is
        /// marked. The tree is updated after the disk move.
        /// </summary>
        void DoMoveItem(string srcWkPath, string dstWkPath)
        {
            FsNode wkFsNode = mFsNodesCache.GetFsNode(dstWkPath);

            if (!wkFsNode.IsMissing
                && !PathHelper.IsCaseInsensitiveFsSameName(
                    srcWkPath, dstWkPath))
                BaseServices.MarkAsPrivate(dstWkPath);

            BaseServices.MoveOnDisk(srcWkPath, dstWkPath);

            mWkTreeHandler.Move(mWkInfo, srcWkPath, dstWkPath);
        }

        /// <summary>
        /// The workspace revision is deleted after the disk call whether or not the directory was
        /// actually empty and removed.
        /// </summary>
        void UnloadDirectory(string wkPath)
        {
            //directories are removed only when they are empty
            if (HasControlledEntries(wkPath))
                return;

            BaseServices.DeleteDirectoryIfEmtpy(wkPath);
            DeleteWorkspaceRevision(wkPath);
        }

        /// <summary>
        /// A file already missing from disk only loses its tree entry. A locally changed file is
        /// reported and both the file and its tree entry are kept. Otherwise the file is deleted
        /// from disk first and then from the tree.
        /// </summary>
        void UnloadFile(RevisionInfo revInfo, string wkPath)
        {
            FsNode wkFsNode = mFsNodesCache.GetFsNode(wkPath);

            if (wkFsNode.IsMissing)
            {
                DeleteWorkspaceRevision(wkPath);
                return;
            }

            // HashInfo.Empty is passed here, so no precomputed local hash is used for this
            // comparison.
            if (DiskUpdater.IsChanged(
                wkPath, wkFsNode,
                GetFileLocalInfo(wkPath),
                mWkInfo.IsDynamic,
                HashInfo.Empty))
            {
                ReportChangedFile(
                    BaseCommandsLocalization.Name.UnloadItemAlreadyChanged,
                    wkPath);
                return;
            }

            BaseServices.DeleteFile(wkPath);
            DeleteWorkspaceRevision(wkPath);
        }

        /// <summary>
        /// The localized message is formatted with the path relative to the workspace root and is
        /// recorded as a message string, not as an exception.
        /// </summary>
        void ReportChangedFile(
            BaseCommandsLocalization.Name errorKey,
            string path)
        {
            string message = string.Format(
                BaseCommandsLocalization.GetString(errorKey),
                ConvertWkPathInRelativeWkPath(mWkInfo.ClientPath, path));

            mProgress.AddErrorMessage(path, message);
        }

        void DownloadFile(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string path,
            FsNode fsNode,
            int fsProtection

        )
        {
            //this is necessary because the downloaded file will inherit the attributes
            if (IsReadOnly(path, fsNode))
                BaseServices.SetNonReadOnlyAttributes(path);

            mDiskUpdater.DownloadFile(
                repSpec, revInfo, path, fsProtection);
        }

        /// <summary>
        /// Builds a standard (non-xlink) node and updates it in both trees. Callers pass null local
        /// info for directories.
        /// </summary>
        void UpdateNodeInWorkspaceTreeAndChangedTree(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            FileLocalInfo localInfo,
            string path,
            int fsProtection)
        {
            mWkTreeHandler.UpdateNodeInWorkspaceTreeAndChangedTree(
                mWkInfo,
                WorkspaceNodeBuilder.CreateStandardNode(
                    repSpec, revInfo, localInfo, path, fsProtection));
        }

        void DeleteWorkspaceRevision(string path)
        {
            mWkTreeHandler.DeleteWorkspaceRevisions(
                mWkInfo, new string[] { path });
        }

        /// <summary>
        /// A path with no tree node counts as having no controlled entries, so UnloadDirectory goes
        /// on to remove it.
        /// </summary>
        bool HasControlledEntries(string path)
        {
            WorkspaceTreeNode wkDirNode = mWkTreeHandler.GetWorkspaceTree(
                mWkInfo, path, false);

            if (wkDirNode == null)
                return false;

            return wkDirNode.HasChildren;
        }

        /// <summary>
        /// Returns true in three cases: when there is no base revision, when the base hash equals
        /// the head hash, or when the local file's hash equals the head hash. For example, a base
        /// hash X against a head hash X gives true, and only the file's metadata is updated.
        /// </summary>
        static bool HasSameContent(
            RevisionInfo localRev,
            RevisionInfo headRev,
            FileLocalInfo localInfo)
        {
            if (localRev == null)
                return true;

            if (localRev.Hash.Equals(headRev.Hash))
                return true;

            //hack to work around a bug in operation sorter
            //in complex operations like "dir -> file"

            //local revision: directory (base hash)
            //target revision (head rev) : file (head hash)

            if (localInfo.Hash.Equals(headRev.Hash))
                return true;

            return false;
        }

        /// <summary>
        /// Returns null when the path is not in the workspace tree.
        /// </summary>
        FileLocalInfo GetFileLocalInfo(string wkPath)
        {
            WorkspaceTreeNode wkNode = mWkTreeHandler.GetWorkspaceTree(
                mWkInfo, wkPath, false);

            if (wkNode == null)
                return null;

            return wkNode.LocalInfo;
        }

        /// <summary>
        /// Assumes itemPath lies under workspacePath. For example, a workspace c:\wk and an item
        /// c:\wk\src\a.cs give src\a.cs, because the +1 drops the separator; the workspace root
        /// itself gives ".".
        /// </summary>
        string ConvertWkPathInRelativeWkPath(string workspacePath, string itemPath)
        {
            if (PathHelper.IsSamePath(workspacePath, itemPath))
                return ".";

            return itemPath.Substring(workspacePath.Length + 1);
        }

        /// <summary>
        /// A missing file is never read-only. On Windows the cached node's attribute is used; on
        /// other platforms the disk is queried for the path.
        /// </summary>
        static bool IsReadOnly(string path, FsNode fsNode)
        {
            if (fsNode.IsMissing)
                return false;

            if (PlatformIdentifier.IsWindows())
                return fsNode.ReadOnly;

            return BaseServices.IsReadOnly(path);
        }

        /// <summary>
        /// A null or empty path is returned unchanged. Any other path is joined to the workspace
        /// root with the platform's separator.
        /// </summary>
        string GetWorkspacePath(string cmPath)
        {
            if (cmPath == null || cmPath == string.Empty)
                return cmPath;

            // NOTE: must not use FS.ConvertSlashes here,
            // since native path separators can be used depending on the platform
            return WorkspacePath.GetWorkspacePathFromCmPath(
                mWkInfo.ClientPath, cmPath, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The cache entry for the parent directory is invalidated only when the directory was
        /// actually created, so later lookups in the same cache see it on disk.
        /// </summary>
        static void EnsureParentDirectoryIsOnDisk(
            string fileWkPath,
            FsNodesCache fsNodesCache)
        {
            string dirWkPath = Path.GetDirectoryName(fileWkPath);
            FsNode dirWkFsNode = fsNodesCache.GetFsNode(dirWkPath);

            if (!DiskUpdater.CreateDirectoryOnDiskIfNeeded(
                    dirWkPath, dirWkFsNode))
                return;

            fsNodesCache.InvalidateFSEntry(dirWkPath);
        }

        /// <summary>
        /// The tree handler is fetched once, when the instance is created, and is reused for every
        /// operation.
        /// </summary>
        IWorkspaceTreeHandler mWkTreeHandler =
            CmConnection.Get().GetWorkspaceTreeHandler();

        WorkspaceInfo mWkInfo;
        DiskUpdater mDiskUpdater;
        UpdateProgress mProgress;

        /// <summary>
        /// The cache lives as long as this instance, so file-system state is shared across all
        /// items and mounts an update processes.
        /// </summary>
        FsNodesCache mFsNodesCache = new FsNodesCache();
    }
}
