/*
 * Collects checked-out nodes from a tree of changed nodes: each overload locates one or more
 * subtrees and walks them depth first, adding every node that is checked out but not added, parent
 * before its children.
 */
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using System.Collections.Generic;

namespace Codice.CM.WorkspaceServer.Lock
{
    internal class LockedCandidatesSearcher
    {   
        /// <summary>
        /// Returns null when the tree is null or the path has no changed node, rather than an empty
        /// list.
        /// </summary>
        internal static List<TreeChangedNode> GetCheckedOutItems(
            string cmPath, TreeChangedNode chgTree)
        {
            if (chgTree == null)
                return null;

            TreeChangedNode chgNode = TreeWalker.GetNodeForPath(cmPath,
                chgTree) as TreeChangedNode;

            return GetCheckedOutItems(chgNode);
        }

        /// <summary>
        /// Paths missing from the tree are skipped; a path nested under another listed path is
        /// walked twice, so its nodes can appear twice.
        /// </summary>
        internal static List<TreeChangedNode> GetCheckedOutItemsFromCmPaths(
            List<string> cmPaths, TreeChangedNode chgTree)
        {
            if (chgTree == null)
                return null;

            List<TreeChangedNode> result = new List<TreeChangedNode>();

            foreach (string path in cmPaths)
            {
                TreeChangedNode chgNode = TreeWalker.GetNodeForPath(path,
                    chgTree) as TreeChangedNode;

                if (chgNode == null)
                    continue;

                WalkChangedTreeSearchingCheckouts(chgNode, result);
            }

            return result;
        }

        internal static List<TreeChangedNode> GetCheckedOutItems(TreeChangedNode changed)
        {
            if (changed == null)
                return null;

            List<TreeChangedNode> cocos = new List<TreeChangedNode>();
            WalkChangedTreeSearchingCheckouts(changed, cocos);

            return cocos;
        }

        private static void WalkChangedTreeSearchingCheckouts(
            TreeChangedNode changed, List<TreeChangedNode> cos)
        {
            if (changed == null)
                return;

            // Added nodes are excluded even when flagged as checked out.
            if (!changed.Added &&
                changed.CheckedOut)
            {
                cos.Add(changed);
            }

            // Children are visited even when the node itself was not collected.
            if (!changed.HasChildren)
                return;

            foreach (TreeChangedNode child in changed.Children)
            {
                WalkChangedTreeSearchingCheckouts(child, cos);
            }
        }
    }
}   
