/*
 * Walks a merge result before it is applied, adding item counts and expected download bytes to a
 * FastUpdateApplierProgress. Counts come from each operation and warning list, but bytes only from
 * additions and from files modified on source. Resolved writable xlink conflicts and resolved
 * exploded readonly xlink changes are walked recursively through their nested merge results.
 * Cancellation is polled between groups, and false means the walk was cancelled. A null progress,
 * merge result or conflict set returns true without doing anything.
 */
using System;
using System.Collections;

using Codice.Client.Commands.Merge;
using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.Client.BaseCommands
{
    internal class FastUpdateProgressFiller
    {
        internal FastUpdateProgressFiller(
            FastUpdateApplierProgress progress, ICancellableOperation cancellableOp)
        {
            mProgress = progress;
            mCancellableOp = cancellableOp;
        }

        internal bool FillTotals(MergeResult mergeResult)
        {
            if (mProgress == null)
                return true;

            if (mergeResult == null || mergeResult.ResultConflicts == null)
                return true;

            if (IsCancelled())
                return false;

            mProgress.IncrementTotal(mergeResult.ResultConflicts.AddsToApply.Count);
            mProgress.AddSizeToDownload(
                GetAddedSizeToDownload(mergeResult.ResultConflicts.AddsToApply));

            if (IsCancelled())
                return false;

            mProgress.IncrementTotal(mergeResult.ResultConflicts.MovesToApply.Count);
            mProgress.IncrementTotal(mergeResult.ResultConflicts.DeletesToApply.Count);
            mProgress.IncrementTotal(mergeResult.ResultConflicts.FSProtectionsToApply.Count);

            if (IsCancelled())
                return false;

            mProgress.IncrementTotal(mergeResult.ResultConflicts.FilesModifiedOnSource.Count);
            mProgress.AddSizeToDownload(GetModifiedOnSourceSizeToDownload(
                mergeResult.ResultConflicts.FilesModifiedOnSource));

            if (IsCancelled())
                return false;

            mProgress.IncrementTotal(mergeResult.ResultConflicts.DiscardedChangedsWarnings.Count);

            if (IsCancelled())
                return false;

            mProgress.IncrementTotal(mergeResult.ResultConflicts.DiscardedFSProtectionsWarnings.Count);

            if (IsCancelled())
                return false;

            mProgress.IncrementTotal(mergeResult.ResultConflicts.WritableXlinkConflicts.Count);

            // Each writable xlink conflict counts as one item; resolved ones also add their inner
            // merge's totals. A false from a nested call stops the walk and propagates up, leaving
            // the totals already added in place.
            foreach (ClientWritableXlinkConflict xlinkConflict in mergeResult.ResultConflicts.WritableXlinkConflicts)
            {
                if (!xlinkConflict.IsResolved())
                    continue;

                if (!FillTotals(xlinkConflict.XlinkMergeResult))
                    return false;
            }

            if (IsCancelled())
                return false;

            // Readonly xlink conflicts add no count of their own; only resolved
            // ExplodedReadonlyXlinkChange instances contribute, through their nested merge result.
            foreach (ReadonlyXlinkConflict xlinkConflict in mergeResult.ResultConflicts.ReadonlyXlinkConflicts)
            {
                if (!xlinkConflict.IsResolved())
                    continue;

                ExplodedReadonlyXlinkChange exploded = xlinkConflict as ExplodedReadonlyXlinkChange;

                if (exploded == null)
                    continue;

                if (!FillTotals(exploded.XlinkMergeResult))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Sums positive revision sizes and skips entries with no revision info or a size of zero
        /// or less. For example, sizes 10, 0 and 5 give 15, and a null list gives 0.
        /// </summary>
        long GetAddedSizeToDownload(IList differences)
        {
            long size = 0;

            if (differences == null)
                return size;

            foreach (Difference dif in differences)
            {
                if (dif.RevInfo == null)
                    continue;

                if (dif.RevInfo.Size <= 0)
                    continue;

                size += dif.RevInfo.Size;
            }

            return size;
        }

        /// <summary>
        /// Applies the same summing rule to each conflict's source difference; conflicts with no
        /// source are skipped.
        /// </summary>
        long GetModifiedOnSourceSizeToDownload(IList modifiesOnSource)
        {
            long size = 0;

            if (modifiesOnSource == null)
                return size;

            foreach (FileConflict conflict in modifiesOnSource)
            {
                if (conflict.Src == null)
                    continue;

                if (conflict.Src.RevInfo == null)
                    continue;

                if (conflict.Src.RevInfo.Size <= 0)
                    continue;

                size += conflict.Src.RevInfo.Size;
            }

            return size;
        }

        /// <summary>
        /// With no cancellable operation the walk can never be cancelled.
        /// </summary>
        bool IsCancelled()
        {
            return mCancellableOp == null ?
                false :
                mCancellableOp.IsCancelled();
        }

        ICancellableOperation mCancellableOp;

        FastUpdateApplierProgress mProgress;
    }
}
