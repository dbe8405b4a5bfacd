/*
 * Decides, for each pairing of a local branch with a remote reference, whether it needs a pull or
 * a push, is up to date, or is blocked by a conflict, multiple heads, a tag mapping, a deleted
 * remote or an exclusion. GetBranchStatus dispatches on which side of the pair is missing. The
 * helpers consult the SyncStorage revision mappings and the changeset the mapper last saved for
 * each branch, and they may create or save mappings as a side effect. Along the way they collect
 * the heads whose changesets must be pushed and a table from reference name to branch, so
 * GetCsetsToPush and CsetsReference only give results after every map has been checked.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.Common;
using Codice.Foreign;
using Codice.Utils;
using System;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Sync
{
    internal class BranchStatusChecker
    {
        /// <summary>
        /// Reference names whose branch heads were registered during status checks; it is filled
        /// only as a side effect of GetBranchStatus.
        /// </summary>
        internal Dictionary<string, BranchInfo> CsetsReference
        {
            get { return mCsetsReference; }
        }

        internal BranchStatusChecker(
            RepositoryInfo repInfo,
            SyncStorage syncStorage,
            GitBranchReferenceMapper branchReferenceMapper,
            bool bDontCheckMultiHead)
        {
            mRepInfo = repInfo;
            mSyncStorage = syncStorage;
            mbDontCheckMultiHead = bDontCheckMultiHead;

            mBranchReferenceMapper = branchReferenceMapper;
            mExcludedFilter = new ExcludedBranchesFilter(mRepInfo);
            // The item handler is fetched once for the repository server and reused for head and
            // unlinked-changeset queries.
            mItemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
        }

        internal SyncStatus GetBranchStatus(BranchReferenceMap map, string gitMainBranchName)
        {
            // Exclusion wins over every other case, and a map with neither side null goes to the
            // full comparison.
            if (mExcludedFilter.IsExcluded(map))
                return SyncStatus.ExcludedBranch;
            else if (map.Branch == null)
                return GetStatusForNewReference(map.Reference);
            else if (map.Reference == null)
                return GetStatusForNewBranch(map.Branch, gitMainBranchName);
            else
                return GetStatusForExistingBranchAndReference(
                    map.Branch, map.Reference, gitMainBranchName);
        }

        /// <summary>
        /// Returns an empty list until some status check has queued a head; the handler then gets
        /// the queued heads together with the storage's relevant reference changesets.
        /// </summary>
        internal List<ChangesetInfo> GetCsetsToPush(SyncStorage storage)
        {
            if (mHeadsToCheckPush.Count == 0)
                return new List<ChangesetInfo>();

            IList<long> relevantCsets = storage.GetRelevantReferenceChangesets();

            IList<ChangesetInfo> result = mItemHandler.GetUnlinkedFromBaseChangesets(
                mRepInfo.Id, relevantCsets, mHeadsToCheckPush);

            return new List<ChangesetInfo>(result);
        }

        /// <summary>
        /// Remote reference with no local branch: if its revision already maps to a local changeset
        /// (anything but -1), the mapper finds or creates the matching branch and saves the
        /// mapping, so nothing needs pulling.
        /// </summary>
        SyncStatus GetStatusForNewReference(ForeignReference reference)
        {
            long localCset = mSyncStorage.GetChangesetMapping(reference.Revision);

            if (localCset != -1)
            {
                mBranchReferenceMapper.GetBranchReference(reference, localCset);
                return SyncStatus.Nothing;
            }

            return SyncStatus.Pull;
        }

        /// <summary>
        /// Local branch with no remote reference: an empty branch (changeset 0) has nothing to
        /// push. Otherwise a reference name is derived, and only when no push or blocking status
        /// results is the current head saved as that reference's mapping and registered.
        /// </summary>
        SyncStatus GetStatusForNewBranch(
            BranchInfo branch,
            string gitMainBranchName)
        {
            if (branch.Changeset == 0)
                return SyncStatus.Nothing;

            string refName =
                mBranchReferenceMapper.GetReferenceNameFromBranch(
                    branch, gitMainBranchName);

            var status = ProcessNewChangesInBranch(branch, refName);

            if (status != SyncStatus.Nothing)
                return status;

            mBranchReferenceMapper.SaveForeignReferenceInBranch(
                branch.Id, refName, branch.Changeset);

            if (branch.Changeset != 0)
                RegisterNewHeadReference(refName, branch);

            return status;
        }

        /// <summary>
        /// Both sides exist, so the local changeset mapped to the remote revision is compared with
        /// the branch head. Mapped and equal means up to date; mapped but different means local
        /// work on top of it. An unmapped revision means the remote moved: without unsaved local
        /// changes it is a pull, and with them it is a conflict whose head is queued for pushing.
        /// </summary>
        SyncStatus GetStatusForExistingBranchAndReference(
            BranchInfo branch,
            ForeignReference reference,
            string gitMainBranchName)
        {
            // A branch with no changesets cannot have diverged, so the remote side is simply
            // pulled.
            if (branch.Changeset == 0)
                return SyncStatus.Pull;

            long mappedCset = mSyncStorage.GetChangesetMapping(reference.Revision);

            // Runs before the comparison so that the saved branch mapping follows the latest known
            // equivalence.
            RefreshOutOfDateReferenceMapping(
                branch, gitMainBranchName, reference, mappedCset);

            if (mappedCset != -1)
            {
                if (branch.Changeset == mappedCset)
                    return SyncStatus.Nothing;

                return ProcessNewChangesInBranch(branch, reference.Name);
            }

            if (HasMultipleHeads(branch))
                return SyncStatus.MultipleHeads;

            if (!HasChangesetsToPush(branch))
                return SyncStatus.Pull;

            mHeadsToCheckPush.Add(branch.Changeset);

            return SyncStatus.Conflict;
        }

        /// <summary>
        /// The order matters: multiple heads and tag branches block before any push check. A branch
        /// that was mapped before but whose head equals its saved changeset is reported as
        /// RemoteDeleted; when this is reached from GetStatusForNewBranch, the remote has no
        /// reference for that branch.
        /// </summary>
        SyncStatus ProcessNewChangesInBranch(
            BranchInfo branch,
            string refName)
        {
            if (HasMultipleHeads(branch))
                return SyncStatus.MultipleHeads;

            if (mBranchReferenceMapper.IsTagBranch(branch.Id))
            {
                return SyncStatus.TagBranch;
            }

            if (mBranchReferenceMapper.IsAlreadyMapped(branch.Id))
            {
                if (!HasChangesetsToPush(branch))
                    return SyncStatus.RemoteDeleted;
            }

            if (!HasChangesetsToPush(branch))
                return SyncStatus.Nothing;

            mHeadsToCheckPush.Add(branch.Changeset);

            RegisterNewHeadReference(refName, branch);

            return SyncStatus.Push;
        }

        /// <summary>
        /// There are local changes when the head differs from the changeset last saved for the
        /// branch. An unmapped branch loads -1, so it always counts as having changes.
        /// </summary>
        bool HasChangesetsToPush(BranchInfo branch)
        {
            long lastSavedCset =
                mBranchReferenceMapper.LoadForeignReferenceFromBranch(branch.Id);

            return lastSavedCset != branch.Changeset;
        }

        void RegisterNewHeadReference(
            string refName,
            BranchInfo branch)
        {
            // Dictionary.Add throws if the same reference name is registered twice.
            mCsetsReference.Add(refName, branch);
        }

        /// <summary>
        /// Saves mappedCset as the branch's stored changeset when it differs from the saved one.
        /// For example, if 40 is saved and the remote revision now maps to 45, then 45 is saved
        /// under the branch's reference name. It is skipped when the revision has no mapping (-1).
        /// </summary>
        void RefreshOutOfDateReferenceMapping(
            BranchInfo branch,
            string gitMainBranchName,
            ForeignReference reference,
            long mappedCset)
        {
            if (mappedCset == -1)
                return;

            long currentMappedCset =
                mBranchReferenceMapper.LoadForeignReferenceFromBranch(branch.Id);

            if (currentMappedCset == mappedCset)
                return;

            string refName =
                mBranchReferenceMapper.GetReferenceNameFromBranch(
                    branch, gitMainBranchName);

            mBranchReferenceMapper.SaveForeignReferenceInBranch(
                branch.Id, refName, mappedCset);
        }

        /// <summary>
        /// Returns true when a not-merged head other than the branch's own head either has no
        /// remote equivalent or is the changeset last saved for the branch. For heads 10 and 12
        /// with branch head 12, head 10 without a mapping yields true. The constructor flag skips
        /// the check entirely.
        /// </summary>
        bool HasMultipleHeads(BranchInfo brInfo)
        {
            if (mbDontCheckMultiHead)
                return false;

            var headsOnBranch =
                mItemHandler.GetNotMergedHeadsOnBranch(mRepInfo.Id, brInfo.Id);

            // A null list or fewer than two heads means a single line of history.
            if (headsOnBranch == null || headsOnBranch.Count < 2)
                return false;

            long currentMappedCset =
                mBranchReferenceMapper.LoadForeignReferenceFromBranch(brInfo.Id);

            foreach (ChangesetInfo branchHead in headsOnBranch)
            {
                if (branchHead.ChangesetId == brInfo.Changeset)
                    continue;

                string equivalence =
                    mSyncStorage.GetChangesetMapping(branchHead.ChangesetId);

                if (ForeignRevision.IsNullOrEmpty(equivalence))
                    return true;

                if (branchHead.ChangesetId == currentMappedCset)
                    return true;
            }

            return false;
        }

        RepositoryInfo mRepInfo;
        SyncStorage mSyncStorage;
        bool mbDontCheckMultiHead;

        IItemHandler mItemHandler;
        GitBranchReferenceMapper mBranchReferenceMapper;
        ExcludedBranchesFilter mExcludedFilter;

        /// <summary>
        /// Branch head changesets queued for the push query in GetCsetsToPush.
        /// </summary>
        List<long> mHeadsToCheckPush = new List<long>();
        Dictionary<string, BranchInfo> mCsetsReference =
            new Dictionary<string, BranchInfo>();
    }
}
