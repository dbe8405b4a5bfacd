/*
 * Groups a workspace's pending changes into change lists. Stored lists are loaded first, and those
 * that are persistent or new are created empty so they show even with no changes. Each change is
 * then routed by priority: the hidden changes list, the default list for uncontrolled items, one
 * list per pending merge the finder reports, the first stored list whose mount rack holds its id,
 * and finally the default list. Lists made on demand join the same result list that later lookups
 * search, which is then sorted by ChangeListComparer. The default and hidden lists are built once
 * per builder and shared by every call.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.DataStore.ChangeList;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Changelist
{
    public class ChangeListBuilder
    {
        public class Options
        {
            /// <summary>
            /// When true and there is at least one change, the default list is added before
            /// routing, so it shows even if every change lands elsewhere; otherwise it appears only
            /// once some change is routed to it.
            /// </summary>
            public bool IncludeDefaultChangeListWhenEmpty;

            /// <summary>
            /// Shared instance used by the two-argument BuildChangeLists; its flag starts as false.
            /// </summary>
            public static Options Default = new Options();
        }

        /// <summary>
        /// The finder is consulted for every controlled change that is not hidden; the default and
        /// hidden lists made here are reused by every BuildChangeLists call on this instance.
        /// </summary>
        public ChangeListBuilder(IChangedItemsMergesFinder mergesFinder)
        {
            mMergesFinder = mergesFinder;

            mDefaultChangeList = CreateDefaultChangeList();
            mHiddenChangesChangeList = CreateHiddenChangesChangeList();
        }

        public List<ChangeList> BuildChangeLists(
            IList<ChangeInfo> changes,
            ChangeListStorage storage)
        {
            return BuildChangeLists(changes, storage, ChangeListBuilder.Options.Default);
        }

        public List<ChangeList> BuildChangeLists(
            IList<ChangeInfo> changes,
            ChangeListStorage storage,
            ChangeListBuilder.Options options)
        {
            // The stored lists serve twice: to seed the persistent or new lists, and later to
            // match each change to the list that stored its id.
            List<ChangeListStoreInfo> changeListStoreInfos = storage.LoadChangelists();

            List<ChangeList> changeLists = BuildPersistentChangeLists(changeListStoreInfos);

            if (changes.Count > 0 && options.IncludeDefaultChangeListWhenEmpty)
                changeLists.Add(mDefaultChangeList);

            // A change lands in several lists only when it takes part in more than one pending
            // merge; otherwise it lands in exactly one.
            foreach (ChangeInfo change in changes)
            {
                List<ChangeList> changeListsForChange = GetChangeListForChange(
                    change,
                    changeLists,
                    changeListStoreInfos);

                foreach(ChangeList list in changeListsForChange)
                {
                    list.Changes.Add(change);

                    // ChangeList does not override Equals, so this is a reference check: a list
                    // already present is not added again, while one made on demand, such as a
                    // merge list or a non-persistent stored list, is appended here and then found
                    // by the next change that needs it.
                    if (!changeLists.Contains(list))
                        changeLists.Add(list);
                }
            }

            changeLists.Sort(new ChangeListComparer());

            return changeLists;
        }

        /// <summary>
        /// Puts the change's id into the rack for its mount, creating and appending the rack the
        /// first time that mount is seen; ids are appended without a duplicate check.
        /// </summary>
        public static void AddToMountPointChanges(
            ChangeInfo change,
            List<MountPointRack> perMountPointChanges)
        {
            MountPointRack matchingRack = GetMatchingRack(change.Mount.Id, perMountPointChanges);

            if (matchingRack == null)
            {
                matchingRack = new MountPointRack(change.Mount.Id);
                perMountPointChanges.Add(matchingRack);
            }

            matchingRack.Ids.Add(GetIdFromChange(change));
        }

        /// <summary>
        /// Linear scan comparing mount ids with Equals; returns null when no rack matches.
        /// </summary>
        internal static MountPointRack GetMatchingRack(
            MountPointId mountId, List<MountPointRack> perMountPointChanges)
        {
            foreach (MountPointRack rack in perMountPointChanges)
            {
                if (rack.MountId.Equals(mountId))
                {
                    return rack;
                }
            }

            return null;
        }

        /// <summary>
        /// A replaced item takes its id from the replaced revision, any other from the current
        /// revision; the same rule is used when storing and when matching, so both sides agree.
        /// </summary>
        public static long GetIdFromChange(ChangeInfo change)
        {
            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.Replaced))
                return change.ReplacedRevInfo.ItemId;

            return change.RevInfo.ItemId;
        }

        /// <summary>
        /// Converts an in-memory list to its stored form, reusing the same ChangeListInfo and
        /// grouping each change's id by mount.
        /// </summary>
        internal static ChangeListStoreInfo CreateChangeListStorageInfo(ChangeList changeList)
        {
            ChangeListStoreInfo result = new ChangeListStoreInfo();
            result.ChangeListInfo = changeList.ChangeListInfo;
            result.PerMountPointChanges = new List<MountPointRack>();

            foreach (ChangeInfo change in changeList.Changes)
            {
                AddToMountPointChanges(change, result.PerMountPointChanges);
            }

            return result;
        }

        /// <summary>
        /// Builds the lists that show even when empty; they start with no changes, and routing
        /// fills them in later.
        /// </summary>
        static List<ChangeList> BuildPersistentChangeLists(List<ChangeListStoreInfo> changeListStoreInfos)
        {
            List<ChangeList> result = new List<ChangeList>();

            foreach (ChangeListStoreInfo changeListStoreInfo in changeListStoreInfos)
            {
                // A stored list that is neither persistent nor new is skipped here and appears
                // only if some change is matched to it in GetStoredChangeListForChange.
                if (!changeListStoreInfo.ChangeListInfo.IsPersistent && !changeListStoreInfo.IsNew)
                    continue;

                ChangeList changeList = FindOrCreateChangeList(
                    result,
                    changeListStoreInfo.ChangeListInfo);

                result.Add(changeList);
            }

            return result;
        }

        /// <summary>
        /// Collects the pending merges that touch the change, once by its item id and, for an
        /// Xlink, again by its Xlink GUID on the parent mount, without repeating a link.
        /// </summary>
        List<PendingMergeLink> GetInvolvedMerges(ChangeInfo change)
        {
            List<PendingMergeLink> result = new List<PendingMergeLink>();

            FillStandardMerges(change, result);

            FillXLinkMerges(change, result);

            return result;
        }

        void FillStandardMerges(
            ChangeInfo change, List<PendingMergeLink> involvedMerges)
        {
            // Without revision info there is no item id to look merges up by.
            if (change.RevInfo == null)
                return;

            FillMerges(change.Mount.Id, change.RevInfo.ItemId, involvedMerges);
        }

        void FillXLinkMerges(
            ChangeInfo change, List<PendingMergeLink> involvedMerges)
        {
            if (!change.IsXlink)
                return;

            // Xlink merges are keyed by the Xlink's GUID under the parent mount, which is why
            // FillMerges takes the id as object.
            FillMerges(change.XlinkParentMount.Id, change.ClientXLink.GUID, involvedMerges);
        }

        /// <summary>
        /// Asks the finder for merges in which the item was modified, added, deleted or moved; a
        /// null answer means none and is skipped.
        /// </summary>
        void FillMerges(MountPointId mountId,
                        object itemId, List<PendingMergeLink> involvedMerges)
        {
            IList<PendingMergeLink> modifiedItemMerges = mMergesFinder.GetMergesForModifiedItem(
                mountId, itemId);
            if (modifiedItemMerges != null)
                AddPendingMerges(modifiedItemMerges, involvedMerges);

            IList<PendingMergeLink> addedItemMerges = mMergesFinder.GetMergesForAddedItem(
                mountId, itemId);
            if (addedItemMerges != null)
                AddPendingMerges(addedItemMerges, involvedMerges);

            IList<PendingMergeLink> deletedItemMerges = mMergesFinder.GetMergesForDeletedItem(
                mountId, itemId);
            if (deletedItemMerges != null)
                AddPendingMerges(deletedItemMerges, involvedMerges);

            IList<PendingMergeLink> movedItemMerges = mMergesFinder.GetMergesForMovedItem(
                mountId, itemId);
            if (movedItemMerges != null)
                AddPendingMerges(movedItemMerges, involvedMerges);
        }

        void AddPendingMerges(
            IList<PendingMergeLink> mergesToAdd, List<PendingMergeLink> existentMerges)
        {
            // An empty target takes the whole batch without the Contains check, so repeats inside
            // a single batch are kept in that case.
            if (existentMerges.Count == 0)
            {
                existentMerges.AddRange(mergesToAdd);
                return;
            }

            foreach(PendingMergeLink mergeToAdd in mergesToAdd)
            {
                // Contains relies on PendingMergeLink.Equals, so a link returned for two kinds of
                // operation is listed once.
                if (existentMerges.Contains(mergeToAdd))
                    continue;

                existentMerges.Add(mergeToAdd);
            }
        }

        /// <summary>
        /// Routing priority, where the first match wins: hidden, then uncontrolled to default, then
        /// merge lists, then a stored list, then default. For example, a controlled change stored
        /// in a user list that is also part of a pending merge goes only to the merge list, and a
        /// change in two pending merges goes to both merge lists.
        /// </summary>
        List<ChangeList> GetChangeListForChange(
            ChangeInfo change,
            List<ChangeList> createdChangeLists,
            List<ChangeListStoreInfo> changeListStoreInfos)
        {
            List<ChangeList> result = new List<ChangeList>();

            // Tested before the controlled check, so a hidden change never reaches the default or
            // merge lists.
            if (ChangeInfoType.IsHiddenChanged(change))
            {
                result.Add(mHiddenChangesChangeList);
                return result;
            }

            if (!ChangeInfoType.IsControlled(change))
            {
                result.Add(mDefaultChangeList);
                return result;
            }

            List<ChangeList> mergeChangeLists = GetMergeChangeLists(
                change, createdChangeLists);

            if (mergeChangeLists.Count > 0)
            {
                result.AddRange(mergeChangeLists);
                return result;
            }

            ChangeList storedChangeList = GetStoredChangeListForChange(
                change, createdChangeLists, changeListStoreInfos);

            if (storedChangeList != null)
            {
                result.Add(storedChangeList);
                return result;
            }

            result.Add(mDefaultChangeList);
            return result;
        }

        /// <summary>
        /// Gives one list per involved merge, reusing a list in createdChangeLists that has an
        /// equal merge link.
        /// </summary>
        List<ChangeList> GetMergeChangeLists(
            ChangeInfo change, List<ChangeList> createdChangeLists)
        {
            List<PendingMergeLink> involvedMerges = GetInvolvedMerges(change);

            List<ChangeList> result = new List<ChangeList>();

            foreach (PendingMergeLink link in involvedMerges)
            {
                ChangeList clist = FindOrCreateChangeList(createdChangeLists, link);
                result.Add(clist);
            }

            return result;
        }

        /// <summary>
        /// Stored lists are scanned in load order and the first one holding the change wins, so a
        /// change stored in two lists goes only to the earlier one.
        /// </summary>
        static ChangeList GetStoredChangeListForChange(
            ChangeInfo change,
            List<ChangeList> createdChangeLists,
            List<ChangeListStoreInfo> changeListStoreInfos)
        {
            ChangeListInfo winnerChangeListInfo = null;

            foreach (ChangeListStoreInfo changeListStoreInfo in changeListStoreInfos)
            {
                if (BelongsToChangeList(change, changeListStoreInfo))
                {
                    winnerChangeListInfo = changeListStoreInfo.ChangeListInfo;

                    break;
                }
            }

            if (winnerChangeListInfo == null)
                return null;

            return FindOrCreateChangeList(createdChangeLists, winnerChangeListInfo);
        }

        static bool BelongsToChangeList(
            ChangeInfo change,
            ChangeListStoreInfo changeList)
        {
            // Missing racks or ids mean the stored list holds nothing to match.
            if (changeList.PerMountPointChanges == null)
                return false;

            MountPointRack rack = GetMatchingRack(change.Mount.Id, changeList.PerMountPointChanges);

            if (rack == null)
                return false;

            if (rack.Ids == null)
                return false;

            if (rack.Ids.Contains(GetIdFromChange(change)))
                return true;

            // When the current id is absent, ContainsLegacyId also accepts the revision id and,
            // for a checked-out change, the parent revision id.
            return ContainsLegacyId(rack.Ids, change);
        }

        static bool ContainsLegacyId(
            List<long> ids, ChangeInfo change)
        {
            if (change.RevInfo == null)
                return false;

            if (ids.Contains(change.RevInfo.Id))
                return true;

            return ChangeTypesOperator.ContainsAny(
                change.ChangeTypes, ChangeTypes.CheckedOut) &&
                ids.Contains(change.RevInfo.ParentId);
        }

        /// <summary>
        /// Matches by ChangeListInfo.Equals. A new list is returned without being added to
        /// createdChangeLists; BuildChangeLists adds it once a change is placed in it. For example,
        /// with two changes from the same non-persistent stored list, the first creates the list
        /// and it is appended, and the second finds it.
        /// </summary>
        static ChangeList FindOrCreateChangeList(
            List<ChangeList> createdChangeLists,
            ChangeListInfo changeListInfo)
        {
            foreach (ChangeList changeList in createdChangeLists)
            {
                if (changeList.ChangeListInfo.Equals(changeListInfo))
                    return changeList;
            }

            return new ChangeList
            {
                ChangeListInfo = changeListInfo,
                Changes = new List<ChangeInfo>(),
            };
        }

        /// <summary>
        /// Only merge lists carry a MergeLink; for any other list the link is compared against
        /// null.
        /// </summary>
        ChangeList FindOrCreateChangeList(
            List<ChangeList> createdChangeLists,
            PendingMergeLink pendingLink)
        {
            foreach (ChangeList changeList in createdChangeLists)
            {
                if (pendingLink.Equals(changeList.MergeLink))
                    return changeList;
            }

            return CreateMergeChangeList(pendingLink);
        }

        /// <summary>
        /// "Default" is the name that ChangelistContentsCmdImpl, ignoring case, treats as the
        /// default list.
        /// </summary>
        ChangeList CreateDefaultChangeList()
        {
            ChangeList result = new ChangeList();

            result.ChangeListInfo = new ChangeListInfo();
            result.ChangeListInfo.Name = "Default";
            result.ChangeListInfo.Description = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ChangelistDefaultComment);
            result.ChangeListInfo.IsPersistent = false;
            result.ChangeListInfo.Type = ChangeListType.Default;
            result.Changes = new List<ChangeInfo>();

            return result;
        }

        ChangeList CreateHiddenChangesChangeList()
        {
            ChangeList result = new ChangeList();

            result.ChangeListInfo = new ChangeListInfo();
            result.ChangeListInfo.Name = "Hidden changes";
            result.ChangeListInfo.Description = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ChangelistHiddenComment);
            result.ChangeListInfo.IsPersistent = false;
            result.ChangeListInfo.Type = ChangeListType.HiddenChanges;
            result.Changes = new List<ChangeInfo>();

            return result;
        }

        ChangeList CreateMergeChangeList(PendingMergeLink pendingLink)
        {
            ChangeList result = new ChangeList();

            result.ChangeListInfo = new ChangeListInfo();
            // The name comes from a localized template filled with the merge type name and the
            // source changeset id.
            result.ChangeListInfo.Name = string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ChangelistMergeName),
                pendingLink.MergeType.ToString(), pendingLink.SourceChangesetId);
            result.ChangeListInfo.Description = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ChangelistMergeComment);
            result.ChangeListInfo.IsPersistent = false;
            result.ChangeListInfo.Type = ChangeListType.Merge;
            result.MergeLink = pendingLink;
            result.Changes = new List<ChangeInfo>();

            return result;
        }

        /// <summary>
        /// Supplies the pending merges per item for GetInvolvedMerges.
        /// </summary>
        readonly IChangedItemsMergesFinder mMergesFinder;

        readonly ChangeList mDefaultChangeList;
        readonly ChangeList mHiddenChangesChangeList;
    }

}
