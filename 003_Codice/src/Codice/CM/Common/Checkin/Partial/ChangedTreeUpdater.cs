/*
 * Copies checkin results back into a changed tree, visiting nodes breadth-first from the root. A
 * nested xlink node only gets its xlink data and protection refreshed and is not descended. Every
 * other node gets its file-system protection and revision updated from the result finder. A moved
 * destination also updates its source node, found through the moved-node cache. A checked-out node
 * leaves behind a new checkout revision in the finder.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public static class ChangedTreeUpdater<T> where T : WorkspaceTreeChangedNode, new()
    {
        public static void UpdateChgTree(
            T chgTree,
            IResultFinder resultFinder,
            MovedNodesWithParentCache<T> movedWithParentCache)
        {
            if (chgTree == null) // mount point doesn't exist on the current wk
                return;

            Queue<T> nodes = new Queue<T>();
            nodes.Enqueue(chgTree);

            while (nodes.Count > 0)
            {
                T current = nodes.Dequeue();

                // The root is treated as an ordinary node even when it is xlinked, so its own
                // revision is updated and its children are visited.
                if (current.Xlinked && !(current == chgTree))
                {
                    UpdateXlink(
                        current,
                        resultFinder);
                    continue;
                }

                UpdateRevision(
                    current,
                    resultFinder,
                    movedWithParentCache);

                if (!current.HasChildren)
                {
                    continue;
                }

                foreach (T child in current.Children)
                    nodes.Enqueue(child);
            }
        }

        /// <summary>
        /// Moved sources and deleted nodes are left untouched.
        /// </summary>
        static void UpdateXlink(
            T chg,
            IResultFinder resultFinder)
        {
            if (chg.MovedSrc || chg.Deleted)
                return;

            Xlink resultXlink;
            if (resultFinder.TryGetResultXlink(chg.Xlink.GUID, out resultXlink))
                chg.Xlink = resultXlink;

            // The protection is looked up by the GUID of the xlink as it stands after any
            // replacement above.
            int resultFsProtection;
            if (!resultFinder.TryGetXlinkResultFsProtection(
                chg.Xlink.GUID, out resultFsProtection))
                return;

            chg.ItemFSProtection = resultFsProtection;
        }

        /// <summary>
        /// Moved sources and deleted nodes are skipped here; a moved source is only updated through
        /// its destination.
        /// </summary>
        static void UpdateRevision(
            T chg,
            IResultFinder resultFinder,
            MovedNodesWithParentCache<T> movedWithParentCache)
        {
            if (chg.MovedSrc || chg.Deleted)
                return;

            long itemId = chg.RevInfo.ItemId;

            int resultFsProtection;
            // The protection is applied before the revision checks, so it is set even when no
            // result revision exists or the update is refused.
            if (resultFinder.TryGetResultFsProtection(itemId, out resultFsProtection))
            {
                chg.ItemFSProtection = resultFsProtection;
                if (chg.MovedDst)
                    movedWithParentCache.GetSource(chg.RevInfo.ItemId)
                        .Node.ItemFSProtection = resultFsProtection;
            }

            RevisionInfo resultRevision;
            if (!resultFinder.TryGetResultRevision(itemId, out resultRevision))
                return;

            // A revision that cannot be applied is also dropped from the finder, so later steps do
            // not see it.
            if (!CanUpdateRevision(chg))
            {
                resultFinder.RemoveResultRevision(itemId);
                return;
            }

            if (chg.MovedDst)
                movedWithParentCache.GetSource(chg.RevInfo.ItemId)
                    .Node.UpdateRevisionInfo(resultRevision);

            chg.UpdateRevisionInfo(resultRevision);

            if (!chg.CheckedOut)
                return;

            // Replaces the finder's entry with a checkout revision based on the one just applied,
            // so the item remains checked out on the same branch.
            resultFinder.UpdateResultRevision(
                itemId,
                CheckoutRevision(resultRevision, resultRevision.BranchId));
        }

        /// <summary>
        /// Normal nodes may take a new revision. Among the others, only a moved destination that
        /// was not replaced may.
        /// </summary>
        static bool CanUpdateRevision(T chg)
        {
            if (chg.Normal)
                return true;

            if (!chg.MovedDst)
                return false;

            return !chg.Replaced;
        }

        /// <summary>
        /// The clone gets Id and Changeset set to -1 and points its ParentId at the revision it was
        /// cloned from. For a source revision with Id 42, the result has ParentId 42.
        /// </summary>
        static RevisionInfo CheckoutRevision(RevisionInfo revInfo, long coBrId)
        {
            RevisionInfo result = RevisionInfoCloner.CloneRevision(revInfo);
            result.Id = -1;
            result.Changeset = -1;
            result.ParentId = revInfo.Id;
            result.BranchId = coBrId;
            return result;
        }
    }
}
