/*
 * Removes the changes that a checkin has just committed from a mount's changed tree, leaving only
 * what must stay pending. First a breadth-first walk stacks every node that the changes finder
 * reports as changed, each paired with its parent. Then popping that stack processes deeper nodes
 * before their ancestors, and the root is processed last. Each node is either removed, including
 * the source of a move, or reset to Normal. Checked-out revisions that must survive are saved into
 * the result finder along the way. The return value tells whether the mount is left with no
 * changes at all.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public static class ChangesCleaner<T> where T : ChangedNode
    {
        public static bool CleanChanges(
            MountPointId mountId,
            T mountChgTree,
            IChangesFinder ciChangesFinder,
            ICheckinLocksUpdater checkinLocksUpdater,
            IResultFinder resultFinder,
            MovedNodesWithParentCache<T> movedWithParentCache)
        {
            // Unlike the purger and the updater, a null tree here is an error rather than an empty
            // mount.
            if (mountChgTree == null)
                throw new System.NotSupportedException(
                    "Changed tree cannot be null.");

            Stack<NodeWithParent<T>> changesToBeClean = GetCheckinChangesToProcess(
                mountId, mountChgTree, movedWithParentCache, ciChangesFinder);

            return CleanChanges(
                mountChgTree,
                changesToBeClean,
                movedWithParentCache,
                checkinLocksUpdater,
                resultFinder);
        }

        /// <summary>
        /// The result stack yields nodes in reverse breadth-first order, which puts children before
        /// their parents.
        /// </summary>
        static Stack<NodeWithParent<T>> GetCheckinChangesToProcess(
            MountPointId mountId,
            T mountChgTree,
            MovedNodesWithParentCache<T> movedWithParentCache,
            IChangesFinder ciChangesFinder)
        {
            Stack<NodeWithParent<T>> result = new Stack<NodeWithParent<T>>();
            Queue<NodeWithParent<T>> nodes = new Queue<NodeWithParent<T>>();

            nodes.Enqueue(new NodeWithParent<T>(mountChgTree, null));

            HashSet<long> itemIdsMoved = new HashSet<long>();

            while (nodes.Count > 0)
            {
                NodeWithParent<T> current = nodes.Dequeue();

                if (current.Node.Moved)
                {
                    // Both halves of a move share an item id. The first half met is skipped
                    // together with its subtree. When the second half is met, a source is swapped
                    // for its destination and parent from the cache, so each move is processed
                    // once, always as its destination.
                    if (itemIdsMoved.Add(current.Node.RevInfo.ItemId))
                        continue;

                    if (current.Node.MovedSrc)
                        current = movedWithParentCache.GetDestination(current.Node.RevInfo.ItemId);
                }

                // The root is looked up by its RevInfo item id and every other node by its ItemId,
                // matching the keys used when the changes finder's cache is filled.
                if (ciChangesFinder.IsItemChanged(mountId, GetItemId(current.Node, mountChgTree)))
                    result.Push(current);

                if (!current.Node.HasChildren)
                {
                    continue;
                }

                // A nested xlink is checked itself but not entered; only the root may be an xlink
                // whose children are walked.
                if (current.Node.Xlinked && !(current.Node == mountChgTree))
                {
                    continue;
                }

                foreach (T child in current.Node.Children)
                    nodes.Enqueue(new NodeWithParent<T>(child, current.Node));
            }

            return result;
        }

        static object GetItemId(T chg, T root)
        {
            return chg == root ? (object)chg.RevInfo.ItemId : chg.ItemId;
        }

        /// <summary>
        /// Returns false when nothing was changed. Returns true only when the root is reached with
        /// no children and is not an xlink.
        /// </summary>
        static bool CleanChanges(
            T mountChgRoot,
            Stack<NodeWithParent<T>> ciChanges,
            MovedNodesWithParentCache<T> movedWithParentCache,
            ICheckinLocksUpdater checkinLocksUpdater,
            IResultFinder resultFinder)
        {
            if (ciChanges.Count == 0)
                return false;

            while (ciChanges.Count > 0)
            {
                NodeWithParent<T> current = ciChanges.Pop();

                // The root was pushed first, so it pops last, and returning here ends the loop.
                if (current.Node == mountChgRoot)
                {
                    if (NeedRestoreOriginalRevision(current.Node, resultFinder))
                        SaveResultRevision(current.Node, resultFinder);

                    if (!current.Node.HasChildren && !current.Node.Xlinked)
                        return true; //Means no remaining changes in mountpoint

                    ConvertToNormal(current.Node, movedWithParentCache, false);
                    return false;
                }

                // Deleted descendants are pruned first, so the HasChildren check below sees only
                // what must remain.
                if (current.Node.Deleted)
                    CleanDeletedChildren(current);

                // A node that still has children cannot be removed, so it is reset to Normal
                // instead. If a deleted node still has children, the reset throws.
                if (current.Node.HasChildren)
                {
                    if (NeedRestoreOriginalRevision(current.Node, resultFinder))
                        SaveResultRevision(current.Node, resultFinder);

                    ConvertToNormal(current.Node, movedWithParentCache, false);
                    continue;
                }

                // A file that is not checked out is simply dropped. Checked-out files and
                // childless directories go on to the lock check.
                if (!current.Node.CheckedOut && !current.Node.IsDirectory())
                {
                    CleanChange(current.Node, current.Parent, movedWithParentCache);
                    continue;
                }

                // Kept files are reset to Normal but stay checked out.
                if (checkinLocksUpdater.KeepFileCheckedOut(current.Node))
                {
                    ConvertToNormal(current.Node, movedWithParentCache, true);
                    continue;
                }

                if (NeedRestoreOriginalRevision(current.Node, resultFinder))
                    SaveResultRevision(current.Node, resultFinder);

                CleanChange(current.Node, current.Parent, movedWithParentCache);
            }

            return false;
        }

        /// <summary>
        /// Xlinked nodes are saved by xlink GUID, all others by item id.
        /// </summary>
        static void SaveResultRevision(T chg, IResultFinder resultFinder)
        {
            if (chg.Xlinked)
            {
                resultFinder.UpdateXlinkResultRevision(chg.Xlink.GUID, chg.RevInfo);
                return;
            }

            resultFinder.UpdateResultRevision(chg.RevInfo.ItemId, chg.RevInfo);
        }

        /// <summary>
        /// Walks only deleted descendants. Childless ones are removed at once; those with children
        /// are stacked and removed afterwards, deepest first, once they are empty. A deleted
        /// directory that still holds a non-deleted child survives. The starting node itself is
        /// never removed here.
        /// </summary>
        static void CleanDeletedChildren(NodeWithParent<T> deleted)
        {
            if (!deleted.Node.HasChildren)
                return;

            Queue<NodeWithParent<T>> nodes = new Queue<NodeWithParent<T>>();

            Stack<NodeWithParent<T>> unchecked_deleted = new Stack<NodeWithParent<T>>();

            nodes.Enqueue(deleted);

            while (nodes.Count > 0)
            {
                NodeWithParent<T> current = nodes.Dequeue();

                if (!current.Node.HasChildren)
                {
                    current.Parent.RemoveChild(current.Node);
                    continue;
                }

                foreach (T child in current.Node.Children)
                {
                    if (!child.Deleted)
                        continue;

                    nodes.Enqueue(new NodeWithParent<T>(child, current.Node));
                }

                if (current.Node == deleted.Node)
                    continue;

                unchecked_deleted.Push(current);
            }

            while (unchecked_deleted.Count > 0)
            {
                NodeWithParent<T> current = unchecked_deleted.Pop();

                if (current.Node.HasChildren)
                    continue;

                current.Parent.RemoveChild(current.Node);
            }
        }

        /// <summary>
        /// Throws for deleted nodes. The status is read before Reset clears it, so a former moved
        /// destination can still drop its source node from the tree and from the cache.
        /// </summary>
        static void ConvertToNormal(T chg, MovedNodesWithParentCache<T> movedWithParentCache, bool bKeepCheckedout)
        {
            if (chg.Deleted)
                throw new System.NotSupportedException(
                    "A deleted directory cannot contain changes after the ci operation.");

            TreeNodeStatus status = chg.Status;
            chg.Reset();

            if (bKeepCheckedout || IsChangedDirectoryCheckoutNeeded.IsNeeded(chg))
                chg.CheckedOut = true;

            if (status != TreeNodeStatus.MovedDst)
                return;

            long itemId = chg.RevInfo.ItemId;

            NodeWithParent<T> srcMovedInfo = movedWithParentCache.GetSource(itemId);
            srcMovedInfo.Parent.RemoveChild(srcMovedInfo.Node);
            movedWithParentCache.Remove(itemId);
        }

        /// <summary>
        /// Removing a moved destination also removes its source node and its cache entry.
        /// </summary>
        static void CleanChange(T chg, T parent, MovedNodesWithParentCache<T> movedWithParentCache)
        {
            parent.RemoveChild(chg);

            if (!chg.MovedDst)
                return;

            long itemId = chg.RevInfo.ItemId;
            NodeWithParent<T> srcMovedInfo = movedWithParentCache.GetSource(itemId);

            srcMovedInfo.Parent.RemoveChild(srcMovedInfo.Node);
            movedWithParentCache.Remove(itemId);
        }

        /// <summary>
        /// Only checked-out nodes qualify. An xlink qualifies only when it has no children; any
        /// other node only when the finder holds no revision for its item.
        /// </summary>
        static bool NeedRestoreOriginalRevision(
            T chg, IResultFinder resultFinder)
        {
            if (!chg.CheckedOut)
                return false;

            if (chg.Xlinked)
                return !chg.HasChildren;

            return !resultFinder.ContainsRevisionForItem(chg.RevInfo.ItemId);
        }

        /// <summary>
        /// Lets the caller decide whether a checked-out file without pending children stays checked
        /// out after the checkin.
        /// </summary>
        public interface ICheckinLocksUpdater
        {
            bool KeepFileCheckedOut(T chg);
        }
    }
}
