/*
 * Answers whether items are loaded in the workspace tree, and where, by keeping one map per mount
 * from item id to node. Ordinary items are keyed by their long item id. Xlinks are keyed by GUID
 * in the map of the mount that contains them. A mount's map is built lazily by walking down from
 * the mount's root node, and the walk stops at nested xlinks. AddNode and RemoveNode keep maps
 * that already exist in step with edits to the tree, and removing a directory or an xlink clears
 * every map. An empty set of maps means the finder is invalidated, and the next lookup rebuilds
 * what it needs.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common.WkTree;

namespace Codice.CM.WorkspaceServer.Tree
{
    internal class WorkspaceTreeItemFinder
    {
        internal WorkspaceTreeItemFinder(
            WorkspaceNodeSearcher nodeSearcher,
            WorkspaceMountPointSearcher mountPointSearcher)
        {
            mNodeSearcher = nodeSearcher;
            mMountPointSearcher = mountPointSearcher;
        }

        /// <summary>
        /// True whenever no mount map exists, which is both the initial state and the state after
        /// Invalidate.
        /// </summary>
        internal bool IsInvalidated
        {
            get
            {
                return mMountCaches.Count == 0;
            }
        }

        internal bool IsValidCmPathForItem(
            MountPointId mountId,
            string itemCmPath,
            object itemId)
        {
            return IsValidCmPathForItemWithNodeCache(
                mountId, itemCmPath, itemId, null);
        }

        /// <summary>
        /// If the mount's map is built and lacks the id, the item is rejected at once. Otherwise
        /// the node found at the CM path must carry that id and belong to that mount. An unbuilt
        /// map never marks an item as missing.
        /// </summary>
        internal bool IsValidCmPathForItemWithNodeCache(
            MountPointId mountId,
            string itemCmPath,
            object itemId,
            WorkspaceTreeNodeCache wkNodeCache)
        {
            if (IsMissingItem(mountId, itemId))
                return false;

            WorkspaceTreeNode node = mNodeSearcher.GetNodeForPathWithNodeCache(
                itemCmPath, WorkspaceNodeSearcher.SearchPathOptions.IsCmPath, wkNodeCache);

            return IsValidNodeForItem(mountId, itemId, node);
        }

        /// <summary>
        /// Walks from the item's node up through each ancestor and returns true at the first one
        /// that is valid for folderId. The item's own node is not tested, so an item is never
        /// reported as under itself.
        /// </summary>
        internal bool IsItemUnderFolder(
            MountPointWithPath mount,
            string itemCmPath,
            object itemId,
            object folderId)
        {
            if (IsMissingItem(mount.Id, itemId))
                return false;

            WorkspaceTreeNode node = GetValidNodeForItem(
                mount, itemCmPath, itemId);

            if (node == null)
                return false;

            while (node.Parent != null)
            {
                node = node.Parent;

                if (IsValidNodeForItem(mount.Mount.Id, folderId, node))
                    return true;
            }

            return false;
        }

        internal string GetItemCmPath(
            MountPointWithPath mount,
            object itemId)
        {
            WorkspaceTreeNode node = GetItemNode(mount, itemId);

            if (node == null)
                return null;

            return WorkspaceNodeOperations.GetCmPath(node);
        }

        /// <summary>
        /// Returns null rather than a list when the mount cannot be found. Otherwise it gives one
        /// flag per id, in input order; for example, ids [5, 9] with only 5 in the map give [true,
        /// false].
        /// </summary>
        internal List<bool> AreItemsLoaded(
            MountPointId mountId,
            List<object> itemIds)
        {
            Dictionary<object, WorkspaceTreeNode> mountCache =
                GetMountCacheByMountId(mountId);

            if (mountCache == null)
                return null;

            List<bool> loaded = new List<bool>(itemIds.Count);

            foreach (object itemId in itemIds)
                loaded.Add(mountCache.ContainsKey(itemId));

            return loaded;
        }

        internal bool IsItemLoadedOnMountId(
            MountPointId mountId, object itemId)
        {
            Dictionary<object, WorkspaceTreeNode> mountCache =
                GetMountCacheByMountId(mountId);

            if (mountCache == null)
                return false;

            return mountCache.ContainsKey(itemId);
        }

        internal bool IsItemLoaded(
            MountPointWithPath mount, object itemId)
        {
            WorkspaceTreeNode node = GetItemNode(mount, itemId);
            return node != null;
        }

        /// <summary>
        /// Does nothing when no map is built, because the next lookup rebuilds from the tree
        /// anyway. Only maps that already exist are updated, so an unbuilt mount stays unbuilt.
        /// </summary>
        internal void AddNode(WorkspaceTreeNode node)
        {
            if (mMountCaches.Count == 0)
                return;

            // An xlink node is registered under its GUID in the map of the mount that contains it,
            // which is found from the node's parent. If the node has a revision, it can still
            // reach the item-id registration below.
            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
            {
                // update yet the parent mount if it's cached
                WorkspaceTreeNode xlinkParentNode = node.Parent;
                MountPointId xlinkParentMountId =
                    mMountPointSearcher.GetMountPointIdFromNode(xlinkParentNode);

                Dictionary<object, WorkspaceTreeNode> mountCacheXlink = FindMountIdCache(
                    xlinkParentMountId);

                if (mountCacheXlink != null)
                {
                    ClientXlink xlink = ((XlinkWorkspaceTreeNode)node).Xlink;
                    mountCacheXlink[xlink.GUID] = node;
                }
            }

            if (node.RevInfo == null)
                return;

            MountPointId mountId = mMountPointSearcher.GetMountPointIdFromNode(node);

            Dictionary<object, WorkspaceTreeNode> mountCache = FindMountIdCache(mountId);

            if (mountCache == null)
                return;

            // This overwrites any earlier node for the same item id, so a re-added item replaces
            // its old entry.
            mountCache[node.RevInfo.ItemId] = node;
        }

        internal void RemoveNode(WorkspaceTreeNode node)
        {
            if (mMountCaches.Count == 0)
                return;

            // A node with children, or an xlink, can account for many entries, possibly across
            // several maps, so every map is cleared instead of being pruned.
            if (node.HasChildren || XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
            {
                Invalidate();
                return;
            }

            if (node.RevInfo == null)
                return;

            MountPoint mount = mMountPointSearcher.GetMountPointFromNode(node);

            RemoveItemFromMountCache(mount.Id, node.RevInfo.ItemId);
        }

        /// <summary>
        /// Same rules as RemoveNode, but the mount id comes from the caller instead of being
        /// resolved from the node.
        /// </summary>
        internal void RemoveNodeWithMountId(
            MountPointId mountId,
            WorkspaceTreeNode node)
        {
            if (mMountCaches.Count == 0)
                return;

            if (node.HasChildren || XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
            {
                Invalidate();
                return;
            }

            if (node.RevInfo == null)
                return;

            RemoveItemFromMountCache(mountId, node.RevInfo.ItemId);
        }

        /// <summary>
        /// Copies only the keys of the mount's map into a new dictionary whose values are all null.
        /// Later changes to the finder's maps do not affect the returned dictionary.
        /// </summary>
        internal Dictionary<object, object> BuildLoadedItemsCache(
            MountPointWithPath mount)
        {
            Dictionary<object, WorkspaceTreeNode> mountCache =
                GetMountCacheByMountPath(mount);

            Dictionary<object, object> loadedItems = new Dictionary<object, object>();

            if (mountCache == null)
                return loadedItems;

            foreach (object itemId in mountCache.Keys)
                loadedItems.Add(itemId, null);

            return loadedItems;
        }

        /// <summary>
        /// Builds the mount's map on first use, then looks up the id; returns null when the item is
        /// not in the map.
        /// </summary>
        internal WorkspaceTreeNode GetItemNode(
            MountPointWithPath mount, object itemId)
        {
            Dictionary<object, WorkspaceTreeNode> mountCache =
                GetMountCacheByMountPath(mount);

            if (mountCache.TryGetValue(itemId, out WorkspaceTreeNode item))
                return item;

            return null;
        }

        internal void Invalidate()
        {
            mMountCaches.Clear();
        }

        /// <summary>
        /// Reports an item as missing only when its mount's map is built. For an unbuilt mount it
        /// answers false, so callers fall back to a path search.
        /// </summary>
        bool IsMissingItem(MountPointId mountId, object itemId)
        {
            if (!mMountCaches.TryGetValue(mountId, out Dictionary<object, WorkspaceTreeNode> mountCache))
                return false;

            return !mountCache.ContainsKey(itemId);
        }

        /// <summary>
        /// A long id is checked as a standard item. Any other id is cast to Guid and is valid only
        /// on an xlink node.
        /// </summary>
        bool IsValidNodeForItem(
            MountPointId mountId,
            object itemId,
            WorkspaceTreeNode node)
        {
            if (node == null)
                return false;

            if (itemId is long)
                return IsValidNodeForStandardItem(
                    mountId, (long)itemId, node);

            if (!XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                return false;

            return IsValidNodeForXlink(
                mountId, (Guid)itemId, (XlinkWorkspaceTreeNode)node);
        }

        bool IsValidNodeForStandardItem(
            MountPointId mountId,
            long itemId,
            WorkspaceTreeNode node)
        {
            if (node.RevInfo == null)
                return false;

            if (node.RevInfo.ItemId != itemId)
                return false;

            MountPointId nodeMountId =
                mMountPointSearcher.GetMountPointIdFromNode(node);

            return mountId.Equals(nodeMountId);
        }

        /// <summary>
        /// An xlink matches by GUID and is checked against its parent's mount, which is the same
        /// place AddNode and FillItemsForMount store it.
        /// </summary>
        bool IsValidNodeForXlink(
            MountPointId mountId,
            Guid itemId,
            XlinkWorkspaceTreeNode node)
        {
            if (node.Xlink.GUID != itemId)
                return false;

            WorkspaceTreeNode xlinkParentNode = node.Parent;

            MountPointId xlinkParentMountId =
                mMountPointSearcher.GetMountPointIdFromNode(xlinkParentNode);

            return mountId.Equals(xlinkParentMountId);
        }

        /// <summary>
        /// When the mount's map is built, it is used directly. Otherwise the node at the path is
        /// tried first, and the map is built and consulted only if that node does not match.
        /// </summary>
        WorkspaceTreeNode GetValidNodeForItem(
            MountPointWithPath mount,
            string itemCmPath,
            object itemId)
        {
            if (mMountCaches.ContainsKey(mount.Id))
                return GetItemNode(mount, itemId);

            WorkspaceTreeNode node = mNodeSearcher.GetNodeForPath(
                itemCmPath, WorkspaceNodeSearcher.SearchPathOptions.IsCmPath);

            if (IsValidNodeForItem(mount.Id, itemId, node))
                return node;

            return GetItemNode(mount, itemId);
        }

        Dictionary<object, WorkspaceTreeNode> GetMountCacheByMountId(
            MountPointId mountId)
        {
            if (mMountCaches.TryGetValue(mountId, out Dictionary<object, WorkspaceTreeNode> mountCache))
                return mountCache;

            // If the mount Id is not loaded, we look for it.

            MountPointWithPath mount = mMountPointSearcher.GetMountPointWithPath(
                mountId, mNodeSearcher.GetNodeForPath("/",
                    WorkspaceNodeSearcher.SearchPathOptions.IsCmPath));

            // Null here means the id resolved to no mount under the root. Nothing is stored, so a
            // later call searches again.
            if (mount == null)
                return null;

            mountCache = BuildMountPathCache(mount);

            if (mountCache == null)
                return null;

            mMountCaches[mountId] = mountCache;

            return mountCache;
        }

        Dictionary<object, WorkspaceTreeNode> GetMountCacheByMountPath(
            MountPointWithPath mount)
        {
            if (!mMountCaches.TryGetValue(mount.Id, out Dictionary<object, WorkspaceTreeNode> mountCache))
            {
                mountCache = BuildMountPathCache(mount);

                if (mountCache == null)
                    return null;

                mMountCaches[mount.Id] = mountCache;
            }

            return mountCache;
        }

        Dictionary<object, WorkspaceTreeNode> BuildMountPathCache(
            MountPointWithPath mount)
        {
            Dictionary<object, WorkspaceTreeNode> mountCache =
                new Dictionary<object, WorkspaceTreeNode>();

            WorkspaceTreeNode rootNode =
                mMountPointSearcher.GetMountPointRootNode(mount);

            FillItemsForMount(rootNode, true, mountCache);

            return mountCache;
        }

        /// <summary>
        /// The mount root is recorded by item id even when it is itself an xlink node. Deeper
        /// xlinks are recorded by GUID and not descended into. Example: root R with file F and
        /// xlink X that holds file G gives the keys R.ItemId, F.ItemId and X's GUID, but not G.
        /// </summary>
        void FillItemsForMount(
            WorkspaceTreeNode node,
            bool bIsRepRoot,
            Dictionary<object, WorkspaceTreeNode> mountCache)
        {
            if (!bIsRepRoot)
            {
                if (XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                {
                    ClientXlink xlink = ((XlinkWorkspaceTreeNode)node).Xlink;
                    mountCache[xlink.GUID] = node;
                    return;
                }
            }

            if (node.RevInfo != null)
                mountCache[node.RevInfo.ItemId] = node;

            if (!node.HasChildren)
                return;

            foreach (WorkspaceTreeNode child in node.Children)
                FillItemsForMount(child, false, mountCache);
        }

        void RemoveItemFromMountCache(MountPointId mountId, long itemId)
        {
            Dictionary<object, WorkspaceTreeNode> mountCache = FindMountIdCache(mountId);

            if (mountCache == null)
                return;

            mountCache.Remove(itemId);
        }

        Dictionary<object, WorkspaceTreeNode> FindMountIdCache(
            MountPointId mountId)
        {
            if (mMountCaches.TryGetValue(mountId, out Dictionary<object, WorkspaceTreeNode> mountCache))
                return mountCache;

            return null;
        }

        WorkspaceNodeSearcher mNodeSearcher;
        WorkspaceMountPointSearcher mMountPointSearcher;

        /// <summary>
        /// Mount id to a map from item id (boxed long or Guid) to node. An empty outer dictionary
        /// means invalidated.
        /// </summary>
        Dictionary<MountPointId, Dictionary<object, WorkspaceTreeNode>> mMountCaches =
            new Dictionary<MountPointId, Dictionary<object, WorkspaceTreeNode>>();
    }
}
