/*
 * Removes nodes from a changed tree that carry no change worth keeping. Every node is pushed onto
 * a stack in breadth-first order, so popping visits deeper levels before shallower ones. This lets
 * each parent see whether its children survived before deciding whether it should be kept itself.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    static class ChangedTreePruner
    {
        internal static void PruneTree(TreeChangedNode chgTree)
        {
            if (chgTree == null) return;

            Stack<TreeChangedNode> nodesFromLeafsToRoot =
                GetChangedNodesFromLeafsToRoot(chgTree);

            PruneNodes(nodesFromLeafsToRoot);
        }

        static void PruneNodes(Stack<TreeChangedNode> nodesFromLeafsToRoot)
        {
            while (nodesFromLeafsToRoot.Count > 0)
            {
                // Children are popped before their parent, so a parent's HasChildren already
                // reflects any removals below it.
                TreeChangedNode chgNode = nodesFromLeafsToRoot.Pop();

                // Added nodes are always kept, whatever their children.
                if (chgNode.Added)
                    continue;

                // A checked-out directory stays checked out only while it still has changed
                // children.
                if (chgNode.CheckedOut && chgNode.IsDirectory())
                    chgNode.CheckedOut = chgNode.HasChildren;

                if (chgNode.Normal)
                {
                    if (!IsNormalNeeded(chgNode))
                        RemoveNode(chgNode);
                    continue;
                }

                if (!chgNode.Deleted) continue;

                // A deleted node that carries a replaced protection takes that value as its own
                // protection before the replaced value is cleared.
                if (chgNode.IsReplacedFsProtection)
                {
                    chgNode.ItemFSProtection = chgNode.ReplacedFsProtection;
                    chgNode.CleanReplacedFsProtection();
                }

                // A deleted leaf under a deleted parent is dropped, because the parent's deletion
                // already covers it.
                if (!IsDeletedNeeded(chgNode))
                    RemoveNode(chgNode);
            }
        }

        static bool IsDeletedNeeded(TreeChangedNode chg)
        {
            if (chg.HasChildren)
                return true;

            TreeChangedNode parentNode = chg.Parent;
            return !parentNode.Deleted;
        }

        static bool IsNormalNeeded(TreeChangedNode chg)
        {
            if (chg.HasChildren)
                return true;

            // A childless normal node is kept only when it is a checked-out file.
            return (!chg.IsDirectory()) && chg.CheckedOut;
        }

        static void RemoveNode(TreeChangedNode chg)
        {
            // The root has no parent, so it is never removed.
            if (chg.Parent == null) return;
            chg.Parent.RemoveChild(chg);
        }

        static Stack<TreeChangedNode> GetChangedNodesFromLeafsToRoot(
            TreeChangedNode chgTree)
        {
            Stack<TreeChangedNode> result = new Stack<TreeChangedNode>();
            Queue<TreeChangedNode> nodesToVisit = new Queue<TreeChangedNode>();
            nodesToVisit.Enqueue(chgTree);
            while (nodesToVisit.Count > 0)
            {
                TreeChangedNode chgNode = nodesToVisit.Dequeue();

                result.Push(chgNode);

                if (!chgNode.HasChildren)
                    continue;

                foreach (TreeChangedNode child in chgNode.Children)
                    nodesToVisit.Enqueue(child);
            }

            return result;
        }
    }
}
