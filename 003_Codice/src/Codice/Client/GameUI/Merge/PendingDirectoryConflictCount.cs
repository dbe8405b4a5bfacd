/*
 * Counts unsolved directory conflicts, recursively adding those inside resolved writable xlink
 * conflicts; an unresolved writable xlink adds nothing here, and a null result or conflict tree
 * counts as zero.
 */
using Codice.Client.Commands.Merge;
using Codice.CM.Common;

namespace Codice.Client.GameUI.Merge
{
    public static class PendingDirectoryConflictCount
    {
        public static int Get(MergeResult merges)
        {
            if (merges == null || merges.ResultConflicts == null)
                return 0;

            int count = merges.ResultConflicts.GetUnsolvedDirectoryConflicts().Count;

            foreach (ClientWritableXlinkConflict xlinkConflict in
                     merges.ResultConflicts.WritableXlinkConflicts)
            {
                if (!xlinkConflict.IsResolved())
                    continue;

                count += Get(xlinkConflict.XlinkMergeResult);
            }

            return count;
        }
    }
}
