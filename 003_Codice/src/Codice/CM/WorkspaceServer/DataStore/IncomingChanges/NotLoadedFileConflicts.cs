/*
 * Prunes stored incoming-change file conflicts in place, keeping only conflicts whose items are
 * loaded in the workspace, and reports whether anything was removed. A mount entry is dropped when
 * the tree handler returns null for it or when none of its conflicts remain.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Client.Commands;
using Codice.Client.Commands.Merge;

namespace Codice.CM.WorkspaceServer.DataStore.IncomingChanges
{
    public class NotLoadedFileConflicts
    {
        public static bool Filter(
            WorkspaceInfo wkInfo,
            List<FileConflictsPerMount> allConflicts,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            bool hasBeenFiltered = false;

            // Both loops run backwards so that RemoveAt never shifts an index that is still to be
            // visited.
            for (int i = allConflicts.Count - 1; i >= 0; i--)
            {
                List<FileConflict> conflicts = allConflicts[i].FileConflicts;

                List<object> itemIds = GetFileConflictItemIds.FromConflicts(conflicts);

                List<bool> itemsLoaded = wkTreeHandler.AreItemsLoadedOnMountId(
                    wkInfo, allConflicts[i].MountId, itemIds);

                if (itemsLoaded == null)
                {
                    allConflicts.RemoveAt(i);
                    hasBeenFiltered = true;
                    continue;
                }

                for (int j = conflicts.Count-1; j >= 0; j--)
                {
                    // itemsLoaded is read by position, so it must line up one-to-one with
                    // conflicts in the order they were passed in.
                    if (itemsLoaded[j])
                        continue;

                    hasBeenFiltered = true;
                    conflicts.RemoveAt(j);
                }

                if (conflicts.Count == 0)
                {
                    allConflicts.RemoveAt(i);
                    hasBeenFiltered = true;
                    continue;
                }
            }

            return hasBeenFiltered;
        }
    }
}
