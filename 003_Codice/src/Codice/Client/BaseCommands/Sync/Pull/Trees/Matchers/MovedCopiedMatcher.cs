/*
 * Turns each pair of a deleted node and a simply copied node that share an item id into a moved
 * node. GetDeletedNodesByItemId indexes the deleted nodes, GetSimpleCopiedFromLeafToRoot collects
 * the copied ones deepest first, and MatchCopiedByItemId pairs them through the given
 * PlasticNodeConverter. When the moved result is a directory, its children are then cleaned by
 * UnneededMovedChildrenCleaner and paired by name through MovedDirsPathMatcher.
 */
using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MovedCopiedMatcher
    {
        internal static void MatchCopiedByItemId(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter)
        {
            System.Collections.Generic.Dictionary<
                long,
                TreeChangedNode> deletedNodesByItemId =
                    GetDeletedNodesByItemId(chgTree);

            // With no deleted node, no copied node can be paired, so the copy scan is skipped.
            if (deletedNodesByItemId.Count == 0)
                return;

            // Nodes are pushed in breadth-first order, so popping returns deeper nodes before
            // their ancestors.
            System.Collections.Generic.Stack<TreeChangedNode> simpleCopiedFromLeafToRoot =
                GetSimpleCopiedFromLeafToRoot(chgTree);

            while (simpleCopiedFromLeafToRoot.Count > 0)
            {
                TreeChangedNode simpleCopied = simpleCopiedFromLeafToRoot.Pop();

                TreeChangedNode found;

                // A copied node whose item id has no deleted counterpart is left unchanged.
                if (!deletedNodesByItemId.TryGetValue(
                        simpleCopied.RevInfo.ItemId, out found))
                {
                    continue;
                }

                TreeChangedNode movedCopied = nodeConverter.ConvertDeletedPlusCopiedToMoved(
                    found, simpleCopied);

                // Only directories have contents to follow up; a moved file needs nothing more
                // here.
                if (!movedCopied.IsDirectory())
                    continue;

                // The directory's children are cleaned first, and then its remaining deleted and
                // added children are paired by name.
                UnneededMovedChildrenCleaner.CleanUnneedMovedUnderDirectory(
                    movedCopied, nodeConverter);

                MovedDirsPathMatcher.MatchMovedDirectoryContentByPath(
                    movedCopied, nodeConverter);
            }
        }

        static System.Collections.Generic.Dictionary<long, TreeChangedNode>
            GetDeletedNodesByItemId(TreeChangedNode chgTree)
        {
            System.Collections.Generic.Dictionary<long, TreeChangedNode> result =
                new System.Collections.Generic.Dictionary<long, TreeChangedNode>();

            System.Collections.Generic.Queue<TreeChangedNode> nodesToProcess =
                new System.Collections.Generic.Queue<TreeChangedNode>();

            nodesToProcess.Enqueue(chgTree);

            while (nodesToProcess.Count > 0)
            {
                TreeChangedNode current = nodesToProcess.Dequeue();

                // Added and simply copied nodes are left out together with their whole subtrees,
                // since their children are never queued.
                if (current.Added || current.SimpleCopied)
                    continue;

                // Xlinked deleted nodes are excluded, and Dictionary.Add throws if two deleted
                // nodes share an item id; deleted nodes still have their children queued, so
                // deleted items inside a deleted directory are indexed too.
                if (current.Deleted && !current.Xlinked) 
                    result.Add(current.RevInfo.ItemId, current);

                if (!current.HasChildren)
                    continue;

                foreach (TreeChangedNode child in current.Children)
                    nodesToProcess.Enqueue(child);
            }

            return result;
        }

        static System.Collections.Generic.Stack<TreeChangedNode>
            GetSimpleCopiedFromLeafToRoot(TreeChangedNode chgTree)
        {
            System.Collections.Generic.Stack<TreeChangedNode> result =
                new System.Collections.Generic.Stack<TreeChangedNode>();

            System.Collections.Generic.Queue<TreeChangedNode> nodesToProcess =
                new System.Collections.Generic.Queue<TreeChangedNode>();

            nodesToProcess.Enqueue(chgTree);

            while (nodesToProcess.Count > 0)
            {
                TreeChangedNode current = nodesToProcess.Dequeue();

                // Deleted nodes and everything under them are skipped.
                if (current.Deleted)
                    continue;

                // A copied node is pushed and its children are still visited, so copies nested
                // inside copies are collected too.
                if (current.SimpleCopied)
                    result.Push(current);

                if (!current.HasChildren)
                    continue;

                foreach (TreeChangedNode child in current.Children)
                    nodesToProcess.Enqueue(child);
            }

            return result;
        }
    }
}
