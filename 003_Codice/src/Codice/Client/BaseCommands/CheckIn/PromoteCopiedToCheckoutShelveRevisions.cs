/*
 * Marks every copied node in a changed tree as a checked-out shelve revision. The walk is
 * breadth-first, and each copied node gets a cloned revision with branch id -1. The -1 is written
 * to the clone, not to the revision object the node held before. CheckinTreeWalker then treats
 * these files as shelve revisions and queues them for upload without the hash test.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.CheckIn
{
    internal static class PromoteCopiedToCheckoutShelveRevisions
    {
        internal static void Run(
            TreeChangedNode chgTree)
        {
            // chgTree must not be null, because it is enqueued and dereferenced without a check.
            Queue<TreeChangedNode> nodesToProcess = new Queue<TreeChangedNode>();
            nodesToProcess.Enqueue(chgTree);

            while (nodesToProcess.Count > 0)
            {
                TreeChangedNode workingNode = nodesToProcess.Dequeue();

                if (workingNode.Copied)
                {
                    workingNode.RevInfo = RevisionInfoCloner.CloneRevision(workingNode.RevInfo);
                    workingNode.RevInfo.BranchId = -1L;
                    workingNode.CheckedOut = true;
                }

                if (!workingNode.HasChildren)
                    continue;

                foreach (TreeChangedNode child in workingNode.Children)
                    nodesToProcess.Enqueue(child);
            }
        }
    }
}
