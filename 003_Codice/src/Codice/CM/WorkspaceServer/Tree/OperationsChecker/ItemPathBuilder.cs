/*
 * Rebuilds an item's cm path from its id. It walks up ParentNodeCache until it reaches a node with
 * no cached parent, then prefixes the path of the subtree rooted there. Returns null when the
 * item, a parent link or the subtree root cannot be found.
 */
using System.Collections.Generic;

using Codice.Client.Commands.WkTree;
using Codice.Client.Common;

namespace Codice.CM.WorkspaceServer.Tree.OperationsChecker
{
    internal static class ItemPathBuilder
    {
        internal static string GetItemPath(
            object itemId,
            IList<SubtreeInfo> subtrees,
            ParentNodeCache parents)
        {
            SubtreeInfo subtree;

            // While the cache is unbuilt, subtree roots are answered first, so a root lookup does
            // not force the cache to be built.
            if (!parents.IsFilled)
            {
                subtree = GetSubtreeForRoot(itemId, subtrees);
                if (subtree != null)
                    return subtree.CmPath;
            }

            WorkspaceTreeNode parent;

            // An item with no cached parent can only be a subtree root.
            if (!parents.TryGetParent(itemId, out parent))
            {
                subtree = GetSubtreeForRoot(itemId, subtrees);
                return subtree == null ? null : subtree.CmPath;
            }

            WorkspaceTreeNode child = ChildSearcher.GetChildByItem(parent, itemId);

            if (child == null)
                return null;

            string childCmPath = child.Name;

            // Example: item c under b under subtree root r, with subtree path "/sub". The first
            // pass finds r as b's parent and builds "b/c". The next pass finds no parent for r and
            // combines "/sub" with "b/c". The root's own name is never prepended.
            while (parent != null)
            {
                child = parent;
                // The key comes from GetChildItemId, matching how the cache stores entries, so
                // xlink nodes are looked up by GUID.
                if (parents.TryGetParent(NodeItemIdResolver.GetChildItemId(child), out parent))
                {
                    childCmPath = child.Name + "/" + childCmPath;
                    continue;
                }

                // The root is matched by its revision item id, because subtrees compare roots by
                // that id even when the root is an xlink node.
                subtree = GetSubtreeForRoot(
                    NodeItemIdResolver.GetRootItemId(child), subtrees);

                if (subtree == null)
                    return null;

                return WorkspacePath.CombineCmPath(subtree.CmPath, childCmPath);
            }

            return null;
        }

        static SubtreeInfo GetSubtreeForRoot(object itemId, IList<SubtreeInfo> subtrees)
        {
            foreach (SubtreeInfo subtree in subtrees)
            {
                if (subtree.IsRootItem(itemId))
                    return subtree;
            }
            return null;
        }
    }
}
