/*
 * Indexes workspace tree nodes by item id within each mount point, so an item id can be looked up
 * inside a given mount. The index maps a mount id to an item-id dictionary, and each per-mount
 * dictionary is created the first time its mount is asked for. During a tree walk, an xlink node
 * and its descendants get a mount id built from the xlink GUID and the parent mount id, while
 * other nodes keep the parent's id. CheckDuplicateItems rebuilds the whole index from visited
 * nodes and reports any item id found twice in one mount.
 */
using System.Collections.Generic;

using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Update
{
    internal class MountPointItemCache
    {
        internal MountPointItemCache(UpdateCommonData updateData)
        {
            mUpdateData = updateData;
        }

        internal void BuildIndex(
            WorkspaceTreeNode node, bool bRecursive, MountPointId mountId)
        {
            // The public walk never checks for duplicates. With bRecursive false, only the given
            // node is indexed.
            BuildIndex(node, bRecursive, false, mountId);
        }

        /// <summary>
        /// Returns null when the item id is absent. An unknown mount id gets an empty dictionary
        /// registered as a side effect.
        /// </summary>
        internal WorkspaceTreeNode GetMountPointItemNode(MountPointId mountId, long itemId)
        {
            Dictionary<long, WorkspaceTreeNode> mountIdItemCache = GetMounPointItemCache(mountId);

            WorkspaceTreeNode result;
            if (!mountIdItemCache.TryGetValue(itemId, out result))
                return null;

            return result;
        }

        internal void CheckDuplicateItems(WorkspaceTreeNode root, MountPointId rootMountId)
        {
            // Clearing first means every entry found during the walk came from this tree, so a hit
            // in the dictionary is a real duplicate within one mount.
            mItemIndex.Clear();
            BuildIndex(root, true, true, rootMountId);
        }

        internal void RemoveMountPointItem(MountPointId mountId, long itemId)
        {
            Dictionary<long, WorkspaceTreeNode> mountIdItemCache = GetMounPointItemCache(mountId);
            mountIdItemCache.Remove(itemId);
        }

        /// <summary>
        /// With bCheckDuplicated, an existing entry for the id is reported as
        /// DUPLICATED_ITEM_ON_WK: one error line for each of the two paths, plus a notifier
        /// message. The new node still replaces the old one, so the last node visited wins.
        /// </summary>
        internal void SetMountPointItem(
            MountPointId mountId,
            long itemId,
            WorkspaceTreeNode node,
            bool bCheckDuplicated)
        {
            Dictionary<long, WorkspaceTreeNode> mountIdItemCache = GetMounPointItemCache(mountId);

            WorkspaceTreeNode newItemNode;
            if (bCheckDuplicated && mountIdItemCache.TryGetValue(itemId, out newItemNode))
            {
                string itemPath = WorkspaceTreeNodePathResolver.GetNodeFullPath(newItemNode);

                string itemOverwritePath = WorkspaceTreeNodePathResolver.GetNodeFullPath(node);

                Common.CmClientException duplicatedItemException = new Common.CmClientException(
                    "DUPLICATED_ITEM_ON_WK",
                    new object[] { itemPath, itemOverwritePath });

                // Any revision type other than text file or binary file is marked as a directory
                // in both report lines.
                bool bIsDirectory = (node.RevInfo.Type != EnumRevisionType.enTextFile &&
                    node.RevInfo.Type != EnumRevisionType.enBinaryFile);

                mUpdateData.Report.AddErrorLine(
                    BuildUpdateReport.ExceptionError(
                        duplicatedItemException, itemPath, bIsDirectory));

                mUpdateData.Report.AddErrorLine(
                    BuildUpdateReport.ExceptionError(
                        duplicatedItemException, itemOverwritePath, bIsDirectory));

                mUpdateData.MessageManager.NotifyDuplicatedItemException(
                    duplicatedItemException,
                    itemPath,
                    itemOverwritePath);
            }

            mountIdItemCache[itemId] = node;
        }

        static MountPointId GetNodeMountId(WorkspaceTreeNode node, MountPointId parentMountId)
        {
            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
            {
                return MountPointId.BuildForXlink(
                    XlinkWorkspaceTreeNode.GetXlink(node).GUID, parentMountId);
            }

            return parentMountId;
        }

        Dictionary<long, WorkspaceTreeNode> GetMounPointItemCache(MountPointId mountId)
        {
            Dictionary<long, WorkspaceTreeNode> mountIdItemCache;
            if (!mItemIndex.TryGetValue(mountId, out mountIdItemCache))
            {
                mountIdItemCache = new Dictionary<long, WorkspaceTreeNode>();
                mItemIndex[mountId] = mountIdItemCache;
            }

            return mountIdItemCache;
        }

        void BuildIndex(
            WorkspaceTreeNode node,
            bool bRecursive,
            bool bCheckDuplicates,
            MountPointId parentMountId)
        {
            if (node == null)
                return;

            // During the duplicate check, a node not marked visited is skipped together with its
            // whole subtree.
            if (bCheckDuplicates && !node.bVisited)
                return;

            // The mount id is computed before indexing, so an xlink node is stored under its own
            // xlink mount and not under its parent's.
            parentMountId = GetNodeMountId(node, parentMountId);

            SetMountPointItem(
                parentMountId,
                node.RevInfo.ItemId,
                node,
                bCheckDuplicates);

            if (!bRecursive || node.Children == null)
                return;

            foreach (WorkspaceTreeNode child in node.Children)
            {
                // Children always recurse, and each inherits the mount id of its parent, so
                // everything below an xlink stays in that xlink's mount.
                BuildIndex(child, true, bCheckDuplicates, parentMountId);
            }
        }

        UpdateCommonData mUpdateData;
        Dictionary<MountPointId, Dictionary<long, WorkspaceTreeNode>> mItemIndex =
            new Dictionary<MountPointId, Dictionary<long, WorkspaceTreeNode>>();
    }
}
