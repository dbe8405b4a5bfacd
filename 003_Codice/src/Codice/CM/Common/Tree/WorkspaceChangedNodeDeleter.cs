/*
 * Deletes a node and its subtree from a workspace change tree. Each node is either removed
 * outright or recorded as deleted. Delete first walks the subtree breadth-first, handling leaves
 * as they are found and pushing directories onto a stack. It then pops that stack so that
 * directories are handled after their contents, ending with the deleted root. DeleteNode and
 * CanBeRemoved decide between removal and conversion. ConvertToDeleted also folds in a second
 * deleted entry for the same item when the duplicate check is enabled. All parent lookups go
 * through one lazily filled cache.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.CM.Common.Tree
{
    public static class WorkspaceChangedNodeDeleter
    {
        /// <summary>
        /// Runs the full deletion with the duplicate-item check enabled.
        /// </summary>
        public static void Delete<T>(T node, T parent, T tree)
            where T : WorkspaceTreeChangedNode
        {
            Delete(node, parent, tree, true);
        }

        public static void Delete<T>(
            T node,
            T parent,
            T tree,
            bool duplicatedProtectionCheck)
            where T : WorkspaceTreeChangedNode
        {
            // The node's parent is set explicitly, so it is known even before the lazy cache
            // fills.
            ParentNodeCacheWithLazyFill<T> parentNodeCache = new ParentNodeCacheWithLazyFill<T>(tree);
            parentNodeCache.SetNodeParent(node, parent);

            // A childless node is handled at once, with no traversal.
            if (!node.HasChildren)
            {
                DeleteNode(node, parent, node, parentNodeCache, duplicatedProtectionCheck);
                return;
            }

            Queue<T> nodes = new Queue<T>();
            Stack<NodeWithParent<T>> allNodes = new Stack<NodeWithParent<T>>();
            nodes.Enqueue(node);
            allNodes.Push(new NodeWithParent<T>(node, parent));

            while (nodes.Count > 0)
            {
                T currentNode = nodes.Dequeue();
                // Children are visited from last to first, so removing the current child does not
                // shift the indexes still to be visited.
                for (int i = currentNode.ChildrenCount - 1; i >= 0; i--)
                {
                    TreeNode childNode = currentNode.GetChild(i);

                    // RemoveChildAt workaround
                    if (!(childNode is T child))
                    {
                        currentNode.RemoveChildAt(i);
                        continue;
                    }

                    parentNodeCache.SetNodeParent(child, currentNode);

                    // Move sources are left in place and not descended into.
                    if (child.MovedSrc)
                        continue;

                    if (!child.HasChildren)
                    {
                        // This is the count expected if only this child disappears. For example,
                        // with 5 children at i = 4 the expected count is 4; if a deleted sibling
                        // is removed as well the count drops to 3, so i becomes 3 and the loop
                        // decrement brings it to 2.
                        int chilrenCountBeforeDelete = currentNode.ChildrenCount - 1;
                        DeleteNode(child, currentNode, node, parentNodeCache, duplicatedProtectionCheck);

                        // workaround required when children are merged (IsAlreadyDeleted case)
                        if (currentNode.ChildrenCount < chilrenCountBeforeDelete)
                        {
                            i -= chilrenCountBeforeDelete - currentNode.ChildrenCount;
                        }
                    }
                    else
                    {
                        // Directories are deferred, and pushing also records each one's parent for
                        // the leaf-to-root pass.
                        nodes.Enqueue(child);
                        allNodes.Push(new NodeWithParent<T>(child, currentNode));
                    }
                }
            }

            // process sub-tree from the leafs to the root
            while (allNodes.Count > 0)
            {
                NodeWithParent<T> current = allNodes.Pop();
                DeleteNode(current.Node, current.Parent, node, parentNodeCache, duplicatedProtectionCheck);
            }
        }

        /// <summary>
        /// Turns one node into its deleted form or removes it. Move sources are skipped. A node
        /// that cannot be removed becomes a Deleted entry. A plain node is detached from its
        /// parent. For a move destination, if the source's parent is deleted or the source lies
        /// inside the subtree being deleted, both ends of the move are dropped. Otherwise the move
        /// is turned back into a deletion at the source's place.
        /// </summary>
        static void DeleteNode<T>(
            T node,
            T parent,
            T deletedRoot,
            ParentNodeCacheWithLazyFill<T> parentNodeCache,
            bool duplicatedProtectionCheck)
            where T : WorkspaceTreeChangedNode
        {
            if (node.MovedSrc)
                return;

            if (!CanBeRemoved(node, parent, deletedRoot, parentNodeCache, duplicatedProtectionCheck))
            {
                ConvertToDeleted(node, parent, parentNodeCache, duplicatedProtectionCheck);
                return;
            }

            if (!node.MovedDst)
            {
                parent.RemoveChildByReference(node);
                return;
            }

            T source = (T)node.GetMoveReference();

            if (!parentNodeCache.TryGetParent(source, out T sourceParent))
                throw new System.ArgumentException("Missing moved source parent");

            if (sourceParent.Deleted || IsUnderDeleted(source, deletedRoot, parentNodeCache))
            {
                sourceParent.RemoveChildByReference(source);
                parent.RemoveChildByReference(node);

                // Dropping the source can leave deleted ancestors empty, and those are pruned
                // here.
                RemovedUnneededDeleted(sourceParent, parentNodeCache);
            }
            else
            {
                ConvertToDeleted(node, parent, parentNodeCache, duplicatedProtectionCheck);
            }
        }

        /// <summary>
        /// Any node with children must be recorded rather than removed. Added and simple-copied
        /// nodes are always removed. A childless descendant of the deleted root is always removed.
        /// The deleted root itself is removed in two cases: as a plain node only when the duplicate
        /// check finds a deleted sibling for the same item, or as a move destination when its
        /// source's parent is deleted.
        /// </summary>
        static bool CanBeRemoved<T>(
            T node,
            T parent,
            T deletedRoot,
            ParentNodeCacheWithLazyFill<T> parentNodeCache,
            bool duplicatedProtectionCheck)
            where T : WorkspaceTreeChangedNode
        {
            if (node.HasChildren)
                return false;

            if (node.SimpleCopied || node.Added)
                return true;

            if (node != deletedRoot)
                return true;

            if (!node.MovedDst) {
                if (!duplicatedProtectionCheck)
                    return false;

                return IsAlreadyDeleted(node, parent, parentNodeCache);
            }

            T source = (T)node.GetMoveReference();

            if (source == null)
            {
                throw new System.NotSupportedException(
                    string.Format("The move source cannot be null for {0}", GetNodePath.GetFullCmPath(node, parentNodeCache)));
            }

            if (!parentNodeCache.TryGetParent(source, out T sourceParent))
                throw new System.ArgumentException("Missing moved source parent");

            return sourceParent.Deleted;
        }

        /// <summary>
        /// Marks a node Deleted, with no effect if it already is. A move destination is first
        /// renamed to its source's name and put in the source's place under the source's parent.
        /// With the duplicate check enabled, a deleted sibling with the same item id is then
        /// handled in one of three ways. It is dropped if it has no children. Otherwise this node
        /// is dropped if it has none. Otherwise this node absorbs the sibling's children and the
        /// sibling is dropped.
        /// </summary>
        static void ConvertToDeleted<T>(
            T node,
            T parent,
            ParentNodeCacheWithLazyFill<T> parentNodeCache,
            bool duplicatedProtectionCheck)
            where T : ChangedNode
        {
            if (node.Deleted)
                return;

            if (node.MovedDst)
            {
                T source = (T)node.GetMoveReference();

                if (source == null)
                {
                    throw new System.NotSupportedException(
                        string.Format("The move source cannot be null for {0}", GetNodePath.GetFullCmPath(node, parentNodeCache)));
                }

                if (!parentNodeCache.TryGetParent(source, out T sourceParent))
                    throw new System.ArgumentException("Missing moved source parent");

                node.Name = source.Name;
                parent.RemoveChildByReference(node);
                sourceParent.RemoveChildByReference(source);
                sourceParent.AddChildWithoutChecks(node);
            }

            node.Reset();
            node.Status = TreeNodeStatus.Deleted;

            if (!duplicatedProtectionCheck)
                return;

            T exBrother = GetDeletedBrotherByItem(node, parent);

            if (exBrother == null)
                return;

            if (!exBrother.HasChildren)
            {
                mLog.ErrorFormat(
                    "The item {0} under '{1}' is deleted twice (name '{2}' and '{3}'). Deleted at '{2}' without children is omitted",
                    node.ItemId, GetNodePath.GetFullCmPath(parent, parentNodeCache), exBrother.Name, node.Name);

                parent.RemoveChildByReference(exBrother);
                return;
            }

            // The brother wins.
            if (!node.HasChildren)
            {
                mLog.ErrorFormat(
                    "The item {0} under '{1}' is deleted twice (name '{2}' and '{3}'). Deleted at '{2}' without children is omitted",
                    node.ItemId, GetNodePath.GetFullCmPath(parent, parentNodeCache), exBrother.Name, node.Name);

                parent.RemoveChildByReference(node);
                return;
            }

            mLog.ErrorFormat(
                    "The item {0} under '{1}' is deleted twice (name '{2}' and '{3}'). Children are combined at '{3}' and '{2} is omitted.",
                    node.ItemId, GetNodePath.GetFullCmPath(parent, parentNodeCache), exBrother.Name, node.Name);
            CombineChildren(node, exBrother.Children, parentNodeCache);
            parent.RemoveChildByReference(exBrother);
        }

        /// <summary>
        /// Merges children by item id. An item missing from the node is added. If both sides are
        /// deleted, their children are merged recursively and the old entry itself is not added.
        /// Any other pairing is logged and the old entry is added alongside.
        /// </summary>
        static void CombineChildren<T>(T node, IEnumerable oldDeletedChildren, ParentNodeCacheWithLazyFill<T> parentNodeCache)
            where T : ChangedNode
        {
            if (oldDeletedChildren == null)
                return;

            foreach (T child in oldDeletedChildren)
            {
                T nodeChild = GetChildByItem(node, child.ItemId);
                if (nodeChild == null)
                {
                    node.AddChild(child);
                    continue;
                }

                if (nodeChild.Deleted && child.Deleted)
                {
                    CombineChildren(nodeChild, child.Children, parentNodeCache);
                    mLog.DebugFormat("The item {0} is deleted twice at '{1}' & '{2}'. Omitted '{2}'.",
                        nodeChild.ItemId, GetNodePath.GetFullCmPath(nodeChild, parentNodeCache), GetNodePath.GetFullCmPath(child, parentNodeCache));
                    continue;
                }

                mLog.ErrorFormat("There are 2 different changes for item {0} (at '{1}' & '{2}').",
                    nodeChild.ItemId, GetNodePath.GetFullCmPath(nodeChild, parentNodeCache), GetNodePath.GetFullCmPath(child, parentNodeCache));
                node.AddChild(child);
            }
        }

        /// <summary>
        /// True when the node is the deleted root or has it among its ancestors.
        /// </summary>
        static bool IsUnderDeleted<T>(T node, T deletedRoot, ParentNodeCacheWithLazyFill<T> parentNodeCache)
            where T : ChangedNode
        {
            if (node == deletedRoot)
                return true;

            while (parentNodeCache.TryGetParent(node, out node))
            {
                if (node == deletedRoot)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Climbs from the node and removes it while it is deleted, childless and under a deleted
        /// parent. For example, in deleted A &gt; deleted B with B now empty, B is removed and then
        /// A is checked; if A's parent is not deleted the climb stops.
        /// </summary>
        static void RemovedUnneededDeleted<T>(T node, ParentNodeCacheWithLazyFill<T> parentNodeCache)
            where T : ChangedNode
        {
            while (node != null)
            {
                if (!node.Deleted || node.HasChildren)
                    return;

                if (!parentNodeCache.TryGetParent(node, out T parent))
                    return;

                if (parent == null || !parent.Deleted)
                    return;

                parent.RemoveChildByReference(node);

                node = parent;
            }
        }

        /// <summary>
        /// Logs and reports true when another deleted child of the same parent has the same item
        /// id.
        /// </summary>
        static bool IsAlreadyDeleted<T>(T node, T parent, ParentNodeCacheWithLazyFill<T> parentNodeCache)
            where T : ChangedNode
        {
            T exBrother = GetDeletedBrotherByItem(node, parent);

            if (exBrother == null)
                return false;

            mLog.ErrorFormat(
                "The item {0} under '{1}' is deleted twice (name '{2}' and '{3}'). Deleted at '{3}' without children is omitted",
                node.ItemId, GetNodePath.GetFullCmPath(parent, parentNodeCache), exBrother.Name, node.Name);

            return true;
        }

        /// <summary>
        /// Returns the first other child of the parent that is deleted and has the same item id;
        /// children that are not of type T are skipped.
        /// </summary>
        static T GetDeletedBrotherByItem<T>(T node, T parent)
            where T : ChangedNode
        {
            foreach (TreeNode treeNode in parent.Children)
            {
                if (treeNode == node)
                    continue;

                // RemoveChildAt workaround
                if (!(treeNode is T child) || !child.Deleted)
                {
                    continue;
                }

                if (child.ItemId.Equals(node.ItemId))
                    return child;
            }
            return null;
        }

        /// <summary>
        /// Returns the first child whose item id equals the given id.
        /// </summary>
        static T GetChildByItem<T>(T node, object itemId)
            where T : ChangedNode
        {
            foreach (TreeNode treeNode in node.Children)
            {
                // RemoveChildAt workaround
                var child = treeNode as T;
                if (treeNode.ItemId.Equals(itemId))
                    return child;
            }
            return null;
        }

        static readonly ILog mLog = LogManager.GetLogger("TreeOperations");
    }
}
