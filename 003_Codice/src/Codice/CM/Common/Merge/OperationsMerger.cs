/*
 * Collapses a directory conflict's one operation to undo and one operation to apply into a single
 * equivalent Difference, or returns null when no rule fits. MergeOperations chooses a rule from
 * the two statuses. Most rules also require both operations to carry the same item id and return
 * null otherwise.
 */
using System.Collections;

namespace Codice.CM.Common.Merge
{
    public class OperationsMerger
    {
        public static Difference MergeConflictOperations(DirectoryConflict conflict)
        {
            IList opToUndoList = conflict.GetOperationsToUndo();
            IList opToApplyList = conflict.GetOperationsToApply();

            // Only the one-to-one case is handled; zero or several operations on either side give
            // null.
            if (opToUndoList.Count != 1 || opToApplyList.Count != 1)
            {
                return null;
            }

            Difference opToUndo = opToUndoList[0] as Difference;
            Difference opToApply = opToApplyList[0] as Difference;

            return MergeOperations(opToUndo, opToApply);
        }

        static Difference MergeOperations(
            Difference opToUndo, Difference opToApply)
        {
            // Checks run in this order and the first match wins; pairs that are not listed, such
            // as an add on either side, give null.
            if (IsMoved(opToUndo) && IsMoved(opToApply))
            {
                return MergeMoveOperations(
                    opToUndo as DiffMoved, opToApply as DiffMoved);
            }

            if (IsDeleted(opToApply) && IsMoved(opToUndo))
            {
                return MergeDeleteMoveOperations(
                    opToUndo as DiffMoved, opToApply);
            }

            if (IsDeleted(opToApply) && IsChanged(opToUndo))
            {
                return MergeDeleteChangeOperations(
                    opToUndo, opToApply);
            }

            if (IsMoved(opToApply) && IsDeleted(opToUndo))
            {
                return MergeMoveDeleteOperations(
                    opToUndo, opToApply as DiffMoved);
            }

            if (IsChanged(opToApply) && IsDeleted(opToUndo))
            {
                return MergeChangeDeleteOperations(
                   opToUndo, opToApply);
            }

            if (IsChanged(opToApply) && IsChanged(opToUndo))
            {
                return opToApply;
            }

            return null;            // could not merge these operations
        }

        /// <summary>
        /// If the undone move took the item to "/a" and the applied move takes it to "/b", the
        /// result is one move from "/a" to "/b" with the applied move's revision and protection.
        /// </summary>
        static Difference MergeMoveOperations(
            DiffMoved moveToUndo, DiffMoved moveToApply)
        {
            if (!moveToUndo.ItemId.Equals(moveToApply.ItemId))
                return null;

            return MergePathOperations.CreateMoveOperation(
                moveToUndo.DstPath, moveToUndo.DstParentItemId,
                moveToApply.DstPath, moveToApply.DstParentItemId,
                moveToApply.RevInfo, moveToApply.ItemFSProtection);
        }

        /// <summary>
        /// The delete is moved to the undone move's destination path and parent id and keeps the
        /// delete's revision and protection; an xlink delete stays an xlink.
        /// </summary>
        static Difference MergeDeleteMoveOperations(
            DiffMoved moveToUndo, Difference delToApply)
        {
            if (!moveToUndo.ItemId.Equals(delToApply.ItemId))
                return null;

            DiffXlinkChanged xlinkChangedToApply = delToApply as DiffXlinkChanged;

            if (xlinkChangedToApply == null)
            {
                return new DiffChanged(
                        delToApply.RevInfo,
                        delToApply.ItemFSProtection,
                        moveToUndo.DstPath,
                        moveToUndo.DstParentItemId,
                        Difference.DiffNodeStatus.Deleted);
            }

            return new DiffXlinkChanged(
                    xlinkChangedToApply.Xlink,
                    xlinkChangedToApply.ItemFSProtection,
                    moveToUndo.DstPath,
                    moveToUndo.DstParentItemId,
                    Difference.DiffNodeStatus.Deleted);
        }

        /// <summary>
        /// An undone delete plus an applied move becomes an add at the move's destination, using
        /// the deleted item's revision and protection; directories give null.
        /// </summary>
        static Difference MergeMoveDeleteOperations(
            Difference delToUndo, DiffMoved moveToApply)
        {
            if (!delToUndo.ItemId.Equals(moveToApply.ItemId))
                return null;

            if (delToUndo.IsDirectory)
                return null;

            DiffXlinkChanged xlinkChangedToUndo = delToUndo as DiffXlinkChanged;

            if (xlinkChangedToUndo == null)
            {
                return new DiffChanged(
                        delToUndo.RevInfo,
                        delToUndo.ItemFSProtection,
                        moveToApply.DstPath,
                        moveToApply.DstParentItemId,
                        Difference.DiffNodeStatus.Added);
            }

            return new DiffXlinkChanged(
                    xlinkChangedToUndo.Xlink,
                    xlinkChangedToUndo.ItemFSProtection,
                    moveToApply.DstPath,
                    moveToApply.DstParentItemId,
                    Difference.DiffNodeStatus.Added);
        }

        /// <summary>
        /// Applying a delete over an undone change keeps only the delete; the change is dropped
        /// without any item id comparison.
        /// </summary>
        static Difference MergeDeleteChangeOperations(
            Difference changeToUndo, Difference delToApply)
        {
            return delToApply;
        }

        /// <summary>
        /// An undone delete plus an applied change becomes an add of the changed revision at the
        /// deleted item's path, under the change's parent id; directories give null.
        /// </summary>
        static Difference MergeChangeDeleteOperations(
            Difference delToUndo, Difference changeToApply)
        {
            if (!delToUndo.ItemId.Equals(changeToApply.ItemId))
                return null;

            if (delToUndo.IsDirectory)
                return null;

            DiffXlinkChanged xlinkChangedToApply = changeToApply as DiffXlinkChanged;
            if (xlinkChangedToApply == null)
            {
                return new DiffChanged(
                        changeToApply.RevInfo,
                        changeToApply.ItemFSProtection,
                        delToUndo.Path,
                        changeToApply.ParentItemId,
                        Difference.DiffNodeStatus.Added);
            }

            return new DiffXlinkChanged(
                    xlinkChangedToApply.Xlink,
                    xlinkChangedToApply.ItemFSProtection,
                    delToUndo.Path,
                    changeToApply.ParentItemId,
                    Difference.DiffNodeStatus.Added);
        }

        static bool IsMoved(Difference diff)
        {
            return diff.Status == Difference.DiffNodeStatus.Moved;
        }

        static bool IsDeleted(Difference diff)
        {
            return diff.Status == Difference.DiffNodeStatus.Deleted;
        }

        static bool IsChanged(Difference diff)
        {
            return diff.Status == Difference.DiffNodeStatus.Changed;
        }
    }
}
