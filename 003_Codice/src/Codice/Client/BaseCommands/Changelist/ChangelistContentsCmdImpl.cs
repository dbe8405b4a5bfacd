/*
 * Moves workspace changes into and out of stored user-defined change lists. Path-based calls run a
 * workspace status over all controlled changes and keep those whose path, or old path for a move,
 * was named. They group the ids by mount with ChangeListBuilder.AddToMountPointChanges, so stored
 * ids match what the builder looks up. Adding first strips those ids from every stored list, so a
 * change leaves whatever list held it, and then appends them to the target; naming "Default" only
 * strips them. Every edited list is written back with UpdateChangeList.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.WorkspaceServer.DataStore.ChangeList;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Changelist
{
    public class ChangelistContentsCmdImpl : CmdImpl
    {
        public ChangelistContentsCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
            // Used only to list the workspace's controlled changes, and built with no notifier.
            mStatusCmd = new WorkspaceStatusCmdImpl(null);
        }

        public void AddToUserDefinedChangelist(
            WorkspaceInfo wkInfo, string clistName,
            List<string> paths, bool bProcessSymlinks)
        {
            ChangeListStorage storage = ChangeListStorage.CreateFromWorkspace(wkInfo);

            ChangeListStoreInfo clist = null;

            // "Default" is not a stored list, so it is neither loaded nor type-checked; the rack
            // overload treats it as removal only.
            if (!IsDefaultChangelist(clistName))
            {
                clist = storage.LoadChangeListFromName(clistName);

                // Only user-defined lists accept changes; merge and other built-in lists throw.
                if (!IsUserEditable(clist))
                    throw new CmClientException("CHANGELIST_ADDTO_BUILTINMERGE_EX", clist.ChangeListInfo.Name);
            }

            IList<ChangeInfo> changes = GetControlledChangesInPaths(wkInfo, paths, bProcessSymlinks);

            // When no controlled change matches, nothing is written to storage.
            if (changes.Count == 0)
                return;

            AddToUserDefinedChangelist(
                wkInfo, clistName, GetPerMountPointChanges(changes));
        }

        public void AddToUserDefinedChangelist(
            WorkspaceInfo wkInfo, string clistName,
            List<MountPointRack> perMountPointChanges)
        {
            ChangeListStorage storage = ChangeListStorage.CreateFromWorkspace(wkInfo);

            List<ChangeListStoreInfo> changeListStoreInfos = storage.LoadChangelists();

            // Every stored list, the target included, loses the ids and is saved even when nothing
            // changed, so a change moved to a new list leaves its old one.
            foreach (ChangeListStoreInfo changeListStoreInfo in changeListStoreInfos)
            {
                DeleteChangesFromChangelist(changeListStoreInfo, perMountPointChanges);

                storage.UpdateChangeList(changeListStoreInfo);
            }

            // Moving to the default list is just the removal above.
            if (IsDefaultChangelist(clistName))
                return;

            // Loaded after the removals have been saved, then given the ids.
            ChangeListStoreInfo dstChangelist = storage.LoadChangeListFromName(clistName);

            AddChangesToChangelist(dstChangelist, perMountPointChanges);

            storage.UpdateChangeList(dstChangelist);
        }

        public void DeleteFromUserDefinedChangelist(
            WorkspaceInfo wkInfo, string clistName,
            List<string> paths, bool bProcessSymlinks)
        {
            ChangeListStorage storage = ChangeListStorage.CreateFromWorkspace(wkInfo);

            ChangeListStoreInfo dstChangelist = storage.LoadChangeListFromName(clistName);

            // Built-in lists cannot lose changes through this call.
            if (dstChangelist.ChangeListInfo.Type != ChangeListType.UserDefined)
                throw new CmClientException(
                    "CHANGELIST_DELETEFROM_BUILTIN_EX", dstChangelist.ChangeListInfo.Name);

            DeletePathsFromChangelist(
                wkInfo, dstChangelist, paths, bProcessSymlinks);

            storage.UpdateChangeList(dstChangelist);
        }

        internal void DeleteFromUserDefinedChangelist(
            WorkspaceInfo wkInfo, string clistName,
            List<MountPointRack> mpChanges)
        {
            ChangeListStorage storage = ChangeListStorage.CreateFromWorkspace(wkInfo);

            ChangeListStoreInfo dstChangelist = storage.LoadChangeListFromName(clistName);

            if (dstChangelist.ChangeListInfo.Type != ChangeListType.UserDefined)
                throw new CmClientException(
                    "CHANGELIST_DELETEFROM_BUILTIN_EX", dstChangelist.ChangeListInfo.Name);

            DeleteChangesFromChangelist(dstChangelist, mpChanges);

            storage.UpdateChangeList(dstChangelist);
        }

        /// <summary>
        /// An empty target takes the incoming racks as they are; otherwise racks for new mounts are
        /// appended and racks for known mounts are merged id by id.
        /// </summary>
        void AddChangesToChangelist(
            ChangeListStoreInfo toAddTo,
            List<MountPointRack> perMountPointChangesToAdd)
        {
            if (IsEmptyChangelist(toAddTo))
            {
                // The incoming list is assigned, not copied.
                toAddTo.PerMountPointChanges = perMountPointChangesToAdd;
                return;
            }

            foreach (MountPointRack mpRack in perMountPointChangesToAdd)
            {
                MountPointRack existentRack = ChangeListBuilder.GetMatchingRack(
                    mpRack.MountId, toAddTo.PerMountPointChanges);

                if (existentRack == null)
                {
                    toAddTo.PerMountPointChanges.Add(mpRack);
                    continue;
                }

                MergeMountPointRacks(existentRack, mpRack);
            }
        }

        void MergeMountPointRacks(
            MountPointRack existent, MountPointRack toBeAdded)
        {
            // The dictionaries serve as sets: existentMap for lookups and toBeAddedMap to collapse
            // repeated incoming ids, so incoming {5, 5, 7} with neither already present adds 5 and
            // 7 once each.
            Dictionary<long, object> existentMap = new Dictionary<long, Object>();

            foreach (long id in existent.Ids)
                existentMap[id] = null;

            Dictionary<long, object> toBeAddedMap = new Dictionary<long, object>();

            foreach (long id in toBeAdded.Ids)
            {
                if (existentMap.ContainsKey(id))
                    return;

                toBeAddedMap[id] = null;
            }

            existent.Ids.AddRange(toBeAddedMap.Keys);
        }

        void DeletePathsFromChangelist(
            WorkspaceInfo wkInfo,
            ChangeListStoreInfo changelist,
            List<string> paths,
            bool bProcessSymlinks)
        {
            // Checked before the status run, so an empty list or path set costs no workspace scan.
            if (IsEmptyChangelist(changelist))
                return;

            if (paths.Count == 0)
                return;

            IList<ChangeInfo> changes = GetControlledChangesInPaths(
                wkInfo, paths, bProcessSymlinks);

            DeleteChangesFromChangelist(
                changelist, GetPerMountPointChanges(changes));
        }

        void DeleteChangesFromChangelist(
            ChangeListStoreInfo changelist,
            List<MountPointRack> perMountPointChangesToDelete)
        {
            if (IsEmptyChangelist(changelist))
                return;

            if (perMountPointChangesToDelete.Count == 0)
                return;

            foreach (MountPointRack mountPointRack in perMountPointChangesToDelete)
            {
                MountPointRack matchingRack = ChangeListBuilder.GetMatchingRack(
                    mountPointRack.MountId, changelist.PerMountPointChanges);

                if (matchingRack == null)
                    continue;

                // List.Remove drops only the first occurrence of each id, and a rack left with no
                // ids stays in place; IsEmptyChangelist counts such racks as empty.
                foreach (long id in mountPointRack.Ids)
                    matchingRack.Ids.Remove(id);
            }
        }

        /// <summary>
        /// Same grouping the builder uses when storing a list, so stored ids line up with later
        /// matching.
        /// </summary>
        List<MountPointRack> GetPerMountPointChanges(
            IList<ChangeInfo> changes)
        {
            List<MountPointRack> result = new List<MountPointRack>();

            foreach(ChangeInfo change in changes)
                ChangeListBuilder.AddToMountPointChanges(change, result);

            return result;
        }

        IList<ChangeInfo> GetControlledChangesInPaths(
            WorkspaceInfo wkInfo,
            List<string> paths,
            bool bProcessSymlinks)
        {
            // All controlled changes are requested because filtering by path happens afterwards in
            // SelectChanges.
            WorkspaceStatusOptions options =
                WorkspaceStatusOptions.FindAllControlledChanges;

            if (bProcessSymlinks)
                options = options | WorkspaceStatusOptions.ProcessSymlinks;

            WorkspaceStatusResult result = mStatusCmd.GetChanges(wkInfo, options, null);

            return SelectChanges(result.Changes, paths);
        }

        static List<ChangeInfo> SelectChanges(
            List<ChangeInfo> wkChanges, List<string> paths)
        {
            // Keys compare with the platform path comparer, and a moved change is also filed under
            // its old path so either path selects it. Matching is exact: naming a directory
            // selects only a change at that path, not the ones under it.
            var changesByPath = new Dictionary<string, List<ChangeInfo>>(
                PathHelper.GetPathComparer());

            foreach (ChangeInfo change in wkChanges)
            {
                AddChangeInfoByPath(change.Path, change, changesByPath);

                if (ChangeTypesClassifier.IsInMovedCategory(change.ChangeTypes))
                    AddChangeInfoByPath(change.OldPath, change, changesByPath);
            }

            List<ChangeInfo> result = new List<ChangeInfo>();

            // A change can be returned twice, for example when both the old and new path of a move
            // are named.
            foreach(string path in paths)
            {
                List<ChangeInfo> changesToImport;

                if (changesByPath.TryGetValue(path, out changesToImport))
                    result.AddRange(changesToImport);
            }

            return result;
        }

        static void AddChangeInfoByPath(
            string path,
            ChangeInfo changeInfo,
            Dictionary<string, List<ChangeInfo>> dict)
        {
            List<ChangeInfo> changesFound;

            if (dict.TryGetValue(path, out changesFound))
            {
                changesFound.Add(changeInfo);
                return;
            }

            changesFound = new List<ChangeInfo>();
            changesFound.Add(changeInfo);

            dict.Add(path, changesFound);
        }

        bool IsDefaultChangelist(string clistName)
        {
            // Ordinal and case-insensitive, so "default" and "DEFAULT" also mean the default list.
            return clistName.Equals(
                "Default", StringComparison.OrdinalIgnoreCase);
        }

        bool IsEmptyChangelist(
            ChangeListStoreInfo toDeleteFrom)
        {
            // A list is empty when it has no racks, or when every rack is null or holds no ids.
            if (toDeleteFrom.PerMountPointChanges == null ||
                toDeleteFrom.PerMountPointChanges.Count == 0)
            {
                return true;
            }

            foreach(MountPointRack mp in toDeleteFrom.PerMountPointChanges)
            {
                if (mp != null && mp.Ids.Count > 0)
                    return false;
            }

            return true;
        }

        bool IsUserEditable(ChangeListStoreInfo clist)
        {
            return clist.ChangeListInfo.Type == ChangeListType.UserDefined;
        }

        readonly WorkspaceStatusCmdImpl mStatusCmd;
    }
}
