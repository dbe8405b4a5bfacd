/*
 * Finds head tree nodes by item id under a mount root. It first resolves the given path against
 * the tree and only builds id-to-node and id-to-parent dictionaries when the node at that path is
 * a different item. Every public query except RemoveItem passes the id through the optional
 * translator first, so a local id of type long can be swapped for the reused head id it maps to.
 * BuildCaches walks the tree breadth-first from the root. It does not descend into xlink nodes,
 * and under changed nodes it skips children that are deleted or move sources. The update and
 * remove methods keep the root and both dictionaries in step with edits made to the tree.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Checkin.Partial
{
    public class HeadNodeCachedFinder : IHeadNodeFinder,
        IHeadNodeFinderUpdater, MergePathResolver.IPathFinder
    {
        public interface IReusedLocalAddedItemIdTranslator
        {
            bool TryGetReusedHeadItemId(long localAddedId, out long headItemId);
        }

        /// <summary>
        /// A null value means the caches have not been built, and AreCachesEnabled tests exactly
        /// that. BuildCaches creates both dictionaries together and RemoveFullTree clears them
        /// together.
        /// </summary>
        protected Dictionary<object, TreeNode> mNodesByItem;
        /// <summary>
        /// The root maps to null. That null ends the upward walks in IsItemUnderFolder and
        /// GetItemPath.
        /// </summary>
        protected Dictionary<object, object> mParentsByItem;

        protected TreeNode mMountRootNode;

        /// <summary>
        /// May be null, in which case ids are used exactly as given.
        /// </summary>
        protected readonly IReusedLocalAddedItemIdTranslator mReusedTranslator;

        private readonly StringComparison mPathComparison;

        public HeadNodeCachedFinder(
            TreeNode mountRootHeadNode,
            IReusedLocalAddedItemIdTranslator reusedTranslator,
            StringComparison pathComparison)
        {
            mReusedTranslator = reusedTranslator;
            mMountRootNode = mountRootHeadNode;
            mPathComparison = pathComparison;
        }

        bool AreCachesEnabled { get { return mNodesByItem != null; } }

        /// <summary>
        /// If the node at cmPath is already this item, the answer comes from the tree alone and no
        /// caches are built. Otherwise the caches are built and searched, and every later call uses
        /// only the caches.
        /// </summary>
        public bool ContainsItem(object itemId, string cmPath)
        {
            itemId = GetItemIdToUse(itemId);

            if (AreCachesEnabled)
                return mNodesByItem.ContainsKey(itemId);

            TreeNode byPath = GetNodeFromPath(cmPath);

            if (IsSameItem(itemId, byPath))
                return true;

            BuildCaches();
            return mNodesByItem.ContainsKey(itemId);
        }

        /// <summary>
        /// Walks up through mParentsByItem, so an item counts as being under itself. The walk
        /// returns false when it reaches the root's null parent or an id that has no cached parent.
        /// </summary>
        public bool IsItemUnderFolder(object itemId, object folderItemId)
        {
            itemId = GetItemIdToUse(itemId);
            folderItemId = GetItemIdToUse(folderItemId);

            if (!AreCachesEnabled)
                BuildCaches();

            while (itemId != null)
            {
                if (itemId.Equals(folderItemId))
                    return true;

                itemId = GetParentItemId(itemId);
            }

            return false;
        }

        /// <summary>
        /// Uses the same path-first strategy as ContainsItem. It returns null when the item is in
        /// neither the path lookup nor the caches.
        /// </summary>
        public TreeNode GetItemNode(object itemId, ReadOnlySpan<char> cmPath)
        {
            itemId = GetItemIdToUse(itemId);

            if (AreCachesEnabled)
                return GetItemNode(itemId);

            TreeNode byPath = GetNodeFromPath(cmPath);

            if (IsSameItem(itemId, byPath))
                return byPath;

            BuildCaches();
            return GetItemNode(itemId);
        }

        /// <summary>
        /// The root is replaced even when no caches exist, so later path lookups resolve against
        /// the new root. Without caches nothing else is stored, because a later BuildCaches reads
        /// the tree directly.
        /// </summary>
        public void UpdateItem(object itemId, TreeNode node)
        {
            if (IsRootItem(itemId))
                mMountRootNode = node;

            if (!AreCachesEnabled)
                return;

            mNodesByItem[itemId] = node;
        }

        public void UpdateItem(object parentItemId, object itemId, TreeNode node)
        {
            UpdateItem(itemId, node);

            if (!AreCachesEnabled)
                return;

            mParentsByItem[itemId] = parentItemId;
        }

        /// <summary>
        /// Removing the root clears the root and both caches. A directory removes its whole cached
        /// subtree, while a file removes only its own entries. Items that are not cached are
        /// ignored.
        /// </summary>
        public void RemoveItem(object itemId)
        {
            if (IsRootItem(itemId))
            {
                RemoveFullTree();
                return;
            }

            if (!AreCachesEnabled)
                return;

            TreeNode node = GetItemNode(itemId);

            if (node == null)
                return;

            if (node.IsDirectory())
            {
                RemoveNodeTree(node);
                return;
            }

            RemoveNode(node);
        }

        /// <summary>
        /// Prepends each node's name while walking up. For example, with c under b under a under
        /// the root, the path goes "c", then "b/c", then "a/b/c", and the method returns "/a/b/c".
        /// The root itself yields "/". The result is null if the walk loses the chain before
        /// reaching mMountRootNode.
        /// </summary>
        public string GetItemPath(object itemId)
        {
            itemId = GetItemIdToUse(itemId);

            if (!AreCachesEnabled)
                BuildCaches();

            string path = string.Empty;
            while (itemId != null)
            {
                TreeNode node = GetItemNode(itemId);
                if (node == null)
                    break;

                if (node == mMountRootNode)
                    return "/" + path;

                path = path == string.Empty ? node.Name : node.Name + "/" + path;

                itemId = GetParentItemId(itemId);
            }

            return null;
        }

        /// <summary>
        /// Once caches exist, an item that is not cached fails at once without resolving the path.
        /// </summary>
        public bool IsValidPathForItem(string cmPath, object itemId)
        {
            itemId = GetItemIdToUse(itemId);

            if (AreCachesEnabled && !mNodesByItem.ContainsKey(itemId))
                return false;

            TreeNode node = GetNodeFromPath(cmPath);

            return IsSameItem(itemId, node);
        }

        /// <summary>
        /// The two lists are parallel by index, and itemIds needs at least as many entries as
        /// itemCmPaths. Each path is kept if it still points to its item. Otherwise it is
        /// recomputed with GetItemPath, which can add null.
        /// </summary>
        public List<string> GetValidPathsForItems(List<string> itemCmPaths,
            List<object> itemIds)
        {
            List<string> result = new List<string>(itemCmPaths.Count);
            for (int i = 0; i < itemCmPaths.Count; i++)
            {
                if (IsValidPathForItem(itemCmPaths[i], itemIds[i]))
                {
                    result.Add(itemCmPaths[i]);
                    continue;
                }

                result.Add(GetItemPath(itemIds[i]));
            }

            return result;
        }

        protected virtual TreeNode GetNodeFromPath(ReadOnlySpan<char> cmPath)
        {
            return FindNode.FindNodeForPath(cmPath, mMountRootNode, mPathComparison);
        }

        /// <summary>
        /// Needs the caches to be built. It returns null both for the root and for unknown items.
        /// </summary>
        protected object GetParentItemId(object itemId)
        {
            if (mParentsByItem.TryGetValue(itemId, out object parentItemId))
                return parentItemId;

            return null;
        }

        protected TreeNode GetItemNode(object itemId)
        {
            if (mNodesByItem.TryGetValue(itemId, out TreeNode byItemNode))
                return byItemNode;

            return null;
        }

        /// <summary>
        /// Both dictionaries are recreated before the root checks. With no root, or a root without
        /// RevInfo, the caches count as enabled but stay empty. Xlink nodes are cached themselves,
        /// but their children are not.
        /// </summary>
        protected void BuildCaches()
        {
            mParentsByItem = new Dictionary<object, object>();
            mNodesByItem = new Dictionary<object, TreeNode>();

            if (mMountRootNode == null)
                return;

            if (mMountRootNode.RevInfo == null)
                return;

            // Dictionary.Add throws if the same item id is met twice during the walk.
            mNodesByItem.Add(mMountRootNode.RevInfo.ItemId, mMountRootNode);
            mParentsByItem.Add(mMountRootNode.RevInfo.ItemId, null);

            if (!mMountRootNode.HasChildren)
                return;

            Queue<TreeNode> pendings = new Queue<TreeNode>();
            AddNodeChildren(mMountRootNode, pendings);
            while (pendings.Count > 0)
            {
                TreeNode node = pendings.Dequeue();
                mNodesByItem.Add(node.ItemId, node);

                if (!node.HasChildren)
                    continue;

                if (XlinkTreeNode.IsXlinkNode(node))
                    continue;

                AddNodeChildren(node, pendings);
            }
        }

        object GetItemIdToUse(object itemId)
        {
            long localAddedId;
            if (mReusedTranslator != null
                && itemId is long localItemId
                && mReusedTranslator.TryGetReusedHeadItemId(localItemId, out localAddedId))
            {
                return localAddedId;
            }

            return itemId;
        }

        /// <summary>
        /// Under a ChangedNode, deleted children and move sources are skipped, so a moved item is
        /// cached only at its destination. The parent is recorded by the node's RevInfo.ItemId.
        /// </summary>
        void AddNodeChildren(TreeNode node, Queue<TreeNode> pendings)
        {
            bool isWChanged = node is ChangedNode;
            foreach (TreeNode child in node.Children)
            {
                if (isWChanged && !IsLoadedChild(child))
                    continue;

                mParentsByItem.Add(child.ItemId, node.RevInfo.ItemId);
                pendings.Enqueue(child);
            }
        }

        /// <summary>
        /// Plain nodes always count as loaded.
        /// </summary>
        bool IsLoadedChild(TreeNode child)
        {
            ChangedNode childChanged = child as ChangedNode;
            if (childChanged == null)
                return true;

            return !childChanged.Deleted && !childChanged.MovedSrc;
        }

        bool IsSameItem(object itemId, TreeNode node)
        {
            return node != null && node.ItemId.Equals(itemId);
        }

        bool IsRootItem(object itemId)
        {
            return IsSameItem(itemId, mMountRootNode);
        }

        void RemoveNode(TreeNode node)
        {
            mParentsByItem.Remove(node.ItemId);
            mNodesByItem.Remove(node.ItemId);
        }

        /// <summary>
        /// Uses the same xlink and loaded-child rules as BuildCaches, so it removes the same set of
        /// nodes the walk had cached.
        /// </summary>
        void RemoveNodeTree(TreeNode node)
        {
            Queue<TreeNode> pendings = new Queue<TreeNode>();
            pendings.Enqueue(node);

            while (pendings.Count > 0)
            {
                node = pendings.Dequeue();

                RemoveNode(node);

                if (!node.HasChildren)
                    continue;

                if (XlinkTreeNode.IsXlinkNode(node))
                    continue;

                bool isWChanged = node is ChangedNode;
                foreach (TreeNode child in node.Children)
                {
                    if (isWChanged && !IsLoadedChild(child))
                        continue;

                    pendings.Enqueue(child);
                }
            }
        }

        void RemoveFullTree()
        {
            mMountRootNode = null;
            mParentsByItem = null;
            mNodesByItem = null;
        }
    }
}
