/*
 * Removes from each ChangesByMount the differences that cannot be applied to the current workspace
 * and collects error messages for those that conflict with it. Filter loops over the mounts.
 * FilterByMount tests each Difference in list order with IsApplicable, which dispatches on its
 * status to a CanApply method that consults the workspace tree handler and the cache of local
 * changes. A rejected difference may carry no error, for example when the workspace already holds
 * the same content. Added directories are tracked in two item-id sets that are shared across one
 * mount's differences, so entries added beneath a new directory can be accepted or reported as
 * discarded.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.BaseCommands;
using BaseCommandsLocalization = Codice.Client.BaseCommands.BaseCommandsLocalization;
using PathHelper = Codice.Client.Common.PathHelper;
using WorkspacePath = Codice.Client.Common.WorkspacePath;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree.Partial;

namespace Codice.Client.GameUI.Shelve
{
    public static class FilterNonApplicableChanges
    {
        /// <summary>
        /// Errors from all mounts are concatenated in mount order. The Diffs lists inside
        /// changesToApply are modified in place.
        /// </summary>
        public static List<ErrorMessage> Filter(
            WorkspaceInfo wkInfo, 
            List<ChangesByMount> changesToApply,
            ChangedCache<TreeChangedNode> cache,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            List<ErrorMessage> result = new List<ErrorMessage>();

            foreach (ChangesByMount changes in changesToApply)
            {
                result.AddRange(FilterByMount(wkInfo, changes, cache, wkTreeHandler));
            }

            return result;
        }

        /// <summary>
        /// Works in two passes. The first decides on every diff; the second removes the rejected
        /// ones walking from the end, so each RemoveAt leaves the indexes still to be visited
        /// unchanged. Removal goes by set membership, so every entry that compares equal to a
        /// rejected diff is removed.
        /// </summary>
        public static List<ErrorMessage> FilterByMount(
            WorkspaceInfo wkInfo,
            ChangesByMount changesByMount,
            ChangedCache<TreeChangedNode> cache,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            List<ErrorMessage> result = new List<ErrorMessage>();

            HashSet<Difference> diffsToRemove = new HashSet<Difference>();

            // NOTE: we keep track of all valid new added items to allow nested added directories, non applicable
            //       ancestor added items will result in a ParentItemDiscarded error.
            HashSet<long> validNewAddedItemIds = new HashSet<long>();
            // Ids of added directories that were rejected, so entries added beneath them get a
            // ParentItemDiscarded error instead of being dropped silently.
            HashSet<long> discardedAddedItemIds = new HashSet<long>();

            for (int i = 0; i < changesByMount.Diffs.Count; i++)
            {
                Difference diff = changesByMount.Diffs[i];

                ErrorMessage error;
                // The sets are updated as the loop advances, so an added child is recognised as
                // sitting under a valid or discarded new directory only if that parent's diff
                // comes earlier in the list.
                if (IsApplicable(wkInfo, changesByMount.Mount, diff, cache, validNewAddedItemIds,
                        discardedAddedItemIds, wkTreeHandler, out error))
                    continue;

                // A rejection without an error removes the diff silently.
                if (error != null)
                    result.Add(error);

                diffsToRemove.Add(diff);
            }

            for (int i = changesByMount.Diffs.Count - 1; i >= 0; i--)
            {
                if (!diffsToRemove.Contains(changesByMount.Diffs[i]))
                    continue;

                changesByMount.Diffs.RemoveAt(i);
            }

            return result;
        }

        /// <summary>
        /// Statuses other than Added, Deleted, Moved and Changed are kept without any check. Moved
        /// diffs are cast to DiffMoved, so they must be of that type.
        /// </summary>
        static bool IsApplicable(
            WorkspaceInfo wkInfo, 
            MountPointWithPath mount,
            Difference diff, 
            ChangedCache<TreeChangedNode> cache, 
            HashSet<long> validNewAddedItemIds,
            HashSet<long> discardedAddedItemIds,
            IWorkspaceTreeHandler wkTreeHandler,
            out ErrorMessage error)
        {
            error = null;

            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    return CanApplyAdd(mount, wkInfo, diff, validNewAddedItemIds, discardedAddedItemIds, cache, wkTreeHandler, out error);

                case Difference.DiffNodeStatus.Deleted:
                    return CanApplyDelete(mount, wkInfo, diff, cache, wkTreeHandler, out error);

                case Difference.DiffNodeStatus.Moved:
                    return CanApplyMove(mount, wkInfo, (DiffMoved)diff, cache, wkTreeHandler, out error);

                case Difference.DiffNodeStatus.Changed:
                    return CanApplyChange(mount, wkInfo, diff, cache, wkTreeHandler, out error);
            }

            return true;
        }

        /// <summary>
        /// The checks run in this order, and the first one that applies decides: item already in
        /// the workspace, item already changed locally, parent deleted locally, parent is a new
        /// directory accepted earlier, parent absent from the workspace, and finally a name clash
        /// under the parent.
        /// </summary>
        static bool CanApplyAdd(
            MountPointWithPath mount,
            WorkspaceInfo wkInfo, 
            Difference added,
            HashSet<long> validNewAddedItemIds,
            HashSet<long> discardedAddedItemIds,
            ChangedCache<TreeChangedNode> changedCache,
            IWorkspaceTreeHandler wkTreeHandler,
            out ErrorMessage error)
        {
            error = null;

            WorkspaceTreeNode loadedNode = wkTreeHandler.GetWorkspaceContentForItem(wkInfo, mount, added.ItemId);
            // The item is already loaded. Directories are dropped silently, files with matching
            // content are dropped silently, and files with different content get ItemAlreadyLoaded
            // naming where the item sits.
            if (loadedNode != null)
            {
                if (added.IsDirectory)
                    return false;

                if (!IsSameContent(loadedNode, added))
                {
                    error = BuildErrorMessage(mount, 
                        added.Path, 
                        BaseCommandsLocalization.Name.ItemAlreadyLoaded,
                        WorkspacePath.GetWorkspaceRelativePath(wkInfo.ClientPath, loadedNode.Name));
                }

                return false;
            }

            // Any pending local change on the same item, or on the same xlink GUID for xlink
            // diffs, blocks the add.
            TreeChangedNode changedNode = GetChangedNodeFromDiff(mount.Mount.Id, added, changedCache);
            if (changedNode != null)
            {
                // Recording the rejected directory lets its added children report
                // ParentItemDiscarded further on.
                if (added.IsDirectory && added.RevInfo != null)
                    discardedAddedItemIds.Add(added.RevInfo.ItemId);

                error = BuildErrorMessage(mount,
                    added.Path,
                    BaseCommandsLocalization.Name.ItemAlreadyChanged,
                    changedCache.GetRelativeWkPath(changedNode));

                return false;
            }

            changedNode = changedCache.GetChangedNode(mount.Mount.Id, added.ParentItemId);
            if (changedNode != null && changedNode.Deleted)
            {
                if (added.IsDirectory && added.RevInfo != null)
                    discardedAddedItemIds.Add(added.RevInfo.ItemId);

                error = BuildErrorMessage(mount, 
                    added.Path,
                    BaseCommandsLocalization.Name.ParentItemDeleted,
                    changedCache.GetRelativeWkPath(changedNode));

                return false;
            }

            // The parent is a directory added by an earlier accepted diff, so it exists only once
            // the changes are applied. The add is accepted without checking names in the
            // workspace.
            if (validNewAddedItemIds.Contains(added.ParentItemId))
            {
                if (added.IsDirectory && added.RevInfo != null)
                    validNewAddedItemIds.Add(added.RevInfo.ItemId);

                return true;
            }

            // A null path means the parent item is not in the workspace. If that parent is a
            // discarded added directory, the error names this item's path; otherwise the add is
            // dropped silently.
            string parentCmPath = wkTreeHandler.GetItemCmPath(wkInfo, mount, added.ParentItemId);
            if (parentCmPath == null)
            {
                if (discardedAddedItemIds.Contains(added.ParentItemId))
                {
                    if (added.IsDirectory && added.RevInfo != null)
                        discardedAddedItemIds.Add(added.RevInfo.ItemId);

                    error = BuildErrorMessage(mount, 
                        added.Path, 
                        BaseCommandsLocalization.Name.ParentItemDiscarded,
                        WorkspacePath.GetWorkspaceRelativePathFromCmPath(mount.GetFullCmPath(added.Path), Path.DirectorySeparatorChar));
                }

                return false;
            }

            string parentWkPath = WorkspacePath.GetWorkspacePathFromCmPath(
                wkInfo.ClientPath, parentCmPath, Path.DirectorySeparatorChar);

            WorkspaceTreeNode parentWkNode = wkTreeHandler.UnsafeGetInternalWorkspaceTreeNode(wkInfo, parentWkPath);

            string addedName = Path.GetFileName(added.Path);

            // No child with that name exists under the parent, so the add is accepted, and a new
            // directory becomes a valid parent for later diffs.
            WorkspaceTreeNode node = GetChildByName(parentWkNode, addedName);
            if (node == null)
            {
                if (added.IsDirectory && added.RevInfo != null)
                    validNewAddedItemIds.Add(added.RevInfo.ItemId);

                return true;
            }

            // node found
            if (IsSameContent(node, added))
                return false;

            if (added.IsDirectory && added.RevInfo != null)
                discardedAddedItemIds.Add(added.RevInfo.ItemId);

            // The name is taken. If a different item holds it, the error is ItemPathAlreadyUsed;
            // if the same item holds it with other content, the error is ItemAlreadyLoaded.
            if (!IsSameItem(node, added))
            {
                error = BuildErrorMessage(mount, 
                    added.Path,
                    BaseCommandsLocalization.Name.ItemPathAlreadyUsed, 
                    GetRelativeWkPath(wkInfo, parentWkPath, addedName));
            }
            else
            {
                error = BuildErrorMessage(mount, 
                    added.Path,
                    BaseCommandsLocalization.Name.ItemAlreadyLoaded,
                    GetRelativeWkPath(wkInfo, parentWkPath, addedName));
            }

            return false;
        }

        /// <summary>
        /// A delete is accepted only when the item is loaded on this mount and has no local change.
        /// It is dropped silently when the item is not loaded or is already deleted locally, and
        /// any other local change gives DeleteItemAlreadyChanged.
        /// </summary>
        static bool CanApplyDelete(
            MountPointWithPath mount,
            WorkspaceInfo wkInfo, 
            Difference delete, 
            ChangedCache<TreeChangedNode> changedCache,
            IWorkspaceTreeHandler wkTreeHandler,
            out ErrorMessage error)
        {
            error = null;

            if (!wkTreeHandler.IsItemLoadedOnMountId(wkInfo, mount.Mount.Id, delete.ItemId))
                return false;

            TreeChangedNode changedNode = GetChangedNodeFromDiff(mount.Mount.Id, delete, changedCache);

            if (changedNode == null)
                return true;

            if (changedNode.Deleted)
                return false;

            error = BuildErrorMessage(mount,
                delete.Path,
                BaseCommandsLocalization.Name.DeleteItemAlreadyChanged,
                changedCache.GetRelativeWkPath(changedNode));

            return false;
        }

        static bool CanApplyMove(
            MountPointWithPath mount,
            WorkspaceInfo wkInfo, 
            DiffMoved move, 
            ChangedCache<TreeChangedNode> changedCache,
            IWorkspaceTreeHandler wkTreeHandler,
            out ErrorMessage error)
        {
            error = null;

            // An item that is neither loaded nor changed locally has nothing to move, so the move
            // is dropped silently.
            if (!wkTreeHandler.IsItemLoadedOnMountId(
                    wkInfo, mount.Id, move.RevInfo.ItemId) &&
                !changedCache.IsChanged(mount.Id, move.RevInfo.ItemId))
            {
                return false;
            }

            string targetParentCmPath = wkTreeHandler.GetItemCmPath(wkInfo, mount, move.DstParentItemId);

            // When the destination parent is not in the workspace, the name-clash check is
            // skipped.
            if (targetParentCmPath != null)
            {
                string targetParentWkPath = WorkspacePath.GetWorkspacePathFromCmPath(
                    wkInfo.ClientPath, targetParentCmPath, Path.DirectorySeparatorChar);

                WorkspaceTreeNode targetParentNode =
                    wkTreeHandler.UnsafeGetInternalWorkspaceTreeNode(wkInfo, targetParentWkPath);

                string movedName = Path.GetFileName(move.Path);

                // If the same item already occupies the destination name, the move is in effect
                // and is dropped silently; any other occupant gives ItemPathAlreadyUsed with the
                // destination path.
                object destinationItemId = GetItemId(GetChildByName(targetParentNode, movedName));

                if (destinationItemId != null)
                {
                    if (destinationItemId.Equals(move.ItemId))
                        return false;

                    error = BuildErrorMessage(mount,
                        move.Path,
                        BaseCommandsLocalization.Name.ItemPathAlreadyUsed,
                        WorkspacePath.GetWorkspaceRelativePathFromCmPath(
                            WorkspacePath.CombineCmPath(targetParentCmPath, movedName), Path.DirectorySeparatorChar));

                    return false;
                }
            }

            TreeChangedNode changedNode = changedCache.GetChangedNode(mount.Id, move.RevInfo.ItemId);

            if (changedNode == null)
                return true;

            // Normal and Copied local changes do not block the move. Any other local state, such
            // as moved or deleted, gives MoveItemAlreadyChanged.
            if (changedNode.Normal || changedNode.Copied)
                return true;

            error = BuildErrorMessage(mount,
                move.Path,
                BaseCommandsLocalization.Name.MoveItemAlreadyChanged,
                changedCache.GetRelativeWkPath(changedNode));

            return false;
        }

        /// <summary>
        /// A change is rejected with an error if the item is deleted locally. It is rejected
        /// silently if the item is not loaded, or if the content already matches and no protection
        /// change is involved.
        /// </summary>
        static bool CanApplyChange(
            MountPointWithPath mount,
            WorkspaceInfo wkInfo, 
            Difference change, 
            ChangedCache<TreeChangedNode> changedCache,
            IWorkspaceTreeHandler wkTreeHandler,
            out ErrorMessage error)
        {
            error = null;

            TreeChangedNode changedNode = GetChangedNodeFromDiff(mount.Mount.Id, change, changedCache);

            if (changedNode != null && changedNode.Deleted)
            {
                error = BuildErrorMessage(mount,
                    change.Path,
                    BaseCommandsLocalization.Name.ChangedItemAlreadyDeleted,
                    changedCache.GetRelativeWkPath(changedNode));

                return false;
            }

            WorkspaceTreeNode loadedNode = wkTreeHandler.GetWorkspaceContentForItem(wkInfo, mount, change.ItemId);

            if (loadedNode == null)
                return false;

            // A file-system protection change is still applied even when the content already
            // matches.
            if (!change.IsItemFSProtectionChanged && IsSameContent(loadedNode, change))
                return false;

            return true;
        }

        /// <summary>
        /// The error is keyed by the diff's full cm path within the mount, and the localized
        /// message is formatted with relativeWkPath as its argument.
        /// </summary>
        static ErrorMessage BuildErrorMessage(MountPointWithPath mount, 
            string diffPath, 
            BaseCommandsLocalization.Name key, 
            string relativeWkPath)
        {
            return new ErrorMessage(mount.GetFullCmPath(diffPath),
                string.Format(BaseCommandsLocalization.GetString(key), relativeWkPath));
        }

        static string GetRelativeWkPath(WorkspaceInfo wkInfo, string parentPath, string itemName)
        {
            return WorkspacePath.GetWorkspaceRelativePath(wkInfo.ClientPath, 
                Path.Combine(parentPath, itemName));
        }

        /// <summary>
        /// Returns the first child whose name matches by PathHelper.IsSameName, or null. parent
        /// must be non-null.
        /// </summary>
        static WorkspaceTreeNode GetChildByName(WorkspaceTreeNode parent, string name)
        {
            if (!parent.HasChildren)
                return null;

            foreach (WorkspaceTreeNode child in parent.Children)
            {
                if (!PathHelper.IsSameName(child.Name, name))
                    continue;

                return child;
            }

            return null;
        }

        /// <summary>
        /// Returns null for a missing node. Xlink nodes are identified by their xlink GUID and all
        /// other nodes by RevInfo.ItemId.
        /// </summary>
        static object GetItemId(WorkspaceTreeNode node)
        {
            if (node == null)
                return null;

            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                return ((XlinkWorkspaceTreeNode)node).Xlink.GUID;

            return node.RevInfo.ItemId;
        }

        static bool IsSameItem(WorkspaceTreeNode node, Difference diff)
        {
            return diff.ItemId.Equals(GetItemId(node));
        }

        /// <summary>
        /// Xlink diffs match only xlink nodes carrying the same xlink by IsSameXlink. Otherwise the
        /// ItemIds must be equal; directories then always match, and files match on an equal
        /// revision id, or when the node is checked out and its ParentId equals the diff's revision
        /// id. For example, diff revision 12 against a node with revision 15, checked out, ParentId
        /// 12 gives true; the same node not checked out gives false.
        /// </summary>
        static bool IsSameContent(WorkspaceTreeNode node, Difference diff)
        {
            if (diff is DiffXlinkChanged)
            {
                if (!XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                    return false;

                return DiffChangesetCmdImpl.IsSameXlink(
                    ((DiffXlinkChanged)diff).Xlink, XlinkWorkspaceTreeNode.GetXlink(node));
            }

            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                return false;

            if (diff.RevInfo.ItemId != node.RevInfo.ItemId)
                return false;

            if (diff.IsDirectory)
                return true;

            if (diff.RevInfo.Id == node.RevInfo.Id)
                return true;

            if (!node.RevInfo.CheckedOut)
                return false;

            if (diff.RevInfo.Id == node.RevInfo.ParentId)
                return true;

            return false;
        }

        /// <summary>
        /// Xlink diffs are looked up by xlink GUID and all others by the item id in RevInfo.
        /// </summary>
        static TreeChangedNode GetChangedNodeFromDiff(
            MountPointId mountId,
            Difference diff,
            ChangedCache<TreeChangedNode> changedCache)
        {
            if (diff is DiffXlinkChanged)
            {
                return changedCache.GetChangedXlinkNode(mountId, ((DiffXlinkChanged)diff).Xlink.GUID);
            }

            return changedCache.GetChangedNode(mountId, diff.RevInfo.ItemId);
        }
    }
}
