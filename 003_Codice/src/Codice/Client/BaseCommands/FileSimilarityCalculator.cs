/*
 * Measures how far apart two files are as changes per unit, with double.PositiveInfinity standing
 * for too different. The binary measure uses only sizes. The text measure first screens the sizes
 * through HasValidSizeForTxtChanges and only then runs FileDiff on the comparables the two
 * providers build, so pairs whose sizes differ too much never reach the diff.
 */
using System;
using System.Text;

using Codice.CM.Client.Differences;

namespace Codice.Client.BaseCommands
{
    internal static class FileSimilarityCalculator
    {
        /// <summary>
        /// The ratio is |added - deleted| / deleted: deleted 1000 and added 1200 give 0.2, which is
        /// returned under a 0.5 limit, while added 2000 gives 1.0 and becomes infinity.
        /// </summary>
        internal static double GetBinChangesPerUnit(
            long deletedSize,
            long addedSize,
            double maxAllowedChangesPerUnit)
        {
            // Guards the division: two empty files count as identical, and growth from empty
            // counts as infinitely different.
            if (deletedSize == 0)
                return (addedSize == 0) ?
                    0 : double.PositiveInfinity;

            double binChangesPerUnit =
                (Math.Abs(addedSize - deletedSize) / (double)deletedSize);

            if (binChangesPerUnit <= maxAllowedChangesPerUnit)
                return binChangesPerUnit;

            return double.PositiveInfinity;
        }

        internal static double GetTxtChangesPerUnit<T,U>(
            T deletedInfo,
            U addedInfo,
            double maxAllowedChangesPerUnit,
            ITxtContentInfoProvider<T> deletedInfoProvider,
            ITxtContentInfoProvider<U> addedInfoProvider)
        {
            if (!HasValidSizeForTxtChanges(
                deletedInfoProvider.GetSize(deletedInfo),
                addedInfoProvider.GetSize(addedInfo),
                maxAllowedChangesPerUnit))
                return double.PositiveInfinity;

            double txtChangesPerUnit = FileDiff.GetChangesPerUnit(
                deletedInfoProvider.GetDiffComparable(deletedInfo),
                addedInfoProvider.GetDiffComparable(addedInfo),
                maxAllowedChangesPerUnit);

            // A negative diff result is mapped to infinity, so callers see a single value for no
            // match.
            if (txtChangesPerUnit < 0)
                return double.PositiveInfinity;

            return txtChangesPerUnit;
        }

        /// <summary>
        /// Upper bound on the deleted size worth diffing: added 100 with limit 0.5 gives 3 * (100 +
        /// 200) = 900, and a limit of 1 or more removes the bound.
        /// </summary>
        internal static long MaxDeletedTxtSizeForAdded(
            long addedSize, double maxAllowedChangesPerUnit)
        {
            if (maxAllowedChangesPerUnit >= 1.0f)
                return long.MaxValue;

            return 3 * (addedSize + (long)(addedSize / (1.0f - maxAllowedChangesPerUnit)));
        }

        static bool HasValidSizeForTxtChanges(
            long deletedSize, long addedSize, double maxAllowedChangesPerUnit)
        {
            if (deletedSize > MaxDeletedTxtSizeForAdded(addedSize, maxAllowedChangesPerUnit))
                return false;

            // Deleted sizes under 300 get three times the limit and the rest twice. With limit
            // 0.3, deleted 1000 and added 1500 give a ratio of 0.5, which is within 0.6, so the
            // pair passes.
            double factor = deletedSize < 300 ? 3.0f : 2.0f;

            double maxChangesPerUnit = factor * maxAllowedChangesPerUnit;

            double binChangesPerUnit = GetBinChangesPerUnit(deletedSize, addedSize, maxChangesPerUnit);

            return binChangesPerUnit <= maxChangesPerUnit;
        }

        internal interface IEncodingProvider
        {
            Encoding GetEncoding(string path);
        }

        internal interface ITxtContentInfoProvider<T>
        {
            long GetSize(T candidate);
            IDiffComparable GetDiffComparable(T candidate);
        }
    }
}
