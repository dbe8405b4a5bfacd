/*
 * Builds a copy of a configuration tree that keeps only the nodes named by a set of
 * slash-separated paths, plus every node on the way to them. ForPaths first resolves each path
 * against the tree and fills one dictionary, where true means "copy this node with its whole
 * subtree" and false means "copy this node but filter its children". GetFilteredTree then walks
 * the tree breadth-first and copies only the nodes found in that dictionary. Copies are made with
 * CloneWithoutChildren and linked through NodePair, so the source tree is not modified except when
 * the whole tree is requested, which returns the original root.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common.GameUI;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.GameUI.Explorer
{
    internal static class GetFilteredConfigurationTree
    {
        internal static ConfigurationTreeNode ForPaths(
            ConfigurationTreeNode fullTree, IEnumerable<string> paths, bool bIgnoreCase)
        {
            // Keys compare by reference, so two distinct nodes that look equal are still tracked
            // separately.
            Dictionary<ConfigurationTreeNode, bool> recursiveCloneByNodeClone = new(new ReferenceEqualityComparer<ConfigurationTreeNode>());

            foreach (string path in paths)
                AddNodesToClone(fullTree, path, bIgnoreCase, recursiveCloneByNodeClone);

            // Returns null when no path resolved to a node.
            return GetFilteredTree(fullTree, recursiveCloneByNodeClone);
        }

        static void AddNodesToClone(
            ConfigurationTreeNode fullTree, ReadOnlySpan<char> path, bool bIgnoreCase,
            Dictionary<ConfigurationTreeNode, bool> recursiveCloneByNodeClone)
        {
            // A path of just "/" selects the whole tree, so the root is marked for a full
            // recursive copy.
            if (IsSubTreeRequested(path))
            {
                recursiveCloneByNodeClone[fullTree] = true; // Clone from the root recursively
                return;
            }

            StringComparison stringComparison = bIgnoreCase
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            List<ConfigurationTreeNode> nodesToClone = new List<ConfigurationTreeNode>();
            ConfigurationTreeNode node = fullTree;

            // For "/a/b" the ranges are an empty one ending at 0, then "a", then "b"; the empty
            // leading one is skipped, so the walk goes root, a, b.
            foreach (Range range in path.Split('/'))
            {
                if (range.End.Value == 0) // Skip potential leading '/'
                    continue;

                ReadOnlySpan<char> name = path[range];

                // Each node passed through is an ancestor of the target; ones already in the
                // dictionary keep their mark, so an ancestor already selected for a recursive copy
                // is not downgraded to filtered.
                if (!recursiveCloneByNodeClone.ContainsKey(node))
                    nodesToClone.Add(node);

                node = FindConfigurationTreeNode.GetChildByName(
                    node, name, stringComparison);

                // A path with a segment that matches no child is dropped entirely and the
                // dictionary stays unchanged, because the marks are only written after the whole
                // walk succeeds.
                if (node == null)
                    return;
            }

            // The target gets the recursive mark even if an earlier path had marked it false as an
            // ancestor.
            recursiveCloneByNodeClone[node] = true;

            foreach (ConfigurationTreeNode node2 in nodesToClone)
                recursiveCloneByNodeClone[node2] = false;

            bool IsSubTreeRequested(ReadOnlySpan<char> path)
            {
                return path.Length == 1 && path[0] == '/';
            }
        }

        static ConfigurationTreeNode GetFilteredTree(
            ConfigurationTreeNode fullTree,
            Dictionary<ConfigurationTreeNode, bool> recursiveCloneByNodeClone)
        {
            if (recursiveCloneByNodeClone.Count == 0)
                return null;

            // The root is absent only when no path resolved.
            if (!recursiveCloneByNodeClone.TryGetValue(fullTree, out bool bRecursiveClone))
                return null;

            // The whole tree was requested, so the original root is returned rather than a copy.
            if (bRecursiveClone)
                return fullTree;

            ConfigurationTreeNode result = ConfigurationTreeNode.CloneWithoutChildren(fullTree);
            Queue<NodePair> nodePairsToFilter = new();

            nodePairsToFilter.Enqueue(new NodePair(fullTree, result));

            while (nodePairsToFilter.Count > 0)
            {
                NodePair pair = nodePairsToFilter.Dequeue();

                foreach (ConfigurationTreeNode childSrc in pair.Src.Children)
                {
                    // Children not reached by any path are left out of the result.
                    if (!recursiveCloneByNodeClone.TryGetValue(childSrc, out bRecursiveClone))
                        continue;

                    ConfigurationTreeNode childResult = ConfigurationTreeNode.CloneWithoutChildren(childSrc);
                    pair.Result.AddChild(childResult);

                    if (!childSrc.HasChildren)
                        continue;

                    // Children marked false are queued so that their own children are filtered in
                    // turn.
                    if (!bRecursiveClone)
                    {
                        nodePairsToFilter.Enqueue(new NodePair(childSrc, childResult));
                        continue;
                    }

                    // Clone recursively as a subtree
                    CloneSubTree(childSrc, childResult);
                }
            }

            return result;
        }

        /// <summary>
        /// Copies every descendant of subTree under resultSubTree, breadth-first, with no
        /// filtering.
        /// </summary>
        static void CloneSubTree(
            ConfigurationTreeNode subTree, ConfigurationTreeNode resultSubTree)
        {
            Queue<NodePair> nodePairsToClone = new();
            nodePairsToClone.Enqueue(new NodePair(subTree, resultSubTree));

            while (nodePairsToClone.Count > 0)
            {
                NodePair pair = nodePairsToClone.Dequeue();

                foreach (ConfigurationTreeNode childSrc in pair.Src.Children)
                {
                    ConfigurationTreeNode childResult = ConfigurationTreeNode.CloneWithoutChildren(childSrc);
                    pair.Result.AddChild(childResult);

                    if (!childSrc.HasChildren)
                        continue;

                    nodePairsToClone.Enqueue(new NodePair(childSrc, childResult));
                }
            }
        }

        /// <summary>
        /// Pairs a source node with its copy, so children cloned from Src are attached to Result.
        /// </summary>
        struct NodePair
        {
            internal readonly ConfigurationTreeNode Src;
            internal readonly ConfigurationTreeNode Result;

            internal NodePair(ConfigurationTreeNode src, ConfigurationTreeNode result)
            {
                Src = src;
                Result = result;
            }
        }
    }
}
