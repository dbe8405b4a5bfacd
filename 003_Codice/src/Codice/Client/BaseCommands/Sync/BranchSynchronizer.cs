/*
 * Synchronizes one local branch with its remote counterpart. First it works out which remote
 * changesets to pull and which local ones to push, then runs either Pull or Push. Both sides are
 * measured from the last synchronized changeset pair, which is read from the settings, resolved
 * once and cached in mLastEquiv. Pull and Push hand the work to a puller or pusher, and in a
 * finally block they store the last changeset processed, so even an interrupted run records how
 * far it got. The returned status only reports; choosing Pull or Push is left to the caller.
 */
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    internal class BranchSynchronizer
    {
        internal BranchSynchronizer(
            RepositoryInfo repInfo,
            BranchInfo brInfo,
            SyncStorage storage,
            ICmdNotifier cmdNotifier,
            SyncNotifier notifier,
            StatusContainer status,
            SyncSettings settings,
            CancellationToken cancelToken,
            bool bDontCheckMultiHead)
        {
            mRepInfo = repInfo;
            mLocalBranchInfo = brInfo;
            mSyncStorage = storage;
            mCmdNotifier = cmdNotifier;
            mNotifier = notifier;
            mStatus = status;
            mSettings = settings;
            mCancelToken = cancelToken;
            // A value of -1 means there is no upper bound on the remote revisions to pull.
            mLastRevisionToPull = mSettings.LastRevisionToPull;
            mbDontCheckMultiHead = bDontCheckMultiHead;
        }

        /// <summary>
        /// The remote list is computed before the local one, and the remote list is never null.
        /// Changes on both sides give Conflict. Local-only changes give Push, unless the remote has
        /// revisions newer than the pull limit, in which case BISYNC_MISSING_CHANGES_PULL is thrown
        /// with that limit.
        /// </summary>
        public SyncStatus CalculateChangestsToSynchronize(
            out List<ForeignChangeset> remoteChangesetsToPull,
            out List<ChangesetInfo> localChangesetsToPush)
        {
            remoteChangesetsToPull = GetForeignChangesetsToPull();
            localChangesetsToPush = GetLocalChangesetsToPush();
            bool thereAreRemoteChangesets = remoteChangesetsToPull.Count > 0;
            bool thereAreLocalChangesets = localChangesetsToPush.Count > 0;

            if (thereAreRemoteChangesets && thereAreLocalChangesets)
                return SyncStatus.Conflict;

            if (thereAreLocalChangesets)
            {
                if (AreThereNewerRevisions())
                    throw new CmClientException("BISYNC_MISSING_CHANGES_PULL", mLastRevisionToPull);
                return SyncStatus.Push;
            }

            if (thereAreRemoteChangesets)
                return SyncStatus.Pull;

            return SyncStatus.Nothing;
        }

        /// <summary>
        /// Pulls the given changesets on top of the local changeset from the last sync, or on top
        /// of 0 when there is none.
        /// </summary>
        public void Pull(List<ForeignChangeset> remoteChangesetsToPull)
        {
            LastSyncUpdater syncFileUpdater = new LastSyncUpdater(
                mRepInfo, mLocalBranchInfo, mSettings, mSyncStorage);

            DataPullerFactory.Initialize(mSettings);

            BranchChangesetPuller puller = new BranchChangesetPuller(
                mRepInfo,
                mLocalBranchInfo,
                ForeignFactory.Get().GetForeignPuller(),
                mSyncStorage,
                mStatus,
                syncFileUpdater,
                mCancelToken);

            // The case setting is global, so it is set only for the pull and restored in the
            // finally block.
            Codice.Client.Common.PathHelper.SetCaseInsensitive(
                mSettings.bIsCaseInsensitive);

            try
            {
                puller.Pull(GetParentCset(), remoteChangesetsToPull);
            }
            finally
            {
                // Runs even when the pull throws or is cancelled, so the progress reached so far
                // is saved and reported.
                syncFileUpdater.SaveLastSync(puller.GetLastPulled());
                mNotifier.NotifyStatusSaved(puller.GetLastPulled(), mSettings.Type);

                Codice.Client.Common.PathHelper.ResetCaseInsensitive();
            }
        }

        /// <summary>
        /// Pushes the given local changesets starting from the last synchronized pair; like Pull,
        /// it saves the last pushed changeset in a finally block.
        /// </summary>
        public void Push(List<ChangesetInfo> localChangesetsToPush)
        {
            LastSyncUpdater syncFileUpdater = new LastSyncUpdater(
                mRepInfo, mLocalBranchInfo, mSettings, mSyncStorage);

            ForeignCsetEquivalence lastCsetEquivalence = GetLastCsetEquivalence();

            ChangesetPusher pusher = new ChangesetPusher(
                mRepInfo,
                ForeignFactory.Get().GetForeignPusher(lastCsetEquivalence),
                mSyncStorage,
                mCmdNotifier,
                mStatus,
                syncFileUpdater,
                mCancelToken);

            try
            {
                pusher.Push(localChangesetsToPush);
            }
            finally
            {
                syncFileUpdater.SaveLastSync(pusher.GetLastPushed(lastCsetEquivalence));
                mNotifier.NotifyStatusSaved(pusher.GetLastPushed(lastCsetEquivalence), mSettings.Type);
            }
        }

        bool AreThereNewerRevisions()
        {
            // With no pull limit (-1), nothing can be newer than it; otherwise the remote side is
            // asked.
            if (mLastRevisionToPull == -1)
                return false;

            return ForeignFactory.Get().GetForeignPuller().AreThereNewerRevisions(mLastRevisionToPull);
        }

        /// <summary>
        /// Fetches remote revisions after the last synchronized remote id (0 when there is none),
        /// stopping at mLastRevisionToPull when one is set. Each fetched changeset is logged and
        /// the notifier receives the whole list. A null or empty result returns a new empty list
        /// without notifying.
        /// </summary>
        List<ForeignChangeset> GetForeignChangesetsToPull()
        {
            ForeignCsetEquivalence lastCsetEquivalence = GetLastCsetEquivalence();

            int lastId = 0;
            if (lastCsetEquivalence != null)
                lastId = lastCsetEquivalence.ForeignCset;

            IForeignPuller seidr = ForeignFactory.Get().GetForeignPuller();

            // Start tick for the time recorded under GetForeignChangesets.
            int tick = System.Environment.TickCount;

            List<ForeignChangeset> remoteChangesets = mLastRevisionToPull == -1 ?
                seidr.GetRevisions(lastId, string.Empty) :
                seidr.GetRevisions(lastId, mLastRevisionToPull, string.Empty);

            SyncTimer.Get().UpdateTimer(SyncTimer.SyncTimerTypes.GetForeignChangesets, tick);

            if (remoteChangesets == null || remoteChangesets.Count == 0)
                return new List<ForeignChangeset>();

            foreach (ForeignChangeset remoteChangeset in remoteChangesets)
                ChangesLogger.LogPullChanges(
                    remoteChangeset.Revision.ToString(),
                    remoteChangeset.Comment, remoteChangeset.Changes);

            mNotifier.NotifyLatestSyncRevision(remoteChangesets);
            return remoteChangesets;
        }

        /// <summary>
        /// Returns an empty list when the branch head is already the last synchronized local
        /// changeset; otherwise the searcher collects changesets from the head back to that point.
        /// </summary>
        List<ChangesetInfo> GetLocalChangesetsToPush()
        {
            List<ChangesetInfo> result = new List<ChangesetInfo>();

            ForeignCsetEquivalence lastCsetEquivalence = GetLastCsetEquivalence();

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(mRepInfo.Server);

            ChangesetInfo headCsInfo = GetBranchHead(itemHandler);
            if (!IsSomethingToPush(headCsInfo, lastCsetEquivalence))
            {
                return result;
            }

            result = CalculateChangesetsToPush(headCsInfo, lastCsetEquivalence);
            return result;
        }

        bool IsSomethingToPush(
            ChangesetInfo headCsInfo,
            ForeignCsetEquivalence lastSyncCset)
        {
            // With no previous equivalence, any head counts as something to push.
            if (lastSyncCset == null)
                return true;

            return lastSyncCset.LocalCset != headCsInfo.ChangesetId;
        }

        List<ChangesetInfo> CalculateChangesetsToPush(
            ChangesetInfo headCsInfo,
            ForeignCsetEquivalence lastSyncCset)
        {
            // The auto-linked comment pattern joins the separator and format from the settings.
            // The search stops at the last synchronized local changeset, or at 0 when there is
            // none.
            string autoLinkedComment = mSettings.CommentSeparator
                + mSettings.AutoLinkedCommentFormat;

            ChangesetsToPushSearcher toPushSearcher = new ChangesetsToPushSearcher(
                autoLinkedComment,
                new ChangesetsToPushSearcherProvider(
                    mRepInfo, headCsInfo, lastSyncCset));

            return toPushSearcher.GetChangesetsToPush(
                headCsInfo,
                lastSyncCset == null ? 0 : lastSyncCset.LocalCset);
        }

        /// <summary>
        /// A single not-merged head is the head. With more heads or none, the multi-head check
        /// throws unless disabled. When disabled, the head whose id equals the branch changeset is
        /// chosen, falling back to loading that changeset directly.
        /// </summary>
        ChangesetInfo GetBranchHead(IItemHandler itemHandler)
        {
            IList<ChangesetInfo> mergesBr = itemHandler.GetNotMergedHeadsOnBranch(
                mRepInfo.Id, mLocalBranchInfo.Id);

            if (mergesBr.Count == 1)
                return mergesBr[0];

            if (!mbDontCheckMultiHead)
                throw new CmClientException(
                    "SYNC_BRANCH_WITH_MULTIPLE_HEADS", mLocalBranchInfo.Name);

            foreach (ChangesetInfo mergedCs in mergesBr)
            {
                if (mergedCs.ChangesetId == mLocalBranchInfo.Changeset)
                    return mergedCs;
            }

            return itemHandler.GetChangesetInfo(
                mRepInfo.Id, mLocalBranchInfo.Changeset);
        }

        /// <summary>
        /// Resolved once per instance: later calls return the cached pair, so the notifier hears
        /// about it only once. Null is returned when LastSyncedCset equals Guid.Empty, and a GUID
        /// that resolves to no changeset throws.
        /// </summary>
        ForeignCsetEquivalence GetLastCsetEquivalence()
        {
            if (mLastEquiv != null)
                return mLastEquiv;

            System.Guid lastSyncedCsetGuid = mSettings.LastSyncedCset;

            if (lastSyncedCsetGuid == System.Guid.Empty)
                return null;

            IReplicationHandler repHandler = CmConnection.Get().GetReplicationHandler(
                mRepInfo.Server);

            ChangesetInfo csInfo = repHandler.ResolveChangeset(
                mRepInfo.Id, lastSyncedCsetGuid);

            if (csInfo == null)
                throw new CmException(
                    "BISYNC_CSET_NOT_FOUND_WITH_GUID", lastSyncedCsetGuid);

            // Pairs the foreign changeset id from the settings with the local id that the GUID
            // resolved to.
            mLastEquiv = new ForeignCsetEquivalence(
                mSettings.LastForeignCset, csInfo.ChangesetId);

            mNotifier.NotifyLatestEquivalence(mLastEquiv);

            return mLastEquiv;
        }

        /// <summary>
        /// The local changeset the pull starts from: the last synchronized one, or 0 when there is
        /// none.
        /// </summary>
        long GetParentCset()
        {
            ForeignCsetEquivalence lastCsetEquiv = GetLastCsetEquivalence();

            if (lastCsetEquiv != null)
                return lastCsetEquiv.LocalCset;

            return 0;
        }

        RepositoryInfo mRepInfo;
        BranchInfo mLocalBranchInfo;
        SyncStorage mSyncStorage;
        ICmdNotifier mCmdNotifier;
        SyncNotifier mNotifier;
        StatusContainer mStatus;
        SyncSettings mSettings;
        /// <summary>
        /// Cache for GetLastCsetEquivalence; it stays null while no equivalence is resolved.
        /// </summary>
        ForeignCsetEquivalence mLastEquiv;
        CancellationToken mCancelToken;
        bool mbDontCheckMultiHead;

        int mLastRevisionToPull = -1;
    }
}
