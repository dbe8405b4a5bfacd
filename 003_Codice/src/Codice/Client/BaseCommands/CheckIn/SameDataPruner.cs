/*
 * Removes the given nodes from a changed tree, then prunes parents that no longer need to stay. It
 * returns true when the tree root itself would have to go. Parents are cleaned through a queue, so
 * pruning climbs level by level toward the root, and a parent is queued at most once while it
 * waits.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.CheckIn
{
    internal static class SameDataPruner
    {
        internal static bool PruneSameDataNodes(
            TreeChangedNode changedTree,
            IList<TreeChangedNode> sameDataNodes)
        {
            Queue<TreeChangedNode> parentsToClean = new Queue<TreeChangedNode>();

            foreach (TreeChangedNode match in sameDataNodes)
            {
                // Matching the root stops pruning at once with true. Removals already made stay in
                // place.
                if (match == changedTree)
                    return true;

                TreeChangedNode parent = match.Parent;

                if (parent == null)
                    continue;

                parent.RemoveChild(match);

                // This check keeps a parent with several removed children from being queued twice.
                if (parentsToClean.Contains(parent))
                    continue;

                parentsToClean.Enqueue(parent);
            }

            return PruneUnneededStructureNodes(changedTree, parentsToClean);
        }

        internal static bool PruneUnneededStructureNodes(
            TreeChangedNode changedTree,
            Queue<TreeChangedNode> parentsToClean)
        {
            while (parentsToClean.Count > 0)
            {
                TreeChangedNode parentToClean = parentsToClean.Dequeue();

                // A node is kept if its own status is not Normal, it still has children, or its
                // file-system protection was replaced.
                if (IsNodeNeeded(parentToClean))
                    continue;

                mLog.DebugFormat("The node {0} is not needed", parentToClean.Name);

                // The root is never detached. Reaching it while it is unneeded is reported to the
                // caller as true.
                if (parentToClean == changedTree)
                    return true;

                TreeChangedNode parent = parentToClean.Parent;

                if (parent == null)
                    continue;

                parent.RemoveChild(parentToClean);

                if (parentsToClean.Contains(parent))
                    continue;

                parentsToClean.Enqueue(parent);
            }

            // False means the root still holds something to check in.
            return false;
        }

        static bool IsNodeNeeded(TreeChangedNode node)
        {
            if (!node.Normal)
                return true;

            if (node.HasChildren)
                return true;

            return node.IsReplacedFsProtection;
        }

        private static readonly ILog mLog = LogManager.GetLogger("Checkin");
    }
}
