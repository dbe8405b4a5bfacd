/*
 * Finds the workspace node at a cm path within a subtree. It cuts the subtree's path prefix and
 * follows child names level by level. An xlink node may only be the last level, so paths that pass
 * through an xlink return null.
 */
using System;

using Codice.Client.Commands.WkTree;
using Codice.Client.Common;

namespace Codice.CM.WorkspaceServer.Tree.OperationsChecker
{
    internal static class NodeSearcher
    {
        internal static WorkspaceTreeNode GetNode(
            string cmPath, SubtreeInfo subtree)
        {
            if (subtree == null)
                return null;

            // A path equal to the subtree's own path returns the root without splitting.
            if (PathHelper.IsSamePath(cmPath, subtree.CmPath, '/'))
                return subtree.Root;

            cmPath = subtree.GetSubTreePath(cmPath);
            // Example: with subtree path "/sub", the path "/sub/a/b" becomes "/a/b" and splits
            // into ["a", "b"]. Empty entries from leading or doubled slashes are dropped.
            string[] levels = cmPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            WorkspaceTreeNode node = subtree.Root;

            for (int i = 0; i < levels.Length; i++)
            {
                node = ChildSearcher.GetChildByName(node, levels[i]);
                if (node == null)
                    return null;

                if (IsChildOutsideSubTree(node, i, levels))
                    return null;
            }

            return node;
        }

        internal static bool IsChildOutsideSubTree(WorkspaceTreeNode child, int childLvl, string[] levels)
        {
            if (!XlinkWorkspaceTreeNode.IsXlinkWkNode(child))
                return false;

            return !IsLastLevel(childLvl, levels);
        }

        static bool IsLastLevel(int currentLvL, string[] levels)
        {
            // Example: with levels ["a", "b"], index 1 is the last level and index 0 is not.
            return currentLvL + 1 == levels.Length;
        }
    }
}
