/*
 * Restores into the workspace the items a merge touches that the IMissingFinder reports as missing
 * for the mount. LoadMissingItems walks each list of the merge result and maps every item id it
 * names to that mount's MissingItemInfo. For each item it loads the parents first, then checks
 * whether the workspace already holds the same revision. If not, it rewrites a directory or xlink
 * node or queues a file download. Resolved writable xlink conflicts are followed into their own
 * mounts recursively. Queued files are downloaded in one batch at the end, and the item finder is
 * invalidated and the tree saved even if loading throws.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Merge.Restorer.Download;
using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.Client.Common.Xlinks;
using Codice.CM.Interfaces;
using MergeUtils = Codice.CM.Common.Merge.MergePathOperations;

namespace Codice.Client.BaseCommands.Merge.Restorer
{
    internal class MissingLoader
    {
        internal MissingLoader(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler treeHandler,
            IMissingFinder missingFinder,
            ICloakedFilter cloakedFilter)
        {
            mWkInfo = wkInfo;
            mTreeHandler = treeHandler;
            mMissingFinder = missingFinder;
            mCloakedFilter = cloakedFilter;
        }

        internal void LoadMissingItems(MountPointWithPath mount, MergeResult merges)
        {
            // A null or empty merge returns before the try, so the finally block's invalidate and
            // save do not run.
            if (IsEmptyMerge(merges))
                return;

            try
            {
                // A fresh downloader per call collects the downloads UpdateFile queues; no file
                // content is written until DownloadAll runs.
                mDownloader = new MissingDownloader(mWkInfo, mTreeHandler);

                // Snapshot of pending changes used by HasPendingChangesInside; when it is null, no
                // path counts as changed.
                mChangedTree = mTreeHandler.GetChangesTree(mWkInfo);

                MountMissingInfo missingInfo =
                    mMissingFinder.GetMountMissingInfo(mount.Id);

                LoadMergeMissingItems(merges, missingInfo);

                mDownloader.DownloadAll();
            }
            finally
            {
                // Runs even when loading throws, so nodes already updated are saved and cached
                // item lookups do not keep stale paths.
                mTreeHandler.InvalidateItemFinder(mWkInfo);
                mTreeHandler.SaveTree(mWkInfo);
            }
        }

        void LoadMergeMissingItems(MergeResult result, MountMissingInfo missingInfo)
        {
            // This mount's items load before the writable xlinks are descended into, so each
            // xlink's own node is in place before its contents.
            LoadRepositoryMergeItems(result, missingInfo);

            ExplodeWritables(result, missingInfo);
        }

        void ExplodeWritables(
            MergeResult result, MountMissingInfo missingInfo)
        {
            foreach (ClientWritableXlinkConflict writable in
                result.ResultConflicts.WritableXlinkConflicts)
            {
                // Only resolved conflicts are followed, and a copy merge whose source xlink is an
                // addition is skipped as well.
                if (!writable.IsResolved())
                    continue;

                if (writable.IsCopyMerge &&
                    writable.Src.Status == Difference.DiffNodeStatus.Added)
                    continue;

                LoadMissingItem(writable.Src.ItemId, missingInfo);

                // The subset result, when present, takes precedence over the full xlink merge
                // result.
                MergeResult xlinkMerges = writable.XlinkMergeSubSetResult == null ?
                    writable.XlinkMergeResult : writable.XlinkMergeSubSetResult;

                if (IsEmptyMerge(xlinkMerges))
                    continue;

                // Xlink mount ids pair the xlink GUID with the parent mount id, so the same xlink
                // nested under different mounts gets distinct ids.
                MountPointId xlinkMountId =
                    MountPointId.BuildForXlink(writable.Src.Xlink.GUID, missingInfo.Mount.Id);

                MountMissingInfo xlinkMissingInfo =
                    mMissingFinder.GetMountMissingInfo(xlinkMountId);

                LoadMergeMissingItems(xlinkMerges, xlinkMissingInfo);
            }
        }

        void LoadRepositoryMergeItems(
            MergeResult result, MountMissingInfo missingInfo)
        {
            // Even with an empty missing set, the loops still run when cloaking rules cover the
            // mount path, because ReleaseNewItemPath may have to clear cloaked content at an add's
            // or move's destination.
            if (!NeedLoadRepositoryMergeItems(missingInfo))
                return;

            foreach (DiffMoved move in result.ResultConflicts.MovesToApply)
            {
                LoadMovedMissingItem(move, missingInfo);
            }

            foreach (DiffMoved move in result.ResultConflicts.MoveDependencies)
            {
                LoadMovedMissingItem(move, missingInfo);
            }

            foreach (DiffChanged add in result.ResultConflicts.AddsToApply)
            {
                LoadAddedMissingItem(add, missingInfo);
            }

            foreach (DiffChanged add in result.ResultConflicts.AddDependencies)
            {
                LoadAddedMissingItem(add, missingInfo);
            }

            foreach (DiffChanged FSProtection in 
                result.ResultConflicts.FSProtectionsToApply)
            {
                LoadChangedMissingItem(FSProtection, missingInfo);
            }

            foreach (DiffChanged delete in result.ResultConflicts.DeletesToApply)
            {
                LoadChangedMissingItem(delete, missingInfo);
            }

            // Files modified only on the source restore both their parent and the file itself;
            // real file conflicts restore only the destination item.
            foreach (FileConflict conflict in result.ResultConflicts.FilesModifiedOnSource)
            {
                LoadCopiedMissingItem(conflict.Src, missingInfo);
            }

            foreach (FileConflict conflict in result.ResultConflicts.FileConflicts)
            {
                LoadChangedMissingItem(conflict.Dst, missingInfo);
            }

            // Xlink directory conflicts are left out here; the readonly ones are loaded next and
            // the writable ones go through ExplodeWritables.
            foreach (DirectoryConflict conflict in
                result.ResultConflicts.GetAllDirectoryConflictsWithoutXlinkConflicts())
            {
                LoadDirectoryContlict(conflict, missingInfo);
            }

            foreach (DirectoryConflict conflict in
                result.ResultConflicts.ReadonlyXlinkConflicts)
            {
                LoadDirectoryContlict(conflict, missingInfo);
            }
        }

        bool NeedLoadRepositoryMergeItems(MountMissingInfo missingInfo)
        {
            if (!missingInfo.IsEmpty)
                return true;

            return mCloakedFilter.AreRulesDefinedForPath(
                WorkspacePath.GetWorkspacePathFromCmPath(
                    mWkInfo.ClientPath,
                    missingInfo.Mount.MountPath,
                    Path.DirectorySeparatorChar));
        }

        void LoadCopiedMissingItem(Difference copied, MountMissingInfo missingInfo)
        {
            // The parent is requested first, though LoadMissingItem would also reach it through
            // ParentItemId.
            LoadMissingItem(copied.ParentItemId, missingInfo);
            LoadMissingItem(copied.ItemId, missingInfo);
        }

        void LoadDirectoryContlict(
            DirectoryConflict conflict, MountMissingInfo missingInfo)
        {
            LoadDifference(conflict.SrcDiff, missingInfo);
            LoadDifference(conflict.DstDiff, missingInfo);
        }

        void LoadDifference(Difference diff, MountMissingInfo missingInfo)
        {
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    LoadAddedMissingItem(diff, missingInfo);
                    break;

                case Difference.DiffNodeStatus.Deleted:
                case Difference.DiffNodeStatus.Changed:
                    LoadChangedMissingItem(diff, missingInfo);
                    break;

                case Difference.DiffNodeStatus.Moved:
                    LoadMovedMissingItem((DiffMoved)diff, missingInfo);
                    break;

                // Any other status throws; a Moved status also requires the difference to be a
                // DiffMoved, or the cast throws.
                default:
                    throw new NotSupportedException();
            }
        }

        void LoadChangedMissingItem(Difference diff, MountMissingInfo missingInfo)
        {
            LoadMissingItem(diff.ItemId, missingInfo);
        }

        /// <summary>
        /// An add needs only its parent, since the new item comes from the merge; whatever sits at
        /// the destination may be cleared.
        /// </summary>
        void LoadAddedMissingItem(Difference add, MountMissingInfo missingInfo)
        {
            LoadMissingItem(add.ParentItemId, missingInfo);
            ReleaseNewItemPath(missingInfo.Mount, add.Path, add.ParentItemId, add.ItemId);
        }

        /// <summary>
        /// Both the old and the new parent are restored, so the move has a source and a target
        /// directory in the workspace.
        /// </summary>
        void LoadMovedMissingItem(DiffMoved mv, MountMissingInfo missingInfo)
        {
            LoadMissingItem(mv.SrcParentItemId, missingInfo);
            LoadMissingItem(mv.DstParentItemId, missingInfo);
            ReleaseNewItemPath(missingInfo.Mount, mv.DstPath, mv.DstParentItemId, mv.ItemId);

            // Example: a directory moved out of a missing parent into a present one needs its
            // whole subtree restored, because nothing under it exists locally. Any other move
            // loads just the item.
            if (!NeedRecursiveLoad(mv, missingInfo))
            {
                LoadMissingItem(mv.ItemId, missingInfo);
                return;
            }
            LoadMissingItemRecursively(mv.ItemId, missingInfo);
        }

        /// <summary>
        /// Clears cloaked workspace content at the destination of an added or moved item. The
        /// parent path is first checked against parentItemId. If the parent lives elsewhere, the
        /// destination is rebuilt under the parent's real path, so /a/b/x with the parent found at
        /// /c becomes /c/x. If the parent has no path, nothing is done.
        /// </summary>
        void ReleaseNewItemPath(
            MountPointWithPath mount, string cmPath, long parentItemId, object itemId)
        {
            string parentCmPath = MergeUtils.GetParent(cmPath);

            if (!mTreeHandler.IsValidCmPathForItem(
                    mWkInfo, mount.Id, parentCmPath, parentItemId))
            {
                parentCmPath = mTreeHandler.GetItemCmPath(mWkInfo, mount, parentItemId);

                if (parentCmPath == null)
                    return;

                cmPath = MergeUtils.CombineCmPath(parentCmPath,
                    MergeUtils.GetName(cmPath));
            }

            string wkPathParent = WorkspacePath.GetWorkspacePathFromCmPath(
                mWkInfo.ClientPath, cmPath,
                Path.DirectorySeparatorChar);

            // Only cloaked destinations are cleared; anything else is left for the merge to
            // handle.
            if (!mCloakedFilter.IsCloaked(wkPathParent))
                return;

            WorkspaceTreeNode node = mTreeHandler.GetWorkspaceTree(mWkInfo, wkPathParent, true);

            if (node == null)
                return;

            // Files are deleted and their revisions dropped; directories are deleted recursively
            // only if present on disk, but their revisions are dropped either way.
            if (!IsDirectory(wkPathParent, node))
            {
                BaseServices.DeleteFile(wkPathParent);
                mTreeHandler.DeleteWorkspaceRevisions(mWkInfo, new string[] { wkPathParent });
                return;
            }

            if (BaseServices.DirectoryExists(wkPathParent))
                BaseServices.DeleteControlledDirectoryRecursively(node, mWkInfo.IsDynamic, true);

            mTreeHandler.DeleteWorkspaceRevisions(mWkInfo, new string[] { wkPathParent });
        }

        bool NeedRecursiveLoad(DiffMoved mv, MountMissingInfo missingInfo)
        {
            return mv.IsDirectory &&
                !missingInfo.IsItemMissing(mv.DstParentItemId) &&
                missingInfo.IsItemMissing(mv.SrcParentItemId);
        }

        /// <summary>
        /// Loads an item and then each child of its server node, stopping at any id not in the
        /// missing set. Below an xlink, children are resolved against the xlink's own mount info.
        /// </summary>
        void LoadMissingItemRecursively(object itemId, MountMissingInfo missingInfo)
        {
            MissingItemInfo missingItem;

            if (!missingInfo.TryGetMissingItem(itemId, out missingItem))
                return;

            LoadMissingItem(itemId, missingInfo);

            Xlink xlink = XlinkTreeNode.GetXlink(missingItem.Node);

            if (xlink != null)
            {
                if (!missingInfo.TryGetMissingItem(itemId, out missingItem))
                    return;

                MountPointId xlinkMountId =
                    MountPointId.BuildForXlink(xlink.GUID, missingInfo.Mount.Id);

                missingInfo = mMissingFinder.GetMountMissingInfo(xlinkMountId);
            }

            if (!missingItem.Node.HasChildren)
                return;

            foreach (TreeNode child in missingItem.Node.Children)
                LoadMissingItemRecursively(child.ItemId, missingInfo);
        }

        /// <summary>
        /// Every loader funnels into this step. Ids that are not missing or are already loaded are
        /// ignored, and ancestors are loaded first through ParentItemId. The item is then updated
        /// on disk, or just marked loaded when the workspace already matches.
        /// </summary>
        void LoadMissingItem(object itemId, MountMissingInfo missingInfo)
        {
            MissingItemInfo missingItem;

            if (!missingInfo.TryGetMissingItem(itemId, out missingItem))
                return;

            if (missingInfo.IsItemLoaded(itemId))
                return;

            if (missingItem.ParentItemId != null)
                LoadMissingItem(missingItem.ParentItemId, missingInfo);

            if (!IsUpToDate(missingItem, missingInfo))
            {
                // Replacing an out-of-date item is refused when pending changes exist at or under
                // its path, which aborts the whole restore.
                if (HasPendingChangesInside(missingItem.Path))
                    throw new CmClientException("MERGE_WITH_CHG_INSIDE_MISSING_NOT_ALLOWED");

                UpdateItem(missingItem, missingInfo);
                return;
            }

            missingInfo.AddLoadedItem(missingItem.Node.ItemId);

            // For an xlink already in place, the root of its target mount is marked loaded too, so
            // loads there do not restore it again.
            if (!missingItem.IsXlink())
                return;

            MountPointId xlinkMountId =
                MountPointId.BuildForXlink(XlinkTreeNode.GetXlink(missingItem.Node).GUID,
                missingInfo.Mount.Id);

            MountMissingInfo xlinkMissingInfo = mMissingFinder.GetMountMissingInfo(xlinkMountId);

            xlinkMissingInfo.AddLoadedItem(xlinkMissingInfo.RootRevision.ItemId);
        }

        void UpdateItem(MissingItemInfo missingItem, MountMissingInfo missingInfo)
        {
            // Marked before updating, so the same id reached again from another merge list is
            // skipped.
            missingInfo.AddLoadedItem(missingItem.Node.ItemId);

            if (missingItem.IsXlink())
            {
                UpdateXlink(missingItem, missingInfo);
                return;
            }

            if (missingItem.Node.IsDirectory())
            {
                UpdateDirectory(missingItem, missingInfo);
                return;
            }
            UpdateFile(missingItem, missingInfo);
        }

        void UpdateXlink(MissingItemInfo missingItem, MountMissingInfo missingInfo)
        {
            LoadDirectoryOnDisk(missingItem);

            ClientXlink xlink =
                XlinkResolver.Get().ConvertXlinkToClientXlink(
                    XlinkTreeNode.GetXlink(missingItem.Node), missingInfo.RepSpec);

            MountPointId xlinkMountId =
                MountPointId.BuildForXlink(xlink.GUID, missingInfo.Mount.Id);

            MountMissingInfo xlinkMissingInfo = mMissingFinder.GetMountMissingInfo(xlinkMountId);

            // The root revision comes from the xlink mount's missing info when it is available;
            // otherwise it is resolved on the server.
            RevisionInfo rootRevision = null;

            if (xlinkMissingInfo != null)
            {
                rootRevision = xlinkMissingInfo.RootRevision;
                xlinkMissingInfo.AddLoadedItem(rootRevision.ItemId);
            }

            if (rootRevision == null)
                rootRevision = GetXlinkRootRevision(xlink);

            // The directory was already created by LoadDirectoryOnDisk; this writes the xlink node
            // with the item's file-system protection.
            mTreeHandler.UpdateNode(mWkInfo,
                    WorkspaceNodeBuilder.CreateXlinkNode(xlink.RepSpec,
                    rootRevision,
                    null,
                    missingItem.Path,
                    missingItem.Node.ItemFSProtection,
                    xlink));
        }

        void UpdateDirectory(MissingItemInfo missingItem, MountMissingInfo missingInfo)
        {
            LoadDirectoryOnDisk(missingItem);

            mTreeHandler.UpdateNode(mWkInfo,
                WorkspaceNodeBuilder.CreateStandardNode(missingInfo.RepSpec,
                    missingItem.Node.RevInfo,
                    null,
                    missingItem.Path,
                    missingItem.Node.ItemFSProtection));
        }

        void UpdateFile(MissingItemInfo missingItem, MountMissingInfo missingInfo)
        {
            // Only queued here; DownloadAll at the end of LoadMissingItems fetches the content
            // through the mount's lazily created item handler.
            mDownloader.Download(missingInfo.GetItemHandler(),
                missingInfo.RepSpec,
                missingItem.Node.RevInfo,
                missingItem.Path,
                missingItem.Node.ItemFSProtection);
        }

        /// <summary>
        /// Resolves the revision at path / in the xlink's changeset of the target repository.
        /// </summary>
        RevisionInfo GetXlinkRootRevision(ClientXlink xlink)
        {
            RevSpec xlinkRevisionSpec = new RevSpec();
            xlinkRevisionSpec.changesetNumber = xlink.ChangesetId;
            xlinkRevisionSpec.cmPath = "/";
            xlinkRevisionSpec.repSpec = xlink.RepSpec;

            IItemHandler handler = CmConnection.Get().GetItemHandler(xlink.RepSpec.Server);

            return handler.ResolveRevSpec(
                RepositorySpecResolverProvider.Get().GetRepInfo(xlink.RepSpec).Id,
                xlinkRevisionSpec);
        }

        bool HasPendingChangesInside(string path)
        {
            if (mChangedTree == null)
                return false;

            // The path is converted to a repository path and looked up in the changes snapshot;
            // any matching alternative counts as a pending change.
            var alternatives = FindChangedNode.GetAlternativesForCmPath(
                WorkspacePath.ClientToCM(path, mWkInfo.ClientPath),
                mChangedTree,
                PathHelper.GetPathComparer());

            return alternatives != null && alternatives.Count > 0;
        }

        /// <summary>
        /// Decides whether the workspace already holds exactly this item. Each false result leaves
        /// the path ready for the update: stale nodes are cleaned, and untracked or locally changed
        /// content is marked private. True requires the path to belong to this item, a tree node
        /// with the same revision and repository or the same xlink target, and a copy on disk. For
        /// files, that copy must also be unchanged.
        /// </summary>
        bool IsUpToDate(MissingItemInfo missingItem, MountMissingInfo missingInfo)
        {
            WorkspaceTreeNode node = mTreeHandler.GetWorkspaceTree(mWkInfo,
                missingItem.Path, false);

            if (!IsPathUpToDate(missingItem, missingInfo))
            {
                if (node != null)
                {
                    CleanOutOfDateNode(missingItem.Path);
                    return false;
                }

                BaseServices.MarkAsPrivate(missingItem.Path);
                return false;
            }

            if (node == null)
            {
                // Even if the node is not in the workspace tree we cannot be sure
                // that at the given path there isn't a private existing file which
                // we would override. So just in this case we'll mark it as private.
                BaseServices.MarkAsPrivate(missingItem.Path);
                return false;
            }

            if (!IsSameNode(node, missingItem, missingInfo))
            {
                if (XlinkTreeNode.IsXlinkNode(missingItem.Node))
                {
                    CleanOutOfDateNode(missingItem.Path);
                    return false;
                }

                // A directory with another revision needs no cleanup, because UpdateDirectory
                // rewrites its node over the existing directory.
                if (missingItem.Node.IsDirectory())
                    return false;

                if (!IsOnDisk(missingItem))
                    return false;

                // A file with another revision is kept as private only if its content differs from
                // what the workspace recorded; otherwise it is simply replaced.
                if (ChangedFileChecker.IsChanged(node.LocalInfo,
                    missingItem.Path, mWkInfo.IsDynamic, true))
                {
                    BaseServices.MarkAsPrivate(missingItem.Path);
                }
                return false;
            }

            if (!IsOnDisk(missingItem))
            {
                BaseServices.MarkAsPrivate(missingItem.Path);
                return false;
            }

            if (missingItem.Node.IsDirectory() ||
                XlinkTreeNode.IsXlinkNode(missingItem.Node))
                return true;

            if (!ChangedFileChecker.IsChanged(node.LocalInfo,
                missingItem.Path, mWkInfo.IsDynamic, true))
            {
                return true;
            }

            BaseServices.MarkAsPrivate(missingItem.Path);
            return false;
        }

        /// <summary>
        /// False whenever the item's path is not where the tree expects this item id; if the item
        /// sits elsewhere in the workspace, that other copy is cleaned so it does not remain there
        /// too.
        /// </summary>
        bool IsPathUpToDate(MissingItemInfo missingItem, MountMissingInfo missingInfo)
        {
            string cmPath = WorkspacePath.ClientToCM(missingItem.Path, mWkInfo.ClientPath);

            if (mTreeHandler.IsValidCmPathForItem(mWkInfo,
                missingInfo.Mount.Id,
                cmPath,
                missingItem.Node.ItemId))
            {
                return true;
            }

            cmPath = mTreeHandler.GetItemCmPath(mWkInfo,
                missingInfo.Mount,
                missingItem.Node.ItemId);

            if (!string.IsNullOrEmpty(cmPath))
            {
                CleanOutOfDateNode(WorkspacePath.GetWorkspacePathFromCmPath(
                    mWkInfo.ClientPath, cmPath, Path.DirectorySeparatorChar));
            }

            return false;
        }

        /// <summary>
        /// Removes a path and its workspace revisions, throwing when pending changes exist inside.
        /// </summary>
        void CleanOutOfDateNode(string path)
        {
            if (HasPendingChangesInside(path))
                throw new CmClientException("MERGE_WITH_CHG_INSIDE_MISSING_NOT_ALLOWED");

            WorkspaceTreeNode node = mTreeHandler.GetWorkspaceTree(mWkInfo, path, true);

            if (!IsDirectory(path, node))
            {
                BaseServices.DeleteFile(path);
                mTreeHandler.DeleteWorkspaceRevisions(mWkInfo, new string[] { path });
            }
            else
            {
                if (BaseServices.DirectoryExists(path))
                    BaseServices.DeleteControlledDirectoryRecursively(node, mWkInfo.IsDynamic, true);

                mTreeHandler.DeleteWorkspaceRevisions(mWkInfo, new string[] { path });
            }
        }

        /// <summary>
        /// Children decide first, then the revision type; the disk is consulted only for nodes with
        /// neither.
        /// </summary>
        static bool IsDirectory(string path, WorkspaceTreeNode wkNode)
        {
            if (wkNode.HasChildren)
                return true;

            if (wkNode.RevInfo != null)
                return wkNode.RevInfo.Type == EnumRevisionType.enDirectory;

            return Directory.Exists(path);
        }

        bool IsOnDisk(MissingItemInfo missingItem)
        {
            if (missingItem.Node.IsDirectory() ||
                XlinkTreeNode.IsXlinkNode(missingItem.Node))
                return BaseServices.DirectoryExists(missingItem.Path);

            // Symlinks are checked as links rather than through what they point to.
            if (missingItem.Node.RevInfo.Type == EnumRevisionType.enSymLink)
                return BaseServices.Symlink.IsSymlinkOnDisk(missingItem.Path);

            return BaseServices.FileExists(missingItem.Path);
        }

        bool IsSameNode(
            WorkspaceTreeNode wkNode, MissingItemInfo missingItem, MountMissingInfo missingInfo)
        {
            if (XlinkTreeNode.IsXlinkNode(missingItem.Node))
            {
                if (!XlinkWorkspaceTreeNode.IsXlinkWkNode(wkNode))
                    return false;

                Xlink wkXlink = XlinkWorkspaceTreeNode.GetXlink(wkNode);
                Xlink xlink = XlinkTreeNode.GetXlink(missingItem.Node);
                return !XlinkChangedChecker.IsChanged(wkXlink, xlink);
            }

            if (wkNode.RevInfo == null)
                return false;

            // A checked-out node carries a new revision, so its parent revision is compared, since
            // that is the one loaded from the server.
            long revId = wkNode.RevInfo.CheckedOut ?
                wkNode.RevInfo.ParentId : wkNode.RevInfo.Id;

            if (revId != missingItem.Node.RevInfo.Id)
                return false;

            return wkNode.RepSpec.Equals(missingInfo.RepSpec);
        }

        void LoadDirectoryOnDisk(MissingItemInfo missingItem)
        {
            // The directory is created only if absent, but the item's protection flags are applied
            // in both cases.
            if (!Directory.Exists(missingItem.Path))
                Directory.CreateDirectory(missingItem.Path);

            BaseServices.SetItemFSProtection(
                missingItem.Path, true, missingItem.Node.ItemFSProtection, false);
        }

        /// <summary>
        /// The same test guards both the top-level merge and each writable xlink's merge.
        /// </summary>
        bool IsEmptyMerge(MergeResult merges)
        {
            return merges == null || merges.ResultConflicts == null
                || merges.ResultConflicts.IsEmpty();
        }

        IWorkspaceTreeHandler mTreeHandler;
        /// <summary>
        /// Set per LoadMissingItems call and required by UpdateFile.
        /// </summary>
        MissingDownloader mDownloader;
        TreeChangedNode mChangedTree;

        WorkspaceInfo mWkInfo;
        IMissingFinder mMissingFinder;
        ICloakedFilter mCloakedFilter;
    }
}
