/*
 * Copies a configuration tree into a CM TreeNode tree breadth-first: each source node becomes a
 * TreeNode built from its name, revision and protection, wrapped in an XlinkTreeNode when it is an
 * xlink. A queue of source/result pairs keeps each pending source node together with the result
 * node that receives its converted children, so deep trees need no recursion.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.Client.Common.GameUI
{
    public static class ConvertConfigurationTreeNode
    {
        public static Codice.CM.Common.Tree.TreeNode ToTreeNode(ConfigurationTreeNode tree)
        {
            // The root always gets an empty name, whatever the source root is called.
            Codice.CM.Common.Tree.TreeNode resultRoot = new Codice.CM.Common.Tree.TreeNode(
                string.Empty, tree.RevInfo, tree.ItemFsProtection);

            if (tree.IsXlink)
                resultRoot = new XlinkTreeNode(resultRoot, tree.Xlink);

            // A root with no children needs no traversal.
            if (!tree.HasChildren)
                return resultRoot;

            Queue<NodeConversionPair<ConfigurationTreeNode, Codice.CM.Common.Tree.TreeNode>> toBeConverted =
                new Queue<NodeConversionPair<ConfigurationTreeNode, Codice.CM.Common.Tree.TreeNode>>();

            toBeConverted.Enqueue(
                new NodeConversionPair<ConfigurationTreeNode, Codice.CM.Common.Tree.TreeNode>(
                    tree, resultRoot));

            while (toBeConverted.Count > 0)
            {
                NodeConversionPair<ConfigurationTreeNode, Codice.CM.Common.Tree.TreeNode> node = toBeConverted.Dequeue();

                foreach (ConfigurationTreeNode child in node.SourceNode.Children)
                {
                    Codice.CM.Common.Tree.TreeNode resultChild = new Codice.CM.Common.Tree.TreeNode(
                        child.Name, child.RevInfo, child.ItemFsProtection);

                    if (child.IsXlink)
                        resultChild = new XlinkTreeNode(resultChild, child.Xlink);

                    // Children are appended in source order through AddChildWithoutChecks.
                    node.ResultNode.AddChildWithoutChecks(resultChild);

                    // Only nodes with children are queued; leaves are complete once added to their
                    // parent.
                    if (!child.HasChildren)
                        continue;

                    toBeConverted.Enqueue(
                        new NodeConversionPair<ConfigurationTreeNode, Codice.CM.Common.Tree.TreeNode>(
                            child, resultChild));
                }
            }

            return resultRoot;
        }
    }
}
