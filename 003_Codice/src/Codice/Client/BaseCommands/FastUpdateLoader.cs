/*
 * Turns the added and changed differences of a fast update into workspace tree nodes and into
 * content on disk. Callers feed items through LoadNewItem, LoadChangedItem or UpdateLoadedItem;
 * each path creates directories, downloads or preserves files and appends a node to a pending
 * list. Xlinks first resolve their target repository and changeset. Flush must then be called: it
 * runs DownloadAll on the file downloader and hands every pending node to the operations handler
 * in one OpLoadItems call. Errors on single items become warnings in the result rather than
 * stopping the update, and mbCheckDisk decides whether the disk is probed first.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands
{
    internal class FastUpdateLoader
    {
        /// <summary>
        /// The progress object goes to the file downloader as well as being kept here;
        /// AddDownloadedSize tolerates it being null.
        /// </summary>
        internal FastUpdateLoader(WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler wkTreeHandler,
            IOperationsHandler opHandler,
            FastUpdateCmdImpl.ITreeProvider treeProvider,
            ReadOnlySetter readOnlySetter,
            FastUpdateApplierProgress progress,
            bool bCheckDisk)
        {
            mWkInfo = wkInfo;
            mWkTreeHandler = wkTreeHandler;
            mOpHandler = opHandler;
            mTreeProvider = treeProvider;
            mReadOnlySetter = readOnlySetter;
            mbCheckDisk = bCheckDisk;
            mProgress = progress;

            mFileDownloader = new FastUpdateFileDownloader(mReadOnlySetter, progress);
            mLoadedNodes = new List<WorkspaceTreeNode>();
        }

        /// <summary>
        /// Downloads run before the nodes are reported. Nodes added after a Flush wait for the next
        /// one.
        /// </summary>
        internal void Flush()
        {
            mFileDownloader.DownloadAll();

            UpdatePendingsLoadedRevisions();
        }

        internal void LoadNewItem(
            IItemHandler itemHandler,
            RepositorySpec repSpec,
            string path,
            Difference added,
            FastUpdateApplierResult updResult)
        {
            // The xlink test comes first because DiffXlinkChanged is itself a Difference; anything
            // else is handled as a plain file or directory revision.
            if (added is DiffXlinkChanged)
                LoadNewXlink(repSpec, path, (DiffXlinkChanged)added, updResult);
            else
                LoadNewRevision(itemHandler, repSpec, path, added, updResult);
        }

        internal void LoadChangedItem(
            IItemHandler itemHandler,
            RepositorySpec repSpec,
            string path,
            Difference changed,
            FastUpdateApplierResult updResult)
        {
            if (changed is DiffXlinkChanged)
                LoadChangedXlink(repSpec, path, (DiffXlinkChanged)changed, updResult);
            else
                LoadChangedRevision(itemHandler, repSpec, path, changed, updResult);
        }

        /// <summary>
        /// For items whose content is already on disk, the node is built from the warning's
        /// revision and the given local info. PreserveFile adjusts the file's timestamp and
        /// protection, and the node is queued without any download. A null localInfo makes
        /// PreserveFile compute size and hash from the file.
        /// </summary>
        internal void UpdateLoadedItem(
            RepositorySpec repSpec,
            string path,
            Difference warning,
            FileLocalInfo localInfo)
        {
            WorkspaceTreeNode wkNode = BuildWorkspaceTreeNode(repSpec, path, warning.RevInfo, localInfo);

            PreserveFile(path, wkNode, warning.ItemFSProtection);

            mLoadedNodes.Add(wkNode);
        }

        void UpdatePendingsLoadedRevisions()
        {
            // An empty list never reaches OpLoadItems, and clearing afterwards keeps a second
            // Flush from reporting the same nodes again.
            if (mLoadedNodes.Count == 0)
                return;

            mOpHandler.OpLoadItems(mWkInfo, mLoadedNodes);

            mLoadedNodes.Clear();
        }

        void LoadNewXlink(
            RepositorySpec repSpec,
            string path,
            DiffXlinkChanged added,
            FastUpdateApplierResult updResult)
        {
            ClientXlink clientXlink =
                XlinkResolver.Get().ConvertXlinkToClientXlink(added.Xlink, repSpec);

            RepositoryInfo repInfo = XlinkResolver.Get().GetRepositoryInfo(
                clientXlink, repSpec);

            // The linked changeset's tree at the xlink root supplies the revision info for the new
            // node. A null tree throws to the caller instead of becoming a warning, since nothing
            // here catches it.
            TreeNode xlinkTree = mTreeProvider.GetChangesetTree(
                repInfo.Server, repInfo.Id,
                clientXlink.ChangesetId, clientXlink.Root,
                TreeOptions.None);

            if (xlinkTree == null)
            {
                throw new CmClientException("CSET_TREE_CANNOT_BE_LOADED",
                    string.Format("{0}@{1}",
                        clientXlink.ChangesetId,
                        repSpec.ToDisplayString()));
            }

            WorkspaceTreeNode wkNode = new XlinkWorkspaceTreeNode(
                clientXlink.RepSpec,
                xlinkTree.RevInfo,
                null,
                path,
                -1,
                clientXlink,
                WorkspaceTreeNode.NO_FILE_INDEX);

            mLoadedNodes.Add(wkNode);

            // On disk the xlink is materialized as a directory.
            LoadDirectory(path, added, updResult);
        }

        void LoadChangedXlink(
            RepositorySpec repSpec,
            string path,
            DiffXlinkChanged changed,
            FastUpdateApplierResult updResult)
        {
            ClientXlink clientXlink =
                XlinkResolver.Get().ConvertXlinkToClientXlink(changed.Xlink, repSpec);

            // Unlike a new xlink, revision info and local info come from the node already in the
            // workspace tree at this path; only the xlink data and its repository spec change.
            WorkspaceTreeNode wkNode =
                mWkTreeHandler.GetWorkspaceTree(mWkInfo, path, false);

            WorkspaceTreeNode changedNode = new XlinkWorkspaceTreeNode(
                XlinkResolver.Get().GetValidRepositorySpec(clientXlink, repSpec),
                wkNode.RevInfo,
                FileLocalInfoCloner.Clone(wkNode.LocalInfo),
                path,
                -1,
                clientXlink,
                WorkspaceTreeNode.NO_FILE_INDEX);

            mLoadedNodes.Add(changedNode);

            LoadDirectory(path, changed, updResult);
        }

        void LoadNewRevision(
            IItemHandler itemHandler,
            RepositorySpec repSpec,
            string path,
            Difference added,
            FastUpdateApplierResult updResult)
        {
            // Starts with no local info; Load fills it in through PreserveFile or the downloader.
            // The node is queued even when loading only produced a warning, because Load's helpers
            // catch their own exceptions.
            WorkspaceTreeNode wkNode =
                BuildWorkspaceTreeNode(repSpec, path, added.RevInfo, null);

            Load(itemHandler, path, wkNode, added, updResult);

            mLoadedNodes.Add(wkNode);
        }

        void LoadChangedRevision(
            IItemHandler itemHandler,
            RepositorySpec repSpec,
            string path,
            Difference changed,
            FastUpdateApplierResult updResult)
        {
            WorkspaceTreeNode wkNode =
                BuildWorkspaceTreeNode(repSpec, path, changed.RevInfo, null);

            Load(itemHandler, path, wkNode, changed, updResult);

            mLoadedNodes.Add(wkNode);
        }

        void Load(
            IItemHandler itemHandler,
            string path,
            WorkspaceTreeNode wkNode,
            Difference diff,
            FastUpdateApplierResult updResult)
        {
            if (diff.IsDirectory)
                LoadDirectory(path, diff, updResult);
            else
                LoadFile(itemHandler, path, wkNode, diff, updResult);
        }

        /// <summary>
        /// Any exception from creating the directory or setting its protection becomes a folder
        /// warning, labelled added or modified by the diff status, and processing continues.
        /// </summary>
        void LoadDirectory(string path, Difference diff, FastUpdateApplierResult updResult)
        {
            try
            {
                CreateDirectoryIfNeeded(path, diff);

                BaseServices.SetItemFSProtection(path,
                    true, diff.ItemFSProtection, true);
            }
            catch (Exception ex)
            {
                updResult.AddWarning(new FastUpdateWarning(path,
                    GetDownloadWarningOperation(diff), ex.Message));
            }
        }

        static FastUpdateWarningOperation GetDownloadWarningOperation(Difference diff)
        {
            return diff.Status == Difference.DiffNodeStatus.Added ?
                FastUpdateWarningOperation.AddedFolder :
                FastUpdateWarningOperation.ModifiedFolder;
        }

        void CreateDirectoryIfNeeded(string path, Difference diff)
        {
            // A changed directory without disk checks is assumed present and left alone, while
            // added directories are always checked. A file occupying the path is marked private
            // before the directory is created.
            if (diff.Status == Difference.DiffNodeStatus.Changed
                && !mbCheckDisk)
                return;

            if (BaseServices.DirectoryExists(path))
                return;

            if (BaseServices.FileExists(path))
                BaseServices.MarkAsPrivate(path);

            BaseServices.CreateDirectory(path);
        }

        void LoadFile(
            IItemHandler itemHandler,
            string path,
            WorkspaceTreeNode wkNode,
            Difference diff,
            FastUpdateApplierResult updResult)
        {
            if (diff.Status == Difference.DiffNodeStatus.Added)
            {
                LoadAddedFile(itemHandler, path, wkNode, diff, updResult);
                return;
            }

            LoadChangedFile(itemHandler, path, wkNode, diff, updResult);
        }

        void LoadAddedFile(
            IItemHandler itemHandler,
            string path,
            WorkspaceTreeNode wkNode,
            Difference diff,
            FastUpdateApplierResult updResult)
        {
            try
            {
                // When the disk already holds the revision's content, nothing is downloaded, but
                // its size still counts as downloaded. The progress filler counted that size as
                // to-download, so this keeps both sides matched.
                if (!NeedToDownloadAddedContent(path, diff, wkNode))
                {
                    AddDownloadedSize(wkNode.RevInfo.Size);
                    return;
                }

                mFileDownloader.Download(itemHandler, wkNode, diff.ItemFSProtection,
                    path, false, updResult, true);
            }
            catch (Exception ex)
            {
                updResult.AddWarning(new FastUpdateWarning(path,
                    FastUpdateWarningOperation.Add, ex.Message));
            }
        }

        void LoadChangedFile(
            IItemHandler itemHandler,
            string path,
            WorkspaceTreeNode wkNode,
            Difference diff,
            FastUpdateApplierResult updResult)
        {
            try
            {
                // Without disk checks the file is assumed to exist. A missing file is downloaded
                // fresh, after any directory at that path is marked private. An existing file
                // whose content already matches, or whose change is protection only, is preserved
                // and its size counted.
                bool bExistsFileOnDisk = IsFileOnDisk(path);

                if (!bExistsFileOnDisk)
                    ProtectDirLoadedOnPathIfNeeded(path);

                if (bExistsFileOnDisk)
                {
                    if (!NeedToDownloadChangedContent(path, diff, updResult))
                    {
                        PreserveFile(path, wkNode, diff.ItemFSProtection);
                        AddDownloadedSize(diff.RevInfo.Size);
                        return;
                    }

                    // Checked after the content test, so a locally edited file that already equals
                    // the new revision is preserved rather than reported. Otherwise a local edit
                    // gets a warning and is not overwritten.
                    if (IsChanged(path))
                    {
                        HandleLoadOnChangedIssue(path, updResult);
                        return;
                    }
                }

                mFileDownloader.Download(itemHandler, wkNode, diff.ItemFSProtection,
                    path, bExistsFileOnDisk, updResult, false);
            }
            catch (Exception ex)
            {
                updResult.AddWarning(new FastUpdateWarning(path,
                    FastUpdateWarningOperation.Change, ex.Message));
            }
        }

        /// <summary>
        /// With mbCheckDisk off this always reports true and relies on the workspace tree instead
        /// of the file system.
        /// </summary>
        bool IsFileOnDisk(string path)
        {
            return !mbCheckDisk ?
                true :
                BaseServices.FileExists(path);
        }

        void ProtectDirLoadedOnPathIfNeeded(string path)
        {
            if (!mbCheckDisk)
                return;

            if (!BaseServices.DirectoryExists(path))
                return;

            BaseServices.MarkAsPrivate(path);
        }

        /// <summary>
        /// Compares the file with the local info of the node now in the workspace tree; without
        /// disk checks a file is never treated as changed.
        /// </summary>
        bool IsChanged(string path)
        {
            if (!mbCheckDisk)
                return false;

            WorkspaceTreeNode wkNode = mWkTreeHandler.GetWorkspaceTree(mWkInfo, path, false);

            return ChangedFileChecker.IsChanged(wkNode.LocalInfo, path, mWkInfo.IsDynamic, true);
        }

        /// <summary>
        /// Returns false when only filesystem protection changed. Otherwise, without disk checks it
        /// always downloads; with them it downloads only if the file's hash differs from the
        /// revision's hash.
        /// </summary>
        bool NeedToDownloadChangedContent(
            string path, Difference diff, FastUpdateApplierResult updResult)
        {
            if (!HasToDownloadNewContent(diff))
                return false;

            if (!mbCheckDisk)
                return true;

            return !ChangedFileChecker.IsSameContent(
                path, diff.RevInfo.Hash, mWkInfo.IsDynamic);
        }

        bool HasToDownloadNewContent(Difference diff)
        {
            return !diff.OnlyChangedItemFsProtection;
        }

        /// <summary>
        /// Always probes the disk, whatever mbCheckDisk says. A missing file is downloaded, and a
        /// file with the same hash is preserved and skipped. A file with other content is marked
        /// private before being downloaded over.
        /// </summary>
        bool NeedToDownloadAddedContent(
            string path,
            Difference diff,
            WorkspaceTreeNode wkNode)
        {
            bool bExistsFileOnDisk = BaseServices.FileExists(path);

            if (!bExistsFileOnDisk)
            {
                ProtectDirLoadedOnPathIfNeeded(path);
                return true;
            }

            if (ChangedFileChecker.IsSameContent(path,
                diff.RevInfo.Hash, mWkInfo.IsDynamic))
            {
                PreserveFile(path, wkNode, diff.ItemFSProtection);
                return false;
            }

            BaseServices.MarkAsPrivate(path);
            return true;
        }

        /// <summary>
        /// Leaves the bytes untouched and updates only metadata. Size and hash come from the node's
        /// local info when present; otherwise they are computed from the file with the revision's
        /// hash algorithm. The file is adjusted to the revision's UTC time and protection, with
        /// writability from mReadOnlySetter, and the returned timestamp becomes part of the node's
        /// new local info.
        /// </summary>
        void PreserveFile(
            string path, WorkspaceTreeNode wkNode, int itemFSProtection)
        {
            long size;
            HashInfo hashInfo;

            if (wkNode.LocalInfo == null)
            {
                BaseServices.CalcFileInfo(path, mWkInfo.IsDynamic,
                    wkNode.RevInfo.Hash.HashAlgorithm,
                    out size,
                    out hashInfo);
            }
            else
            {
                size = wkNode.LocalInfo.Size;
                hashInfo = wkNode.LocalInfo.Hash;
            }

            DateTime newTimeStamp = BaseServices.AdjustFile(
                path, wkNode.RevInfo.UtcTimeStamp, true,
                itemFSProtection,
                mReadOnlySetter.KeepWritable(path));

            WorkspaceTreeNode.Raw.SetLocalInfo(
                wkNode,
                new FileLocalInfo(
                    newTimeStamp,
                    size,
                    hashInfo));
        }

        /// <summary>
        /// Reports that the file could not be downloaded because it changed locally, using a
        /// localized message formatted with the path.
        /// </summary>
        void HandleLoadOnChangedIssue(
            string path, FastUpdateApplierResult updResult)
        {
            string message = string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.CannotBeDownloadChanged),
                path);

            updResult.AddWarning(new FastUpdateWarning(path,
                FastUpdateWarningOperation.Change, message));
        }

        WorkspaceTreeNode BuildWorkspaceTreeNode(
            RepositorySpec repSpec,
            string path,
            RevisionInfo revInfo,
            FileLocalInfo localInfo)
        {
            return new WorkspaceTreeNode(
                repSpec,
                revInfo,
                localInfo,
                path,
                -1,
                WorkspaceTreeNode.NO_FILE_INDEX);
        }

        void AddDownloadedSize(long size)
        {
            if (mProgress == null)
                return;

            mProgress.AddDownloadedSize(size);
        }

        ReadOnlySetter mReadOnlySetter;

        FastUpdateFileDownloader mFileDownloader;
        WorkspaceInfo mWkInfo;
        IWorkspaceTreeHandler mWkTreeHandler;
        IOperationsHandler mOpHandler;
        FastUpdateCmdImpl.ITreeProvider mTreeProvider;
        /// <summary>
        /// Nodes built since the last Flush, waiting for OpLoadItems.
        /// </summary>
        List<WorkspaceTreeNode> mLoadedNodes;
        /// <summary>
        /// When false, changed files are assumed present and unchanged and changed directories are
        /// not created; added items still probe the disk.
        /// </summary>
        bool mbCheckDisk;

        FastUpdateApplierProgress mProgress;
    }

}
