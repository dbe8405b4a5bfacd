/*
 * Copies revision info and protection from the tree returned by a checkin onto the tree generated
 * for it, so the generated nodes carry the final revisions. Both trees are walked breadth-first
 * with a queue of paired nodes, and children are matched by exact ordinal name. Xlink result nodes
 * are left untouched. Generated nodes that are absent from the result are never visited, while a
 * result node with no generated counterpart throws an exception.
 */
using System.Collections.Generic;
using System;

using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    internal static class GitPlasticResultTreeUpdater
    {
        internal static void UpdateTreeWithCiResult(
            TreeNode generatedTree,
            TreeNode ciResultTree)
        {
            // A null checkin result leaves the generated tree unchanged.
            if (ciResultTree == null)
                return;

            Queue<NodeMatch> pendingUpdatedNodes = new Queue<NodeMatch>();
            pendingUpdatedNodes.Enqueue(new NodeMatch(generatedTree, ciResultTree));

            while (pendingUpdatedNodes.Count > 0)
            {
                NodeMatch nodeMatch = pendingUpdatedNodes.Dequeue();

                UpdateGeneratedNode(nodeMatch);

                if (!nodeMatch.CiResultNode.HasChildren)
                    continue;

                foreach (TreeNode ciresChildNode in nodeMatch.CiResultNode.Children)
                {
                    // A missing generated child is still queued as null and is rejected when
                    // dequeued, unless its result node is an xlink.
                    TreeNode generatedChildNode = GetChildByNameWithoutStringNormalization(
                        nodeMatch.GeneratedNode, ciresChildNode.Name);

                    pendingUpdatedNodes.Enqueue(new NodeMatch(
                        generatedChildNode,
                        ciresChildNode));
                }
            }
        }

        static TreeNode GetChildByNameWithoutStringNormalization(
            TreeNode parent, string name)
        {
            if (!parent.HasChildren)
                return null;

            foreach (TreeNode child in parent.Children)
            {
                // The comparison is ordinal, with no string normalization, so names must match
                // exactly, case included.
                if (child.Name.Equals(name, StringComparison.Ordinal))
                    return child;
            }

            return null;
        }

        static void UpdateGeneratedNode(NodeMatch match)
        {
            // This is checked before the null test, so an xlink result node with no generated
            // counterpart is accepted.
            if (XlinkTreeNode.IsXlinkNode(match.CiResultNode))
                return;

            if (match.GeneratedNode == null)
            {
                throw new Exception(
                    string.Format("Could not locate item {0} in changeset {1} tree",
                        match.CiResultNode.ItemId, match.CiResultNode.RevInfo.Changeset));
            }

            match.GeneratedNode.RevInfo = match.CiResultNode.RevInfo;
            match.GeneratedNode.ItemFSProtection = match.CiResultNode.ItemFSProtection;
        }

        class NodeMatch
        {
            internal readonly TreeNode GeneratedNode;
            internal readonly TreeNode CiResultNode;

            internal NodeMatch(TreeNode generatedNode, TreeNode ciResultNode)
            {
                GeneratedNode = generatedNode;
                CiResultNode = ciResultNode;
            }
        }
    }
}
