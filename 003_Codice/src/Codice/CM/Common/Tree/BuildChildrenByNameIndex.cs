/*
 * Builds a lookup from child name to child node for one node, using the caller's comparer for name
 * matching.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Tree
{
    static class BuildChildrenByNameIndex
    {
        internal static Dictionary<string, TreeNode> ForWkNode(
           TreeNode wkNode, StringComparer nameComparer)
        {
            // The empty result is built without nameComparer, so it uses the default comparer.
            if (wkNode == null || !wkNode.HasChildren)
                return new Dictionary<string, TreeNode>(0);

            Dictionary<string, TreeNode> result = new Dictionary<string, TreeNode>(
               wkNode.ChildrenCount, nameComparer);

            // Every child is indexed, whatever its status. When two names match under the
            // comparer, the later child wins.
            foreach (TreeNode node in wkNode.Children)
                result[node.Name] = node;

            return result;
        }
    }
}
