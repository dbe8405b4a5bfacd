/*
 * Hands each child of a source node to an empty target node through AddChildWithoutChecks, and
 * throws when the target already has children.
 */
using System;

namespace Codice.CM.Common.Tree
{
    public static class NodeChildrenCopier
    {
        public static void CopyChildren<T>(TreeNode sourceNode, T targetNode)
            where T : TreeNode
        {
            if (!sourceNode.HasChildren)
                return;

            if (targetNode.HasChildren)
                throw new NotSupportedException("The target node cannot have any children");

            foreach (TreeNode child in sourceNode.Children)
                targetNode.AddChildWithoutChecks(child);
        }
    }
}
