/*
 * Keeps stored changelists pointing at the right items when copied changes come back with new ids.
 * A static map remembers the id last seen for each path; RemapStoredIds swaps old ids for new ones
 * inside the stored changelist racks and then refreshes the map. The map covers one workspace at a
 * time and is cleared when the workspace path changes. The remap must read the map before
 * UpdatePathToIdMap overwrites it.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.DataStore.ChangeList;

namespace Codice.Client.BaseCommands.Changelist
{
    public static class ChangeListStorageRemapper
    {
        public static void RemapStoredIds(
            WorkspaceInfo wkInfo,
            IList<ChangeInfo> changes,
            ChangeListStorage storage)
        {
            // Resetting first keeps ids remembered for another workspace from being matched
            // against this workspace's paths.
            ResetMapIfWorkspaceChanged(wkInfo);

            // First, remap
            Remap(changes, storage);

            // And then, update the map with the new info we have loaded
            UpdatePathToIdMap(changes);
        }

        static void ResetMapIfWorkspaceChanged(WorkspaceInfo wkInfo)
        {
            if (PathHelper.IsSamePath(mLastKnownWkPath, wkInfo.ClientPath))
                return;

            mLastKnownPathToId.Clear();
            mLastKnownWkPath = wkInfo.ClientPath;
        }

        /// <summary>
        /// Keeps, in input order, only the changes whose types include Copied; these are the only
        /// changes Remap considers.
        /// </summary>
        static List<ChangeInfo> GetCopiedChanges(IList<ChangeInfo> changes)
        {
            List<ChangeInfo> copiedChanges = new List<ChangeInfo>();

            foreach (ChangeInfo change in changes)
            {
                if (!ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.Copied))
                    continue;

                copiedChanges.Add(change);
            }

            return copiedChanges;
        }

        static void Remap(
            IList<ChangeInfo> changes,
            ChangeListStorage storage)
        {
            // If we haven't cached anything yet, we have nothing to remap.
            if (mLastKnownPathToId.Count == 0)
                return;

            List<ChangeInfo> copiedChanges = GetCopiedChanges(changes);
            if (copiedChanges.Count == 0)
                return;

            // Changelists are loaded once, edited in memory and written back only at the end.
            List<ChangeListStoreInfo> storedChangeLists =
                storage.LoadChangelists();

            bool bHasChangedAnyChangeList = false;
            foreach (ChangeInfo copiedChange in copiedChanges)
            {
                long oldId;
                if (!mLastKnownPathToId.TryGetValue(copiedChange.Path, out oldId))
                    continue; // This is a new add in the WK

                // Example: a copied change at /src/a.cs remembered as id 10 now reports id 25. A
                // stored rack for that mount holding [10, 12] becomes [12, 25].
                long newId = ChangeListBuilder.GetIdFromChange(copiedChange);
                List<long> idsToRemap = FindRackToRemap(
                    copiedChange.Mount.Id, newId, oldId, storedChangeLists);

                if (idsToRemap == null)
                    continue;

                // Remove drops the first occurrence of oldId, and the new id is appended at the
                // end.
                idsToRemap.Remove(oldId);
                idsToRemap.Add(newId);
                bHasChangedAnyChangeList = true;
            }

            if (!bHasChangedAnyChangeList)
                return;

            // Once any rack has changed, every loaded changelist is written back, not only the
            // edited ones.
            foreach (ChangeListStoreInfo changeList in storedChangeLists)
                storage.UpdateChangeList(changeList);
        }

        /// <summary>
        /// Adds or overwrites the id for each change that has revision info and a non-empty path;
        /// entries for paths that disappear remain until the workspace changes.
        /// </summary>
        static void UpdatePathToIdMap(IList<ChangeInfo> changes)
        {
            foreach (ChangeInfo change in changes)
            {
                if (change.RevInfo == null)
                    continue;

                if (string.IsNullOrEmpty(change.Path))
                    continue;

                mLastKnownPathToId[change.Path] = ChangeListBuilder.GetIdFromChange(change);
            }
        }

        /// <summary>
        /// Scans every changelist for the rack matching the mount and returns the ids of the last
        /// rack that holds oldId. Returns null when none holds it, or at once when any rack already
        /// holds newId, which skips the remap.
        /// </summary>
        static List<long> FindRackToRemap(
            MountPointId mountId, long newId, long oldId, List<ChangeListStoreInfo> storedChangeLists)
        {
            List<long> result = null;

            foreach (ChangeListStoreInfo changeList in storedChangeLists)
            {
                if (changeList.PerMountPointChanges == null)
                    continue;

                MountPointRack rackToFind = ChangeListBuilder.GetMatchingRack(
                    mountId, changeList.PerMountPointChanges);

                if (rackToFind == null || rackToFind.Ids == null)
                    continue;

                if (rackToFind.Ids.Contains(newId))
                    return null;

                if (rackToFind.Ids.Contains(oldId))
                    result = rackToFind.Ids;
            }

            return result;
        }

        /// <summary>
        /// Static, so it lasts between calls and is shared by every caller in the process. Keys use
        /// the dictionary's default ordinal, case-sensitive string comparison.
        /// </summary>
        static readonly Dictionary<string, long> mLastKnownPathToId =
            new Dictionary<string, long>();

        static string mLastKnownWkPath;
    }
}
