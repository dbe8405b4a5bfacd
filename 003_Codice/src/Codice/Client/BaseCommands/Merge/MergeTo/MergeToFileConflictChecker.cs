/*
 * Reports whether every merge-to file conflict has a recorded result, for one mount and
 * recursively for each writable xlink beneath it. A null merge result or null conflicts counts as
 * resolved. It returns false when a destination item has no result for this mount, or when an
 * xlink conflict is itself unresolved or has no merge source.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.Client.Commands.Merge;

namespace Codice.Client.BaseCommands.Merge.MergeTo
{
    public static class MergeToFileConflictChecker
    {
        public static bool AreMergeToFileConflictsResolved(
            MergeResult mergeResult,
            MountPointId mountId,
            MergeSolvedFileConflicts solvedFileConflicts)
        {
            if (mergeResult == null || mergeResult.ResultConflicts == null)
                return true;

            foreach (FileConflict fileConflict in mergeResult.ResultConflicts.FileConflicts)
            {
                if (!solvedFileConflicts.IsResolved(mountId, fileConflict.Dst.RevInfo.ItemId))
                    return false;
            }

            foreach (ClientWritableXlinkConflict conflict in
                     mergeResult.ResultConflicts.WritableXlinkConflicts)
            {
                if (!conflict.IsResolved() || conflict.XlinkMergeSource == null)
                    return false;

                // The nested mount id is built from the xlink conflict and the parent mount id, so
                // results are checked under that xlink's own key.
                if (!AreMergeToFileConflictsResolved(
                        conflict.XlinkMergeResult,
                        XlinkMountPointBuilder.BuildXlinkMountPointId(conflict, mountId),
                        solvedFileConflicts))
                    return false;
            }

            return true;
        }
    }
}
