/*
 * Totals every conflict in a merge: non-xlink directory, readonly xlink and file conflicts, plus
 * writable xlink conflicts. An unresolved writable xlink counts 1; a resolved one is replaced by
 * its nested total. For example, 2 + 1 + 3 plus one unresolved writable xlink gives 7.
 */
using Codice.Client.Commands.Merge;
using Codice.CM.Common;

namespace Codice.Client.GameUI.Merge
{
    public static class TotalConflictCount
    {
        public static int Get(MergeResult merges)
        {
            if (merges == null || merges.ResultConflicts == null)
                return 0;

            int count = merges.ResultConflicts.GetAllDirectoryConflictsWithoutXlinkConflicts().Count +
                merges.ResultConflicts.ReadonlyXlinkConflicts.Count +
                merges.ResultConflicts.FileConflicts.Count;

            foreach (ClientWritableXlinkConflict xlinkConflict in
                     merges.ResultConflicts.WritableXlinkConflicts)
            {
                count += xlinkConflict.IsResolved() ? Get(xlinkConflict.XlinkMergeResult) : 1;
            }

            return count;
        }
    }
}
