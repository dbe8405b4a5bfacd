/*
 * Given the operations of a directory conflict, the finder collects extra adds of missing parent
 * directories and extra moves that must be applied with them. First it gathers the moves that
 * depend on undone directory adds and removes them from the caller's move list. Apply operations,
 * undo operations rewritten as apply operations, and those moves then feed a queue. For each
 * queued entry, a missing parent is searched for among the add dependencies and in
 * sharedAddDependencies. addDependencies and moveDependencies are both mutated, and
 * sharedAddDependencies is written, so results depend on the order in which conflicts are
 * processed.
 */
using System.Collections.Generic;
using System;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// The search result holds parent adds in parent-before-child order and moves taken from the
    /// undo dependencies.
    /// </summary>
    internal class DirectoryConflicDependencies
    {
        internal List<DiffChanged> Added = new List<DiffChanged>();
        internal List<DiffMoved> Moved = new List<DiffMoved>();
        /// <summary>
        /// When IsEmpty is true, the conflict needs no extra operations.
        /// </summary>
        internal bool IsEmpty() { return Added.Count == 0 && Moved.Count == 0; }
    }

    internal static class DirectoryConflictDependenciesFinder
    {
        /// <summary>
        /// The Moved list is filled before the search. Those moves are also queued as candidates,
        /// so their own missing parents get found.
        /// </summary>
        internal static DirectoryConflicDependencies GetConflictDependencies(
            List<Difference> opsToApply,
            List<Difference> opsToUndo,
            List<DiffChanged> addDependencies,
            List<DiffMoved> moveDependencies,
            Dictionary<object, Difference> sharedAddDependencies,
            IItemLoadedChecker loadedChecker,
            IItemUnderFolderChecker underFolderChecker)
        {
            DirectoryConflicDependencies conflictDependencies = new DirectoryConflicDependencies();
            List<DiffMoved> undoOpDependencies = GetUndoOperationsDependencies(opsToUndo, moveDependencies, underFolderChecker);
            if(undoOpDependencies != null && undoOpDependencies.Count > 0)
                conflictDependencies.Moved.AddRange(undoOpDependencies);
            Queue<Difference> candiates = GetOperationsToSearchDependencies(
                opsToApply, opsToUndo, undoOpDependencies);
            FillDependencies(
                candiates, addDependencies,
                sharedAddDependencies, conflictDependencies, loadedChecker);
            return conflictDependencies;
        }

        static List<DiffMoved> GetUndoOperationsDependencies(
            List<Difference> opsToUndo,
            List<DiffMoved> moveDependencies,
            IItemUnderFolderChecker underFolderChecker)
        {
            if (opsToUndo == null || opsToUndo.Count == 0)
                return null;
            if (moveDependencies == null || moveDependencies.Count == 0)
                return null;
            List<DiffMoved> moveToApplyDependencies = new List<DiffMoved>();
            foreach (Difference opToUndo in opsToUndo)
            {
                // Only directory adds that are being undone are considered. Deletes, moves and
                // changes in opsToUndo are skipped here.
                if (opToUndo.Status != Difference.DiffNodeStatus.Added)
                    continue;
                // Only search if the op to undo is a directory.
                // If the op to undo is a child of the directory, we cannot return here,
                // as it might be moved outside the directory, and therefore the directory will need to be recreated
                // (this is the dependency we are looking for)
                if (!opToUndo.IsDirectory)
                    continue;
                //search for deleted directory parents in the moves to apply
                for (int i = moveDependencies.Count - 1; i >= 0; i--)
                {
                    // Iterating backwards lets RemoveAt drop each matched move from the caller's
                    // list without skipping the next element. A move taken here can no longer
                    // match a later undo operation.
                    DiffMoved mv = moveDependencies[i];
                    if (!IsMoveSrcUnderFolder(mv, opToUndo.ItemId, underFolderChecker))
                        continue;
                    moveToApplyDependencies.Add(mv);
                    moveDependencies.RemoveAt(i);
                }
                // moveToApplyDependencies accumulates across all undo operations, so this pass
                // also re-examines moves gathered for earlier ones.
                FilterMovesUnderMoveOnDependencies(opToUndo, moveToApplyDependencies, moveDependencies, underFolderChecker);
            }
            return moveToApplyDependencies;
        }

        /// <summary>
        /// The queue order is apply ops, then rewritten undo ops, then the undo move dependencies.
        /// Only Deleted and Moved undo ops are queued, so undone adds and changes are never
        /// searched.
        /// </summary>
        static Queue<Difference> GetOperationsToSearchDependencies(
            List<Difference> opsToApply, List<Difference> opsToUndo, List<DiffMoved> movesToApply)
        {
            Queue<Difference> candidates = new Queue<Difference>();
            if(opsToApply != null && opsToApply.Count > 0)
                QueueCandidates(opsToApply, candidates);
            if(opsToUndo != null && opsToUndo.Count > 0)
                QueueCandidatesToUndo(opsToUndo, candidates);
            if(movesToApply != null && movesToApply.Count > 0)
                QueueCandidates(movesToApply, candidates);
            return candidates;
        }
        /// <summary>
        /// This is a breadth-first search. Each missing parent found is queued again, so its own
        /// missing parent is found too. A parent found again is moved to the end of the list, so it
        /// is never added twice and always stays after its children.
        /// </summary>
        static void FillDependencies(
            Queue<Difference> candiates, List<DiffChanged> addDependencies,
            Dictionary<object, Difference> sharedAddDependencies,
            DirectoryConflicDependencies dependencies, IItemLoadedChecker loadedChecker)
        {
            while (candiates.Count > 0)
            {
                Difference diff = candiates.Dequeue();
                if (!NeedCheckDependencies(diff))
                    continue;
                // Every value that can be returned from addDependencies or sharedAddDependencies
                // must be a DiffChanged, or this cast throws InvalidCastException.
                DiffChanged missingParent = (DiffChanged)GetMissingParent(
                    diff, sharedAddDependencies,
                    addDependencies, loadedChecker);
                if (missingParent == null)
                    continue;
                if (dependencies.Added.Contains(missingParent))
                    dependencies.Added.Remove(missingParent);
                dependencies.Added.Add(missingParent);
                candiates.Enqueue(missingParent);
            }
            // Worked example: for an operation under /a/b where both a and b are missing, b is
            // found first and then a, giving [b, a]. Reversing the list yields [a, b], so parents
            // come first.
            dependencies.Added.Reverse();
        }

        /// <summary>
        /// Changed and Deleted entries are never searched for a missing parent. Every other status
        /// is searched, including undo deletes converted to adds.
        /// </summary>
        static bool NeedCheckDependencies(Difference op)
        {
            return op.Status != Difference.DiffNodeStatus.Changed
                && op.Status != Difference.DiffNodeStatus.Deleted;
        }

        /// <summary>
        /// A match in addDependencies is consumed: it is removed from that list and stored in
        /// sharedAddDependencies under the parent id. Later lookups for the same parent, in this
        /// search or in any other search given the same map, go through the map.
        /// </summary>
        static Difference GetMissingParent(
            Difference op,
            Dictionary<object, Difference> sharedAddDependencies,
            List<DiffChanged> addDependencies,
            IItemLoadedChecker loadedChecker)
        {
            for (int i = addDependencies.Count - 1; i >= 0; i--)
            {
                Difference missingParent = addDependencies[i];
                if (!(op.ParentItemId.Equals(missingParent.ItemId)))
                    continue;
                sharedAddDependencies[op.ParentItemId] = missingParent;
                addDependencies.RemoveAt(i);
                return missingParent;
            }
            Difference sharedMissingParent;
            if (sharedAddDependencies.TryGetValue(op.ParentItemId, out sharedMissingParent))
            {
                // A parent reached through the map yields null when the loaded checker reports it
                // already loaded at the operation's parent path.
                if (loadedChecker.IsItemLoaded(MergePathOperations.GetParent(op.Path), op.ParentItemId))
                    return null;
                return sharedMissingParent;
            }
            return null;
        }

        /// <summary>
        /// True when the move's source parent is the folder itself or, according to the checker,
        /// lies below it. The moved item's own id is not tested.
        /// </summary>
        static bool IsMoveSrcUnderFolder(DiffMoved mv, object folderId, IItemUnderFolderChecker underFolderChecker)
        {
            if (mv.SrcParentItemId.Equals(folderId))
                return true;
            return underFolderChecker.IsItemUnderFolder(
                MergePathOperations.GetParent(mv.SrcPath), mv.SrcParentItemId, folderId);
        }

        /// <summary>
        /// Among the moves gathered so far, those whose source sits under another gathered
        /// directory move are handed back to movesToApply. Only the outermost moves stay as
        /// dependencies. With one entry or none, nothing changes.
        /// </summary>
        static void FilterMovesUnderMoveOnDependencies(
            Difference add,
            List<DiffMoved> dependencies,
            List<DiffMoved> movesToApply,
            IItemUnderFolderChecker underFolderChecker)
        {
            if (dependencies == null)
                return;
            if (dependencies.Count <= 1)
                return;
            for (int i = dependencies.Count - 1; i >= 0; i--)
            {
                DiffMoved mv = dependencies[i];
                if (!IsMoveUnderMoveDependency(mv, add, dependencies, underFolderChecker))
                    continue;
                dependencies.RemoveAt(i);
                movesToApply.Add(mv);
            }
        }

        static bool IsMoveUnderMoveDependency(
            DiffMoved mv,
            Difference add,
            List<DiffMoved> dependencies,
            IItemUnderFolderChecker underFolderChecker)
        {
            // A move taken straight out of the undone directory itself always stays a dependency.
            if (mv.SrcParentItemId.Equals(add.ItemId))
                return false;
            if(dependencies.Count <= 1)
                return false;

            foreach (DiffMoved mv_dep in dependencies)
            {
                // ReferenceEquals skips the move under test, and file moves are skipped because
                // only a directory can contain another move's source.
                if (object.ReferenceEquals(mv_dep, mv))
                    continue;
                if (!mv_dep.IsDirectory)
                    continue;
                if (IsMoveSrcUnderFolder(mv, mv_dep.ItemId, underFolderChecker))
                    return true;
            }
            return false;
        }

        static void QueueCandidates<T>(List<T> ops, Queue<Difference> candidates)
            where T : Difference
        {
            foreach (T op in ops)
                candidates.Enqueue(op);
        }

        static void QueueCandidatesToUndo(List<Difference> opsToUndo, Queue<Difference> candidates)
        {
            foreach (Difference undoOp in opsToUndo)
            {
                if (undoOp.Status == Difference.DiffNodeStatus.Deleted)
                {
                    candidates.Enqueue(ConvertDeleteToUndoIntoApplyForm(undoOp));
                    continue;
                }
                if (undoOp.Status == Difference.DiffNodeStatus.Moved)
                {
                    candidates.Enqueue(ConvertMoveToUndoInToApplyForm(undoOp as DiffMoved));
                    continue;
                }
            }
        }

        /// <summary>
        /// An undone delete is queued as an add with the same revision, protection, path and
        /// parent.
        /// </summary>
        static Difference ConvertDeleteToUndoIntoApplyForm(Difference delete)
        {
            return new DiffChanged(
                delete.RevInfo,
                delete.ItemFSProtection,
                delete.Path,
                delete.ParentItemId,
                Difference.DiffNodeStatus.Added);
        }

        /// <summary>
        /// Source and destination are swapped, so the undone move is queued as a move from its old
        /// destination back to its old source.
        /// </summary>
        static DiffMoved ConvertMoveToUndoInToApplyForm(DiffMoved moveToUndo)
        {
            return new DiffMoved(
                moveToUndo.DstRevInfo,
                moveToUndo.SrcRevInfo,
                moveToUndo.ItemFSProtection,
                moveToUndo.DstPath,
                moveToUndo.DstParentItemId,
                moveToUndo.SrcPath,
                moveToUndo.SrcParentItemId);
        }
    }
}
