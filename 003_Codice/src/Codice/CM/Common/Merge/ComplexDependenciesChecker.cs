/*
 * Reorders and rewrites the added, deleted and moved items of a merge so they can be applied one
 * after another without clashing on paths. A static entry point builds a checker over the caller's
 * lists, runs three passes in a fixed order (move cycles, moves into a same-named added folder,
 * directory deletes that still hold move sources) and then packs the lists into a queue of
 * operations plus a set of delayed ones. The passes edit the move and delete lists in place. Every
 * edit to the moves is mirrored in an OperationsCache over adds and moves, because later lookups
 * go through that cache.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge.Dependencies;

namespace Codice.CM.Common.Merge
{
    public class ComplexDependenciesChecker
    {
        /// <summary>
        /// Gives the final say on whether a move whose source path lies under a deleted directory
        /// really comes from inside it; ContainMovesInsideDelete asks it only after the path test
        /// has passed.
        /// </summary>
        public interface IDeletedSourceChecker
        {
            bool IsSourceUnderDeleted(DiffMoved move, Difference deleted);
        }

        /// <summary>
        /// Keeps references to the caller's lists, not copies, so the passes below change the very
        /// lists the caller passed in.
        /// </summary>
        ComplexDependenciesChecker(
            List<DiffChanged> added,
            List<DiffChanged> deleted,
            List<DiffMoved> moved,
            IDeletedSourceChecker deletedSourceChecker)
        {
            mOpsCache = new OperationsCache(added, moved);

            mAdded = added;
            mMoved = moved;
            mDeleted = deleted;
            mDelayedDeleted = new List<DiffChanged>();
            mDeletedSourceChecker = deletedSourceChecker;
        }

        /// <summary>
        /// The passes must run before the result is built, since GetDependenciesOperations reads
        /// the lists exactly as the passes leave them.
        /// </summary>
        public static DependenciesOperations ProcessComplexDependencies(
            List<DiffChanged> added,
            List<DiffChanged> deleted,
            List<DiffMoved> moved,
            IDeletedSourceChecker deletedSourceChecker)
        {
            ComplexDependenciesChecker tester =
                new ComplexDependenciesChecker(
                    added, deleted, moved, deletedSourceChecker);

            tester.ProcessComplexDependencies();

            return tester.GetDependenciesOperations();
        }

        /// <summary>
        /// Queue order is file deletes, then all moves, then directory deletes, then adds, so every
        /// move runs before any directory delete and adds come last; deletes set aside by
        /// ProcessMoveSourceDeletedDependencies go only to DelayedOperations.
        /// </summary>
        DependenciesOperations GetDependenciesOperations()
        {
            DependenciesOperations result = new DependenciesOperations();

            foreach (DiffChanged del in mDelayedDeleted)
                result.DelayedOperations.Add(del);

            foreach (DiffChanged delDir in mDeleted)
            {
                if (delDir.IsDirectory)
                    continue;

                result.Operations.Enqueue(delDir);
            }

            foreach (DiffMoved mov in mMoved)
                result.Operations.Enqueue(mov);

            foreach (DiffChanged delDir in mDeleted)
            {
                if (!delDir.IsDirectory)
                    continue;

                result.Operations.Enqueue(delDir);
            }

            foreach (DiffChanged add in mAdded)
                result.Operations.Enqueue(add);

            return result;
        }

        void ProcessComplexDependencies()
        {
            // Both split passes run before the delete pass, so ContainMovesInsideDelete sees the
            // split moves and their temporary paths.
            ProcessCycleDependencies();
            ProcessMoveIntoFolderWithSameNameDependencies();
            ProcessMoveSourceDeletedDependencies();
        }

        void ProcessCycleDependencies()
        {
            List<DiffMoved> detectedCycleMoves = new List<DiffMoved>();

            // Walks backwards because ReplaceMoveWithTmpMoves turns the entry at i into entries at
            // i and i+1, which shifts only later indices that were already visited.
            for (int i = mMoved.Count - 1; i >= 0; i--)
            {
                DiffMoved move = mMoved[i];

                if (!CheckMoveCycle(move, detectedCycleMoves))
                    continue;

                ReplaceMoveWithTmpMoves(move, i);
            }
        }

        /// <summary>
        /// Follows the chain where each move's destination is another move's source. Example: A
        /// moves onto B's path and B onto A's; from A the lookup finds B, then A again, so the list
        /// is [B, A] and true is returned. Both are recorded, so when the loop reaches B it is
        /// skipped and only one move per cycle is split.
        /// </summary>
        bool CheckMoveCycle(
            DiffMoved srcMove,
            List<DiffMoved> detectedCycleMoves)
        {
            if (detectedCycleMoves.Contains(srcMove))
                return false;

            List<DiffMoved> cycleMoveList = new List<DiffMoved>();

            DiffMoved move = mOpsCache.GetMoveBySource(
                srcMove.DstParentItemId,
                srcMove.DstPath);

            // A move whose destination is its own source is not treated as a cycle.
            if (srcMove == move)
                return false;

            cycleMoveList.Add(move);

            while (move != null && srcMove != move)
            {
                move = mOpsCache.GetMoveBySource(
                    move.DstParentItemId,
                    move.DstPath);

                cycleMoveList.Add(move);
            }

            // The chain ended at a path that no move leaves, so there is no cycle; a null first
            // lookup also ends up here.
            if (move == null)
                return false;

            detectedCycleMoves.AddRange(cycleMoveList);
            return true;
        }

        /// <summary>
        /// Splits, through a temporary name, each move whose source path is taken by an added
        /// directory with the same parent and whose destination lies inside that directory; walks
        /// backwards for the same reason as ProcessCycleDependencies.
        /// </summary>
        void ProcessMoveIntoFolderWithSameNameDependencies()
        {
            for (int i = mMoved.Count - 1; i >= 0; i--)
            {
                DiffMoved move = mMoved[i];

                if (!IsMoveIntoAddedFolderWithSameName(move))
                    continue;

                ReplaceMoveWithTmpMoves(move, i);
            }
        }

        bool IsMoveIntoAddedFolderWithSameName(DiffMoved move)
        {
            Difference add = mOpsCache.GetAdded(move.SrcParentItemId, move.SrcPath);

            if (add == null || !add.IsDirectory)
                return false;

            return IsMoveDstInsideAdd(move, add);
        }

        /// <summary>
        /// True when the destination parent is the added directory itself, or when climbing from
        /// the move's parent through parents that are themselves adds reaches it; the first parent
        /// that is not an add ends the climb with false.
        /// </summary>
        bool IsMoveDstInsideAdd(DiffMoved move, Difference add)
        {
            if (move.DstParentItemId.Equals(add.ItemId))
                return true;

            Difference current = move;
            while (current != null)
            {
                if (current.ParentItemId.Equals(add.ItemId))
                    return true;

                current = mOpsCache.GetAdded(current.ParentItemId);
            }

            return false;
        }

        void ProcessMoveSourceDeletedDependencies()
        {
            // With no moves, no delete can hold a move source, so the pass is skipped.
            if (mMoved.Count == 0)
                return;

            for (int i = mDeleted.Count - 1; i >= 0; i--)
            {
                DiffChanged del = mDeleted[i];

                if (!del.IsDirectory)
                    continue;

                if (!ContainMovesInsideDelete(del))
                    continue;

                // A directory delete that holds a move source leaves the normal list and becomes
                // delayed; if another item takes its path, the directory is first renamed to a
                // temporary path. Moves added by such a rename are seen by the iterations that
                // follow.
                mDeleted.RemoveAt(i);

                if (!HasOverwritenWithSameName(del))
                {
                    mDelayedDeleted.Add(del);
                    continue;
                }

                ReplaceDeleteWithDelayedRenamedDelete(del);
            }

            // due to index employed removing the order is inverted
            mDelayedDeleted.Reverse();
        }

        /// <summary>
        /// Example: deleting /src/dir becomes a move from /src/dir to /src/dir.tmp-1a2b3c4d under
        /// the same parent plus a delayed delete of the new path; the cache learns the move so
        /// lookups by destination find it.
        /// </summary>
        void ReplaceDeleteWithDelayedRenamedDelete(Difference del)
        {
            string tmpMark = GetPathMarkedAsTmp(del.Path, GetTmpMark());

            DiffChanged delayedDel = new DiffChanged(
                del.RevInfo,
                del.ItemFSProtection,
                tmpMark,
                del.ParentItemId,
                del.Status,
                del.Base,
                del.BaseItemFSProtection);

            DiffMoved move = MergePathOperations.CreateMoveOperation(
                del.Path,
                del.ParentItemId,
                delayedDel.Path,
                delayedDel.ParentItemId,
                del.RevInfo,
                del.ItemFSProtection);

            mMoved.Add(move);
            mDelayedDeleted.Add(delayedDel);

            mOpsCache.AddMove(move);
        }

        bool ContainMovesInsideDelete(Difference del)
        {
            string delPathAsDir = MergePathOperations.GetPathWithSlash(del.Path);

            foreach (DiffMoved move in mMoved)
            {
                // A move straight out of the deleted directory is caught by parent id; deeper ones
                // are filtered by path and then confirmed by the checker.
                if (move.SrcParentItemId.Equals(del.ItemId))
                    return true;

                if (!MergePathOperations.IsInsidePath(move.SrcPath, delPathAsDir))
                    continue;

                if (mDeletedSourceChecker.IsSourceUnderDeleted(move, del))
                    return true;
            }

            return false;
        }

        bool HasOverwritenWithSameName(Difference del)
        {
            if (mOpsCache.GetMoveByDestination(del.ParentItemId, del.Path) != null)
                return true;

            if (mOpsCache.GetAdded(del.ParentItemId, del.Path) != null)
                return true;

            return false;
        }

        /// <summary>
        /// Both new moves share one mark, so the second starts where the first ends; the original
        /// entry becomes source-to-temp, temp-to-destination is inserted before it, and the cache
        /// swaps the old move for the two new ones.
        /// </summary>
        void ReplaceMoveWithTmpMoves(DiffMoved move, int moveIndex)
        {
            string tmpMarkForTmpMove = GetTmpMark();

            DiffMoved moveSrcToTmp = MergePathOperations.CreateMoveOperation(
                move.SrcPath,
                move.SrcParentItemId,
                GetPathMarkedAsTmp(move.SrcPath, tmpMarkForTmpMove),
                move.SrcParentItemId,
                move.RevInfo,
                move.ItemFSProtection);

            DiffMoved moveTmpToDst = MergePathOperations.CreateMoveOperation(
                GetPathMarkedAsTmp(move.SrcPath, tmpMarkForTmpMove),
                move.SrcParentItemId,
                move.DstPath,
                move.DstParentItemId,
                move.RevInfo,
                move.ItemFSProtection);

            mMoved[moveIndex] = moveSrcToTmp;
            mMoved.Insert(moveIndex, moveTmpToDst);

            mOpsCache.UpdateMoveWithTmps(move, moveSrcToTmp, moveTmpToDst);
        }

        string GetTmpMark()
        {
            // Yields ".tmp-" plus the first eight of the 32 hex digits of a new GUID in "N"
            // format, which has no hyphens.
            return ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, GUID_DIGITS_FOR_TMP_MARK);
        }

        string GetPathMarkedAsTmp(string path, string tmpMark)
        {
            return path + tmpMark;
        }

        const int GUID_DIGITS_FOR_TMP_MARK = 8;

        /// <summary>
        /// Finds moves by source or destination and adds by path or item id; each change to mMoved
        /// must be mirrored here.
        /// </summary>
        OperationsCache mOpsCache;
        List<DiffChanged> mAdded;
        List<DiffMoved> mMoved;
        List<DiffChanged> mDeleted;
        /// <summary>
        /// Directory deletes taken out of mDeleted; they come back only as delayed operations.
        /// </summary>
        List<DiffChanged> mDelayedDeleted;
        IDeletedSourceChecker mDeletedSourceChecker;
    }
}
