/*
 * Imports a list of foreign changesets into a local branch one at a time, turning each into a
 * local checkin. The parent of each checkin is the local equivalent of its foreign parent, or the
 * changeset created just before it when that parent is unknown. Pull drives the loop and the
 * status phase. For each changeset, PullChangeSet runs PullCommit to apply the changes to a
 * working tree, fetch and upload file data, check in and refresh the tree. It then runs
 * MapChangeset to record the foreign-to-local pair, and PostPullOperations. The id of each created
 * changeset flows back into the loop as the fallback parent for the next one.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Import;
using static Codice.Client.BaseCommands.Import.Commit;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.BaseCommands.Triggers;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Foreign;
using Codice.Utils;

using Codice;

namespace Codice.Client.BaseCommands.Sync
{
    public class BranchChangesetPuller
    {
        /// <summary>
        /// Latest foreign-to-local pair recorded by MapChangeset; it stays null until a changeset
        /// has been mapped, so GetLastPulled returns null when nothing was imported.
        /// </summary>
        ForeignCsetEquivalence mLastPulled = null;
        readonly IForeignPuller mPuller = null;
        readonly StatusContainer mStatusContainer = null;
        readonly SyncStorage mSyncStorage = null;
        readonly RepositoryInfo mRepInfo = null;
        readonly IItemHandler mItemHandler = null;
        readonly CheckinImporter mCheckinImporter = null;
        readonly HashAlgorithmType mHashAlgorithmType;
        readonly ImportTreeOperations mTreeOps = null;
        readonly TreeLoader mTreeLoader = null;
        readonly BranchInfo mLocalBranchInfo = null;
        readonly LastSyncUpdater mLastSyncUpdater = null;
        readonly CancellationToken mCancelToken = null;

        internal BranchChangesetPuller(
            RepositoryInfo repInfo,
            BranchInfo localBranchInfo,
            IForeignPuller puller,
            SyncStorage storage,
            StatusContainer status,
            LastSyncUpdater lastSyncUpdater,
            CancellationToken cancelToken)
        {
            mPuller = puller;
            mStatusContainer = status;
            mSyncStorage = storage;
            mRepInfo = repInfo;
            // The item handler, repository handler and hash algorithm all come from the
            // repository's server; the hash type is reused by every upload in PullForeignData.
            mItemHandler = CmConnection.Get().GetItemHandler(mRepInfo.Server);

            IRepositoryHandler repHandler = CmConnection.Get().GetRepositoryHandler(mRepInfo.Server);
            mHashAlgorithmType = GetRepositoryHashingAlgorithmWithFallback.Get(repHandler, mRepInfo.Id);
            mCheckinImporter = new CheckinImporter(repInfo, mItemHandler, repHandler);
            mTreeOps = new ImportTreeOperations();
            mTreeLoader = new TreeLoader(new TreeLoaderOperations(mRepInfo));
            mLocalBranchInfo = localBranchInfo;
            mLastSyncUpdater = lastSyncUpdater;
            mCancelToken = cancelToken;
        }

        internal ForeignCsetEquivalence GetLastPulled()
        {
            return mLastPulled;
        }

        /// <summary>
        /// lastParent is the local changeset to use as parent when a foreign parent is invalid or
        /// unmapped; after each import it is replaced by the changeset just created.
        /// </summary>
        public void Pull(long lastParent, List<ForeignChangeset> foreignCsetsToPull)
        {
            IDataPuller dataPuller = DataPullerFactory.Get().GetDataPuller(mPuller);
            try
            {
                SyncPhase phase = new SyncPhase(PhaseIdentifier.Importing, foreignCsetsToPull.Count);
                mStatusContainer.Push(phase);
                dataPuller.Initialize(foreignCsetsToPull);

                for (int i = 0; i < foreignCsetsToPull.Count; i++)
                {
                    // Cancellation is checked only between changesets, so one already started is
                    // fully checked in and mapped; after the break the phase is still marked
                    // completed.
                    if (mCancelToken.IsCanceled())
                    {
                        break;
                    }
                    // Status is one-based: the first of 10 changesets reports 1.
                    phase.SetCurrentStatus(i + 1);
                    lastParent = PullChangeSet(i, foreignCsetsToPull[i], dataPuller, lastParent);
                }
                phase.SetAsCompletedWithDiscarded(0);
            }
            finally
            {
                // Runs even when an import throws, so the timing gathered so far is still printed.
                SyncTimer.Get().Print();
            }
        }

        CheckInResult PullCommit(ForeignChangeset c, IDataPuller dataPuller, long lastParent)
        {
            long parent = GetParent(c, lastParent);
            // The converted foreign changes are applied to a tree loaded from the resolved parent,
            // so they are relative to that parent.
            ServerTree workingTree = new ServerTree(mTreeLoader.GetWorkingTree(parent));
            ChangeApplier changesApplier = new SyncChangeApplier(mTreeOps, workingTree, mTreeLoader);
            int initialTime = System.Environment.TickCount;
            List<Change> changes = ForeignChangesConverter.ConvertForeignToPlasticChanges(c.Changes);
            changesApplier.ApplyChanges(changes, c.Revision.ToString());
            SyncTimer.Get().UpdateTimer(SyncTimer.SyncTimerTypes.ApplyChanges, initialTime);

            // Upload receives the same tree operations whose internal changes tree the checkin
            // below reads, so the data must be uploaded before the checkin.
            PullForeignData(c, changes, dataPuller);

            initialTime = System.Environment.TickCount;
            CheckinSource source = new CheckinSource();
            source.comment = c.Comment;
            source.parentCset = parent;
            source.utcTimeTicks = (ulong)c.UtcTicks;
            // No merge links are sent, so each foreign changeset becomes a checkin with a single
            // parent.
            source.pendingMergeLinks = new SerializedPendingMergeLinks(new PendingMergeLink[] { });
            ImportFillCheckinDataFields.Fill(mTreeOps.GetInternalChangesTree());
            // The checkin goes to the local branch given to the constructor, carrying the foreign
            // author and revision text.
            CheckInResult ciResult = mCheckinImporter.PerformCheckin(source, mTreeOps.GetInternalChangesTree(),
                c.Revision.ToString(), mLocalBranchInfo.Id, c.Author);
            SyncTimer.Get().UpdateTimer(SyncTimer.SyncTimerTypes.CheckInChanges, initialTime);

            TreeNode newTree = ciResult.Tree;

            initialTime = System.Environment.TickCount;
            // Moves the working tree to the tree produced by the checkin.
            ImportUpdateTree.Update(workingTree, newTree, mTreeLoader);
            SyncTimer.Get().UpdateTimer(SyncTimer.SyncTimerTypes.UpdateTree, initialTime);
            return ciResult;
        }

        void MapChangeset(ForeignChangeset c, CheckInResult ciResult)
        {
            int initialTime = System.Environment.TickCount;
            // Order: the in-memory pair first, then the stored mapping that GetParent reads for
            // later changesets, then the last-sync record.
            mLastPulled = new ForeignCsetEquivalence(c.Revision, ciResult.CreatedChangesetId);
            mSyncStorage.SaveChangesetMapping(ciResult.CreatedChangesetId, c.Revision);
            mLastSyncUpdater.SaveLastSync(mLastPulled);
            SyncTimer.Get().UpdateTimer(SyncTimer.SyncTimerTypes.MapChangeset, initialTime);
        }

        void PullForeignData(ForeignChangeset changeset, List<Change> changes, IDataPuller dataPuller)
        {
            try
            {
                // A changeset with no converted changes skips fetching and uploading file data.
                if (changes == null || changes.Count == 0)
                    return;

                List<PulledBlob> pulledBlobs = dataPuller.PullFileChanges(changeset, changes);
                ForeignDataUploader.Upload(mRepInfo, mItemHandler, pulledBlobs, mHashAlgorithmType, mTreeOps);
            }
            finally
            {
                dataPuller.Dispose();
            }
        }

        /// <summary>
        /// Example: a foreign parent 42 mapped to local 17 returns 17; an invalid parent, or one
        /// whose lookup returns -1 because it was never mapped, returns lastParent.
        /// </summary>
        long GetParent(ForeignChangeset c, long lastParent)
        {
            if (c.Parent == ForeignSCM.InvalidRevision)
                return lastParent;
            long found = mSyncStorage.GetChangesetMapping(c.Parent.ToString());
            if (found == -1)
                return lastParent;
            return found;
        }

        void PostPullOperations(RepId repId, ForeignChangeset c, int iteration, IItemHandler itemHandler)
        {
            // Only the first changeset of a pull resets the repository date, using that
            // changeset's UTC ticks.
            if (iteration == 0)
                ResetRepositoryDate.Reset(repId, c.UtcTicks, itemHandler);
            c.Clear();
        }

        /// <summary>
        /// Returns the id of the changeset just created, which Pull passes as lastParent for the
        /// next changeset.
        /// </summary>
        long PullChangeSet(int index, ForeignChangeset changeset, IDataPuller dataPuller, long lastParent)
        {
            int initialTime = System.Environment.TickCount;

            CheckInResult ciResult = null;
            ciResult = PullCommit(changeset, dataPuller, lastParent);
            MapChangeset(changeset, ciResult);

            SyncTimer.Get().UpdateTimer(SyncTimer.SyncTimerTypes.PullCommits, initialTime);
            LogPullCommitTimers.Log(changeset.Revision.ToString());
            PostPullOperations(mRepInfo.Id, changeset, index, mItemHandler);
            return ciResult.CreatedChangesetId;
        }
    }
}
