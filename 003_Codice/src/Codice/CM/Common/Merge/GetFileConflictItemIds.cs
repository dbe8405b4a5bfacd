/*
 * Collects the destination item id of each file conflict, in the same order, into a list sized to
 * the input.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Merge
{
    public static class GetFileConflictItemIds
    {
        public static List<object> FromConflicts(List<FileConflict> conflicts)
        {
            List<object> result = new List<object>(conflicts.Count);
            foreach (FileConflict conflict in conflicts)
                result.Add(conflict.GetDstItemId());
            return result;
        }
    }
}
