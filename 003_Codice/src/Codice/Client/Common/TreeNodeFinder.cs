/*
 * Looks up child nodes within trees. TreeNodeFinder scans a parent's children for one that is
 * Equal and appends children without checks. The two cached finders index only the direct children
 * of a root by name when constructed, so each later lookup is a dictionary hit.
 * CachedTreeChangedNodeFinder leaves out deleted and moved-source children, while
 * CachedWorkspaceTreeNodeFinder keeps every child.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common
{
    public class TreeNodeFinder
    {
        public TreeNodeFinder() { }

        public TreeNode FindChild(TreeNode parent, TreeNode childToFind)
        {
            if (!parent.HasChildren)
                return null;

            foreach (TreeNode child in parent.Children)
            {
                // The match depends on TreeNode's Equals, not on reference identity.
                if (child.Equals(childToFind))
                    return child;
            }

            return null;
        }

        public void AddChild(TreeNode parent, TreeNode child)
        {
            parent.AddChildWithoutChecks(child);
        }

        public void AddChild(TreeChangedNode parent, TreeChangedNode child)
        {
            parent.AddChildWithoutChecks(child);
        }
    }

    /// <summary>
    /// The cache is a snapshot taken in the constructor, so later changes to the tree are not seen.
    /// After ClearCache, every lookup returns null until a new finder is built.
    /// </summary>
    public class CachedTreeChangedNodeFinder : ICachedTreeNodeFinder
    {
        private Dictionary<string, TreeChangedNode> mChildCache = null;

        public CachedTreeChangedNodeFinder(TreeChangedNode rootNode)
        {
            mChildCache = new Dictionary<string, TreeChangedNode>();
            CacheTree(rootNode);
        }

        public void ClearCache()
        {
            mChildCache.Clear();
        }

        public TreeChangedNode FindChildByName(TreeNode childToFind)
        {
            TreeChangedNode child;

            if (!mChildCache.TryGetValue(childToFind.Name, out child))
                return null;

            return child;
        }

        private void CacheTree(TreeNode rootNode)
        {
            // A root with null or no children leaves the cache empty.
            if (rootNode.Children == null || rootNode.ChildrenCount == 0)
                return;

            foreach (TreeChangedNode node in rootNode.Children)
            {
                if (node.Deleted || node.MovedSrc)
                    continue;

                CacheNode(node);
            }
        }

        private void CacheNode(TreeChangedNode node)
        {
            // The default string comparer is case-sensitive, and a later child with the same name
            // replaces an earlier one.
            mChildCache[node.Name] = node;
        }
    }

    public class CachedWorkspaceTreeNodeFinder : ICachedTreeNodeFinder
    {
        private Dictionary<string, Commands.WkTree.WorkspaceTreeNode> mChildCache = null;

        public CachedWorkspaceTreeNodeFinder(Commands.WkTree.WorkspaceTreeNode rootNodeToCache)
        {
            mChildCache = new Dictionary<string, Commands.WkTree.WorkspaceTreeNode>();
            CacheTree(rootNodeToCache);
        }

        public Commands.WkTree.WorkspaceTreeNode FindChild(string childNameToFind)
        {
            return GetFromCache(childNameToFind);
        }

        public void ClearCache()
        {
            // Dropping the dictionary, rather than emptying it, relies on the null check in
            // GetFromCache to make later lookups return null.
            mChildCache = null;
        }

        private Commands.WkTree.WorkspaceTreeNode GetFromCache(string childToFind)
        {
            if (mChildCache == null)
                return null;

            Commands.WkTree.WorkspaceTreeNode child;
            if (mChildCache.TryGetValue(childToFind, out child))
                return child;

            return null;
        }

        private void CacheTree(Commands.WkTree.WorkspaceTreeNode rootNode)
        {
            if (!rootNode.HasChildren)
                return;

            foreach (Commands.WkTree.WorkspaceTreeNode node in rootNode.Children)
            {
                CacheNode(node);
            }
        }

        private void CacheNode(Commands.WkTree.WorkspaceTreeNode node)
        {
            // Children with equal names overwrite each other, so the last one wins.
            mChildCache[node.Name] = node;
        }
    }
}
