/*
 * When the only operation to apply is the deletion of a directory, the filter drops every
 * operation in the second list that sits under that directory and reports each dropped one to the
 * progress tracker as applied. In any other case, the second list comes back unchanged. An
 * operation's location is judged from its parent path and parent item id. The parent id is
 * compared with the directory id first, and the injected IItemUnderFolderChecker decides
 * otherwise.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands;

namespace Codice.CM.Common.Merge.ApplyMergeOperations
{
    internal static class DirectoryConflictOperationsFilter
    {
        internal static List<Difference> FilterOpsUnderDeleteToApply(
            List<Difference> opsToApply,
            List<Difference> ops,
            IItemUnderFolderChecker underFolderChecker,
            UpdateProgress updateProgress)
        {
            // Filtering happens only for a single directory deletion. Any other count, a
            // non-deleted entry or a file returns the same ops instance, not a copy.
            if (opsToApply.Count != 1)
                return ops;
            Difference maybeDelete = opsToApply[0];
            if(maybeDelete.Status != Difference.DiffNodeStatus.Deleted)
                return ops;
            if (!maybeDelete.IsDirectory)
                return ops;
            List<Difference> remainingOps = new List<Difference>();
            foreach (Difference diff in ops)
            {
                // A matched operation is not kept but is still counted as applied, so progress
                // advances for skipped work. updateProgress may be null.
                if (IsDifferenceUnderItem(
                    diff, maybeDelete.ItemId, underFolderChecker))
                {
                    if (updateProgress != null)
                        updateProgress.AddAppliedOperation();
                }
                else
                    remainingOps.Add(diff);
            }
            return remainingOps;
        }

        static bool IsDifferenceUnderItem(
            Difference diff, object item, IItemUnderFolderChecker underFolderChecker)
        {
            // For anything but a move, the item's parent is tested. An entry whose parent id
            // equals the deleted directory therefore counts as under it.
            if (diff.Status != Difference.DiffNodeStatus.Moved)
                return IsItemUnderFolder(
                    GetParentPath(diff.Path), diff.ParentItemId,
                    item, underFolderChecker);
            // A move is dropped only when both its source parent and its destination parent are
            // under the deleted directory. A move into it or out of it is kept.
            DiffMoved mv = (DiffMoved)diff;
            if (!IsItemUnderFolder(
                GetParentPath(mv.SrcPath), mv.SrcParentItemId,
                item, underFolderChecker))
                return false;
            return IsItemUnderFolder(
                GetParentPath(mv.DstPath), mv.DstParentItemId,
                item, underFolderChecker);
        }

        static bool IsItemUnderFolder(
            string cmPath, long itemId, object folderItemId, IItemUnderFolderChecker underFolderChecker)
        {
            // itemId is a long compared against an object, so this shortcut matches only when
            // folderItemId holds a boxed long of equal value. Otherwise the checker decides.
            if (itemId.Equals(folderItemId))
                return true;
            return underFolderChecker.IsItemUnderFolder(cmPath, itemId, folderItemId);
        }

        static string GetParentPath(string cmPath)
        {
            return MergePathOperations.GetParent(cmPath);
        }
    }
}
