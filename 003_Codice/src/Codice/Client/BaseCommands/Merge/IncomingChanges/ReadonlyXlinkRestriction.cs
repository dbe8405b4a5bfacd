/*
 * Rejects incoming-changes merges that would change a read-only xlink by throwing
 * CmClientException. ContainsReadonlyXlinkChanges looks at read-only xlink conflicts, adds to
 * apply and files modified on source in one result, then recurses into the nested result of each
 * writable xlink conflict.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Client.Commands.Merge;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge.IncomingChanges
{
    internal static class ReadonlyXlinkRestriction
    {
        /// <summary>
        /// A null merge result, or one with no read-only xlink changes, passes silently.
        /// </summary>
        internal static void Check(MergeResult merges)
        {
            if (merges == null)
                return;

            if (!ContainsReadonlyXlinkChanges(merges.ResultConflicts))
                return;

            throw new CmClientException("INCOMING_CHANGES_READONLY_XLINKS_NOT_SUPPORTED");
        }

        private static bool ContainsReadonlyXlinkChanges(MergeTreeResult resultConflicts)
        {
            if (resultConflicts == null)
                return false;

            if (resultConflicts.ReadonlyXlinkConflicts.Count > 0)
                return true;

            foreach (Difference diff in resultConflicts.AddsToApply)
            {
                if (IsReadonlyXlinkDiff(diff))
                    return true;
            }

            // Every element of FilesModifiedOnSource must be a FileConflict here, or the foreach
            // cast throws.
            foreach (FileConflict fileConflict in resultConflicts.FilesModifiedOnSource)
            {
                if (IsReadonlyXlinkDiff(fileConflict.Src))
                    return true;
            }

            foreach (ClientWritableXlinkConflict xlinkConflict
                in resultConflicts.WritableXlinkConflicts)
            {
                if (xlinkConflict.XlinkMergeResult == null ||
                    xlinkConflict.XlinkMergeResult.ResultConflicts == null)
                    continue;

                if (ContainsReadonlyXlinkChanges(xlinkConflict.XlinkMergeResult.ResultConflicts))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only xlink-change diffs whose xlink is not writable match; every other diff type returns
        /// false.
        /// </summary>
        private static bool IsReadonlyXlinkDiff(Difference diff)
        {
            if (!(diff is DiffXlinkChanged))
                return false;

            return !((DiffXlinkChanged)diff).Xlink.Writable;
        }
    }
}
