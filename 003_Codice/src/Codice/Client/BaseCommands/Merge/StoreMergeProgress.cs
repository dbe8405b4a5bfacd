/*
 * Tracks a merge on each mount of a workspace in the stored progress record, and hands finished
 * merges to the store of merge links kept for checkin. StartMerge first checks that no other
 * operation blocks the merge, then writes a record holding only the mount and the merge link. The
 * Save methods each read that record, add the item ids or directory conflict codes just handled,
 * and write it back. CheckIsCompleted compares a MergeResult against the record, and CompleteMerge
 * clears the record and stores the link. The two factories differ only in the incoming-changes
 * flag, which changes the blocking checks and what StartMerge does with older progress.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.Client.Commands.Merge;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Merge
{
    public sealed class StoreMergeProgress
    {
        public static StoreMergeProgress BuildForMerge(
            WorkspaceInfo wkInfo,
            IStoreMergeProgress progressDataStore,
            IStoreMergeLinksToCheckin completedDataStore,
            IStoreIncomingChangesProgress incomingChangesProgress)
        {
            // False selects ordinary merge mode: it blocks only on a different merge on the same
            // mount or on running incoming changes.
            return new StoreMergeProgress(wkInfo, progressDataStore, completedDataStore, incomingChangesProgress, false);
        }

        public static StoreMergeProgress BuildForIncomingChanges(
            WorkspaceInfo wkInfo,
            IStoreMergeProgress progressDataStore,
            IStoreMergeLinksToCheckin completedDataStore,
            IStoreIncomingChangesProgress incomingChangesProgress)
        {
            // True selects incoming-changes mode: it blocks on any merge in progress in the
            // workspace or any merge link waiting for checkin on the mount.
            return new StoreMergeProgress(
                wkInfo, progressDataStore, completedDataStore, incomingChangesProgress, true);
        }

        StoreMergeProgress(WorkspaceInfo wkInfo,
            IStoreMergeProgress progressDataStore, IStoreMergeLinksToCheckin completedDataStore,
            IStoreIncomingChangesProgress incomingChangesProgress,
            bool bIsIncomingChanges)
        {
            mWkInfo = wkInfo;
            mStoreMergeProgress = progressDataStore;
            mStoreMergeLinksToCheckin = completedDataStore;
            mIncomingChangesProgress = incomingChangesProgress;
            mbIsIncomingChanges = bIsIncomingChanges;
        }

        /// <summary>
        /// Completes every merge in progress on all mounts, reading them through the given
        /// instance's own workspace; wkInfo is only used for the client path in the exception
        /// thrown when nothing is in progress.
        /// </summary>
        public static void SetMergeInProgressAsCompleted(WorkspaceInfo wkInfo, StoreMergeProgress storeMergeProgress)
        {
            IDictionary<MountPoint, PendingMergeLink> mergesInProgress =
                storeMergeProgress.GetInProgressMergesForTesting();

            if (mergesInProgress == null ||
                mergesInProgress.Count == 0)
            {
                throw new CmClientException("NO_MERGES_IN_PROGRESS", wkInfo.ClientPath);
            }

            foreach (MountPoint mount in mergesInProgress.Keys)
            {
                PendingMergeLink merge;
                // The key comes from enumerating this same dictionary, so a miss only skips that
                // mount rather than failing.
                if (!mergesInProgress.TryGetValue(mount, out merge))
                    continue;

                mLog.InfoFormat(
                    "Set merge in progress as completed. Merge: {0}",
                    MergeLinkLog.Get(mount, merge));

                // Each merge is logged before CompleteMerge clears its mount record and adds its
                // link to the checkin store.
                storeMergeProgress.CompleteMerge(mount, merge);
            }
        }

        public void SaveFileConflicts(MountPoint mount, List<FileConflict> fileConflicts)
        {
            // A null or empty list returns before any read, so no empty record is written.
            if (fileConflicts == null ||
                fileConflicts.Count == 0)
                return;

            // Read-modify-write of the mount record: ids already present are skipped, so saving
            // the same conflicts twice changes nothing.
            MergeProgressInfo info = mStoreMergeProgress.ReadMergeProgress(mWkInfo, mount);

            UpdateFileConflicts(info, fileConflicts);

            mStoreMergeProgress.SaveMergeProgress(mWkInfo, info);
        }

        public void SaveDirectoryConflicts(MountPoint mount, List<DirectoryConflict> dirConflicts)
        {
            if (dirConflicts == null ||
                dirConflicts.Count == 0)
                return;

            MergeProgressInfo info = mStoreMergeProgress.ReadMergeProgress(mWkInfo, mount);

            UpdateDirectoryConflicts(info, dirConflicts);

            mStoreMergeProgress.SaveMergeProgress(mWkInfo, info);
        }

        public void SaveDifferences<T>(MountPoint mount, List<T> differences)
            where T : Difference
        {
            if (differences == null ||
                differences.Count == 0)
                return;

            // The same read, update and save order as the conflict savers, so all three kinds
            // share one record per mount.
            MergeProgressInfo info = mStoreMergeProgress.ReadMergeProgress(mWkInfo, mount);

            UpdateDifferences<T>(info, differences);

            mStoreMergeProgress.SaveMergeProgress(mWkInfo, info);
        }

        /// <summary>
        /// Rebuilds a link from the source's ancestor changeset, source changeset and merge type.
        /// It then compares it with PendingMergeLink.Equals against each completed link of the
        /// mount, and answers false when there are none.
        /// </summary>
        internal bool IsCurrentMergeCompleted(MountPoint mount, MergeSource source)
        {
            PendingMergeLink[] completedMerges = GetCompletedMerges(mount);

            if (completedMerges == null ||
                completedMerges.Length == 0)
                return false;

            PendingMergeLink mergeToSearch = new PendingMergeLink(
                source.ancestorCsetId,
                source.srcCsetId,
                MergeTypeTranslator.GetMergeType(source));

            foreach (PendingMergeLink merge in completedMerges)
            {
                if (mergeToSearch.Equals(merge))
                    return true;
            }

            return false;
        }

        public void StartMerge(MountPoint mount, PendingMergeLink link)
        {
            // Throws before anything is written when another operation blocks this merge.
            CheckOtherOperationInProgress(mount, link);

            PendingMergeLink inProgress = mStoreMergeProgress.GetInProgressMergeLink(mWkInfo, mount);

            // Restarting the same merge returns early, so progress already saved for it is kept.
            if (IsSameMergeInProgress(link, inProgress))
                return;

            if (mbIsIncomingChanges)
            {
                // In incoming mode, the first start also starts incoming-changes tracking; a
                // different earlier merge on the mount has its record cleaned before the new one
                // is written.
                if (inProgress == null)
                    mIncomingChangesProgress.Start(mWkInfo);
                else // clean previous merges
                    mStoreMergeProgress.CleanMount(mWkInfo, mount);
            }

            // The new record gets only the mount and link here; no ids or codes are added, so
            // nothing counts as handled yet.
            MergeProgressInfo progressInfo = new MergeProgressInfo();
            progressInfo.Mount = mount;
            progressInfo.MergeLink = link;

            mStoreMergeProgress.SaveMergeProgress(mWkInfo, progressInfo);
        }

        public bool IsMergeInProgress(MountPoint mount)
        {
            return mStoreMergeProgress.GetInProgressMergeLink(mWkInfo, mount) != null;
        }

        public void CheckOtherOperationInProgress(MountPoint mount, PendingMergeLink currentMerge)
        {
            // In incoming mode currentMerge is ignored, because any merge in progress blocks.
            if (mbIsIncomingChanges)
            {
                // Check any merge in progress
                CheckInProgressForIncomingChanges(mWkInfo, mount);
                return;
            }

            // Merge case:
            PendingMergeLink inProgress = mStoreMergeProgress.GetInProgressMergeLink(mWkInfo, mount);

            CheckInProgressForMerge(currentMerge, inProgress);
        }

        public bool IsCompleted(MountPoint mount, MergeResult merge)
        {
            // True asks for every file conflict to be recorded too.
            return CheckIsCompleted(mount, merge, true);
        }

        public bool IsCompletedExceptForFileConflicts(MountPoint mount, MergeResult merge)
        {
            // Skips only the FileConflicts list; FilesModifiedOnSource is still checked.
            return CheckIsCompleted(mount, merge, false);
        }

        public MergeProgressChecker GetMergeProgressChecker()
        {
            // Each call builds a new checker with its own cache over the same store.
            return new MergeProgressChecker(mWkInfo, mStoreMergeProgress);
        }

        internal PendingMergeLink[] GetCompletedMerges(MountPoint mount)
        {
            List<PendingMergeLink> links = mStoreMergeLinksToCheckin.GetMerges(mWkInfo, mount);
            // A null list stays null, so callers check for both null and empty.
            return links == null ? null : links.ToArray();
        }

        /// <summary>
        /// Clears the progress record first and then stores the link. After this IsMergeInProgress
        /// answers false, and IsCurrentMergeCompleted answers true for a source matching the link.
        /// </summary>
        public void CompleteMerge(MountPoint mount, PendingMergeLink link)
        {
            mStoreMergeProgress.CleanMount(mWkInfo, mount);
            mStoreMergeLinksToCheckin.AddMerge(mWkInfo, mount, link);
        }

        public IDictionary<MountPoint, PendingMergeLink> GetInProgressMergesForTesting()
        {
            return mStoreMergeProgress.GetInProgressMergeLinks(mWkInfo);
        }

        /// <summary>
        /// Every list of the result must be fully recorded, and the first unrecorded entry returns
        /// false. Null or empty lists count as done. For example, two recorded adds and one
        /// unrecorded move return false at the moves check.
        /// </summary>
        bool CheckIsCompleted(MountPoint mount, MergeResult merge, bool bCheckFileConflicts)
        {
            MergeProgressInfo progress = mStoreMergeProgress.ReadMergeProgress(mWkInfo, mount);

            // With no record at all, any non-empty list fails, because each lookup answers false
            // on a null record.
            if (!ContainsDirectoryConflictList(progress, merge.ResultConflicts.GetAllDirectoryConflicts()))
            {
                return false;
            }

            if (bCheckFileConflicts)
            {
                if (!ContainsFileConflictList(progress, merge.ResultConflicts.FileConflicts))
                    return false;
            }

            if (!ContainsFileConflictList(progress, merge.ResultConflicts.FilesModifiedOnSource))
            {
                return false;
            }

            if (!ContainsDifferenceList<DiffChanged>(progress, merge.ResultConflicts.AddsToApply))
            {
                return false;
            }

            if (!ContainsDifferenceList<DiffMoved>(progress, merge.ResultConflicts.MovesToApply))
            {
                return false;
            }

            if (!ContainsDifferenceList<DiffChanged>(progress, merge.ResultConflicts.DeletesToApply))
            {
                return false;
            }

            if (!ContainsDifferenceList<DiffChanged>(progress, merge.ResultConflicts.FSProtectionsToApply))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null or empty list counts as fully recorded.
        /// </summary>
        bool ContainsDirectoryConflictList(MergeProgressInfo progress, IList directoryConflicts)
        {
            if (directoryConflicts == null ||
                directoryConflicts.Count == 0)
                return true;

            foreach (DirectoryConflict dirConflict in directoryConflicts)
            {
                if (!MergeProgressContains.DirectoryConflict(progress, dirConflict))
                    return false;
            }

            return true;
        }

        bool ContainsFileConflictList(MergeProgressInfo progress, MergeConflictArray fileConflicts)
        {
            if (fileConflicts == null ||
                fileConflicts.Count == 0)
                return true;

            // Entries are cast to FileConflict as they are enumerated.
            foreach (FileConflict fileConflict in fileConflicts)
            {
                if (!MergeProgressContains.FileConflict(progress, fileConflict))
                    return false;
            }

            return true;
        }

        bool ContainsDifferenceList<T>(MergeProgressInfo progress, List<T> differencesList)
            where T : Difference
        {
            if (differencesList == null ||
                differencesList.Count == 0)
                return true;

            // Upcast to Difference so the shared item-id lookup can be used for any derived type.
            foreach (T differenceObj in differencesList)
            {
                Difference difference = differenceObj;

                if (!MergeProgressContains.Difference(progress, difference))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Null entries and ids already present are skipped. For example, a record holding {5}
        /// given ids 5 and 7 ends as {5, 7}.
        /// </summary>
        void UpdateDifferences<T>(MergeProgressInfo progress, List<T> differences)
            where T : Difference
        {
            if (differences == null ||
                differences.Count == 0)
                return;

            foreach (T differenceObj in differences)
            {
                Difference difference = differenceObj;

                if (difference == null)
                    continue;

                if (progress.DiffItemIds.Contains(difference.ItemId))
                    continue;
                progress.DiffItemIds.Add(difference.ItemId);
            }
        }

        void UpdateDirectoryConflicts(MergeProgressInfo progress, List<DirectoryConflict> dirConflicts)
        {
            if (dirConflicts == null ||
                dirConflicts.Count == 0)
                return;

            foreach (DirectoryConflict dirConflict in dirConflicts)
            {
                if (dirConflict == null)
                    continue;

                // Uses the same code builder as MergeProgressContains, so saved codes match later
                // lookups.
                string dirConflictCode = PersistentDirectoryCode.Get(dirConflict);

                if (progress.DirectoryConflictCodes.Contains(dirConflictCode))
                    continue;
                progress.DirectoryConflictCodes.Add(dirConflictCode);
            }
        }

        void UpdateFileConflicts(MergeProgressInfo progress, List<FileConflict> fileConflicts)
        {
            if (fileConflicts == null ||
                fileConflicts.Count == 0)
                return;

            foreach (FileConflict fileConflict in fileConflicts)
            {
                if (fileConflict == null)
                    continue;

                // The recorded id is the item id of the source difference.
                if (progress.FileConflictItemIds.Contains(
                        fileConflict.SrcDiff.ItemId))
                    continue;
                progress.FileConflictItemIds.Add(fileConflict.SrcDiff.ItemId);
            }
        }

        /// <summary>
        /// Returns early while incoming changes are already in progress, so a resumed operation is
        /// not blocked. Otherwise it throws when any mount has a merge in progress, naming the type
        /// and source changeset of the first one found. It also throws when this mount has merge
        /// links still waiting for checkin.
        /// </summary>
        void CheckInProgressForIncomingChanges(WorkspaceInfo wkInfo, MountPoint mount)
        {
            if (mIncomingChangesProgress.IsInProgress(mWkInfo))
                return;

            IDictionary<MountPoint, PendingMergeLink> allMerges =
                mStoreMergeProgress.GetInProgressMergeLinks(wkInfo);

            if (allMerges != null &&
                allMerges.Count > 0)
            {
                PendingMergeLink firstMergeFound = GetFirst(allMerges.Values);
                throw new CmClientException("CANNOT_INCOMING_CHANGES_MERGE_IN_PROGRESS",
                    firstMergeFound.MergeType, firstMergeFound.SourceChangesetId);
            }

            List<PendingMergeLink> mergesLinksToCheckin =
                mStoreMergeLinksToCheckin.GetMerges(wkInfo, mount);

            if (mergesLinksToCheckin == null ||
                mergesLinksToCheckin.Count == 0)
                return;

            throw new CmClientException("CANNOT_INCOMING_CHANGES_MERGE_PENDING_TO_CONFIRM");
        }

        /// <summary>
        /// An ordinary merge is blocked while incoming changes are in progress. It is allowed when
        /// the mount has no merge or the same one in progress; any other merge on the mount throws
        /// with its type and source changeset.
        /// </summary>
        void CheckInProgressForMerge(
            PendingMergeLink currentMerge,
            PendingMergeLink inProgress)
        {
            if (mIncomingChangesProgress.IsInProgress(mWkInfo))
                throw new CmClientException("CANNOT_MERGE_INCOMING_CHANGES_IN_PROGRESS");

            if (inProgress == null)
                return;

            if (IsSameMergeInProgress(currentMerge, inProgress))
                return;

            throw new CmClientException(
                "CANNOT_MERGE_MERGE_IN_PROGRESS",
                inProgress.MergeType, inProgress.SourceChangesetId);
        }

        /// <summary>
        /// False when nothing is in progress; otherwise equality is decided by
        /// PendingMergeLink.Equals.
        /// </summary>
        static bool IsSameMergeInProgress(PendingMergeLink currentMerge, PendingMergeLink inProgress)
        {
            if (inProgress == null)
                return false;

            return currentMerge.Equals(inProgress);
        }

        /// <summary>
        /// Returns the first value in enumeration order, or null for an empty collection.
        /// </summary>
        static PendingMergeLink GetFirst(ICollection<PendingMergeLink> mergeLinks)
        {
            foreach (PendingMergeLink merge in mergeLinks)
                return merge;

            return null;
        }

        bool mbIsIncomingChanges;
        IStoreMergeProgress mStoreMergeProgress;
        IStoreMergeLinksToCheckin mStoreMergeLinksToCheckin;
        IStoreIncomingChangesProgress mIncomingChangesProgress;
        WorkspaceInfo mWkInfo;

        /// <summary>
        /// A single static logger named "Merge" shared by all instances.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Merge");
    }
}
