/*
 * Folds stored pending file conflicts into a list of newly found file conflicts, matching the two
 * by destination item id.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Merge.IncomingChanges
{
    class CombinePendingFileConflicts
    {
        internal static void CombineFileConflict(
            List<FileConflict> pendingConflicts,
            MergeConflictArray newConflicts)
        {
            // Dictionary.Add throws if two pending conflicts share a destination item id.
            Dictionary<object, FileConflict> pendingByDst = new Dictionary<object, FileConflict>();
            foreach (FileConflict conflict in pendingConflicts)
                pendingByDst.Add(conflict.GetDstItemId(), conflict);

            for (int i = 0; i < newConflicts.Count; i++)
            {
                FileConflict newConflict = (FileConflict)newConflicts[i];

                FileConflict pending;
                if (!pendingByDst.TryGetValue(newConflict.GetDstItemId(), out pending))
                    continue;

                // A match keeps the new conflict's source fields and destination but takes the
                // base from the pending conflict. For pending {A, B} and new {A, C}, the list ends
                // as {merged A, C, B}.
                FileConflict mergedFileConflict = new FileConflict(
                    new DiffChanged(
                        newConflict.Src.RevInfo,
                        newConflict.Src.ItemFSProtection,
                        newConflict.Src.Path,
                        newConflict.Src.ParentItemId,
                        newConflict.Src.Status,
                        pending.Base,
                        newConflict.Src.ItemFSProtection),
                    newConflict.Dst);

                newConflicts[i] = mergedFileConflict;

                // Removed so the matched pending conflict is not appended again below and cannot
                // match a later new conflict.
                pendingByDst.Remove(pending.GetDstItemId());
            }

            foreach (FileConflict pendingConflict in pendingByDst.Values)
                newConflicts.Add(pendingConflict);
        }
    }
}
