/*
 * Counts resolved directory conflicts. These are the resolved non-xlink directory conflicts plus
 * the resolved readonly xlink conflicts. It then adds the count from the nested result of every
 * writable xlink conflict, resolved or not, since a null nested result or tree yields zero.
 */
using System.Collections;

using Codice.Client.Commands.Merge;
using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.Client.GameUI.Merge
{
    public static class SolvedDirectoryConflictCount
    {
        public static int Get(MergeResult merges)
        {
            if (merges == null || merges.ResultConflicts == null)
                return 0;

            int count = GetResolvedConflictCount(merges.ResultConflicts.GetAllDirectoryConflictsWithoutXlinkConflicts()) +
                        GetResolvedConflictCount(merges.ResultConflicts.ReadonlyXlinkConflicts);

            foreach (ClientWritableXlinkConflict xlinkConflict in
                     merges.ResultConflicts.WritableXlinkConflicts)
            {
                count += Get(xlinkConflict.XlinkMergeResult);
            }

            return count;
        }

        /// <summary>
        /// Counts the entries whose IsResolved is true; each entry is cast to DirectoryConflict by
        /// the foreach.
        /// </summary>
        static int GetResolvedConflictCount(IList conflicts)
        {
            int count = 0;

            foreach (DirectoryConflict conflict in conflicts)
            {
                if (!conflict.IsResolved())
                    continue;

                count++;
            }

            return count;
        }
    }
}
