/*
 * Indexes the children of one workspace directory so incoming tree children can be matched to
 * their existing workspace entries. Children from the mount's repository are keyed by revision
 * item id, xlink children by their xlink GUID, and any other child is left out. Lookups use the
 * tree node's ItemId, and a miss returns null.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.BaseCommands.Update
{
    internal class WorkspaceTreeChildCache
    {
        internal WorkspaceTreeChildCache(WorkspaceTreeNode root, MountPoint mount)
        {
            mParentMount = mount;
            mChildCache = BuildChildCache(root);
        }

        internal WorkspaceTreeNode GetWorkspaceTreeNode(TreeNode child)
        {
            WorkspaceTreeNode wkChild;
            if (mChildCache.TryGetValue(GetKey(child), out wkChild))
                return wkChild;

            return null;
        }

        /// <summary>
        /// After FreeCache the dictionary is null, so GetWorkspaceTreeNode must not be called
        /// again.
        /// </summary>
        internal void FreeCache()
        {
            mChildCache.Clear();
            mChildCache = null;
        }

        Dictionary<object, WorkspaceTreeNode> BuildChildCache(WorkspaceTreeNode root)
        {
            Dictionary<object, WorkspaceTreeNode> childCache = new Dictionary<object, WorkspaceTreeNode>();

            if (root == null)
                return childCache;

            if (!root.HasChildren)
                return childCache;

            foreach (WorkspaceTreeNode child in root.Children)
            {
                if (!IsValidChildForTargetRep(child))
                    continue;

                // If two children map to the same key, the later one in Children order replaces
                // the earlier one.
                childCache[GetKey(child)] = child;
            }

            return childCache;
        }

        bool IsValidChildForTargetRep(WorkspaceTreeNode child)
        {
            if (child.RepSpec.Equals(mParentMount.RepSpec))
                return true;

            return XlinkWorkspaceTreeNode.IsXlinkWkNode(child);
        }

        object GetKey(WorkspaceTreeNode node)
        {
            return GetItemId(node);
        }

        object GetKey(TreeNode node)
        {
            return node.ItemId;
        }

        object GetItemId(WorkspaceTreeNode node)
        {
            if (!XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                return node.RevInfo.ItemId;

            return XlinkWorkspaceTreeNode.GetXlink(node).GUID;
        }

        Dictionary<object, WorkspaceTreeNode> mChildCache;
        MountPoint mParentMount;
    }
}
