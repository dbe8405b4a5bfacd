/*
 * Replays a list of local changesets onto a foreign repository as one commit each, in the order
 * given. For every changeset, GetChanges diffs it against its ParentId through the item handler
 * fetched at the start of Push. It turns each difference into a foreign change and downloads file
 * contents to disk; the foreign pusher then prepares, checks and commits. Successful commits are
 * stored as changeset mappings and as the last sync point. mLastPushed keeps the latest committed
 * or empty changeset for GetLastPushed. Progress goes to an exporting phase on the shared status
 * container.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Interfaces;
using Codice.Foreign;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    internal class ChangesetPusher
    {
        internal ChangesetPusher(
            RepositoryInfo repInfo,
            IForeignPusher foreignPusher,
            SyncStorage storage, 
            ICmdNotifier cmdNotifier,
            StatusContainer status,
            LastSyncUpdater lastSyncUpdater,
            CancellationToken cancelToken)
        {
            mRepInfo = repInfo;
            mPusher = foreignPusher;
            // The download pool size comes from the client configuration, and this one downloader
            // is reused for every changeset pushed.
            mDownloader = new FileDownloader(
                ClientConfig.Get().GetDownloadPoolSize(),
                false, true, null);
            mCmdNotifier = cmdNotifier;
            mSyncStorage = storage;
            mStatusContainer = status;
            mLastSyncUpdater = lastSyncUpdater;
            mCancelToken = cancelToken;
        }

        internal void Push(IList<ChangesetInfo> changesets)
        {
            // GetChanges and GetDiskFile read this handler, so it must be set here before the
            // loop.
            mItemHandler = CmConnection.Get().GetItemHandler(mRepInfo.Server);

            SyncPhase exportingPhase = new SyncPhase(
                PhaseIdentifier.Exporting, changesets.Count);

            // The phase starts at 1 of changesets.Count before anything is committed.
            int changeCount = 1;
            exportingPhase.SetCurrentStatus(changeCount);

            mStatusContainer.Push(exportingPhase);

            foreach (ChangesetInfo cs in changesets)
            {
                // Cancellation is only checked between changesets, and the phase is still marked
                // completed after the break.
                if (mCancelToken.IsCanceled())
                {
                    break;
                }

                List<ForeignChange> changes = GetChanges(cs);
                ChangesLogger.LogPushChanges(cs, changes);

                // The owner identifier is resolved to a name on the default server to become the
                // commit author.
                string author = UserInfo.Get().
                    GetNameFromSeidOnDefaultServer(cs.Owner);

                PlasticChangeset metadata = new PlasticChangeset(
                    author, cs.Comment, cs.UtcTimeStamp);

                mPusher.PrepareCommit(metadata, changes);

                int committedForeignCset = ForeignSCM.InvalidRevision;
                long csetBeingPushed = cs.ChangesetId;

                // A failed check or an empty commit abandons only this changeset and the loop
                // moves on; any other exception stops the whole push.
                try
                {
                    mPusher.CheckCommit();

                    mLog.Info(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncCheckCommit));

                    committedForeignCset = mPusher.Commit();

                    // The mapping and the last sync are saved right after each commit, so a later
                    // failure still leaves every earlier pushed changeset recorded.
                    mSyncStorage.SaveChangesetMapping(
                        csetBeingPushed, committedForeignCset);

                    mLastPushed = new ForeignCsetEquivalence(
                        committedForeignCset, csetBeingPushed);

                    mLastSyncUpdater.SaveLastSync(mLastPushed);

                    mLog.InfoFormat(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncCommitedForeignChanges),
                        committedForeignCset, csetBeingPushed);

                    exportingPhase.SetCurrentStatus(changeCount++);
                }
                catch (ForeignSCMCommitCheckFailedException ex)
                {
                    mLog.WarnFormat(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncWarnPushingCs),
                        csetBeingPushed, ex.Message, ex.StackTrace);

                    mCmdNotifier.NotifyError(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncCommitCheckFailed));

                    // The changeset is skipped without changing mLastPushed or any stored mapping.
                    mPusher.AbandonCommit();
                }
                catch (ForeignSCMCommitNoChangesException ex)
                {
                    mLog.WarnFormat(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncWarnPushingCs),
                       csetBeingPushed, ex.Message, ex.StackTrace);

                    mCmdNotifier.NotifyMessage(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncNothingToCommit));

                    mPusher.AbandonCommit();

                    // Set last sync without updating to know where we were
                    mLastPushed = new ForeignCsetEquivalence(
                        committedForeignCset, csetBeingPushed);
                }
                catch (System.Exception ex)
                {
                    mLog.ErrorFormat(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncErrorPushingCs),
                        csetBeingPushed, ex.Message, ex.StackTrace);

                    // Rethrowing skips SetAsCompleted and leaves the remaining changesets
                    // unpushed.
                    throw;
                }
            }

            exportingPhase.SetAsCompleted();
            SyncTimer.Get().Print();
        }

        internal ForeignCsetEquivalence GetLastPushed(
            ForeignCsetEquivalence lastSyncEq)
        {
            // With no previous sync point, mLastPushed is returned as is, possibly null. With
            // nothing pushed, the result is null, and a real commit is returned unchanged.
            // Example: if the last changeset 42 had no changes, mLastPushed holds
            // (InvalidRevision, 42), and the foreign side is taken from lastSyncEq, giving
            // (lastSyncEq.ForeignCset, 42).
            if (lastSyncEq == null)
                return mLastPushed;

            if (mLastPushed == null)
                return null;

            if (mLastPushed.ForeignCset != ForeignSCM.InvalidRevision)
                return mLastPushed;

            // This changes the stored equivalence itself, so later calls return the same filled-in
            // object.
            mLastPushed.ForeignCset = lastSyncEq.ForeignCset;
            return mLastPushed;
        }

        List<ForeignChange> GetChanges(ChangesetInfo cs)
        {
            List<ForeignChange> foreignChanges = new List<ForeignChange>();

            // The diff runs from whatever ParentId the changeset holds now;
            // ChangesetsToPushSearcher may have rewritten it to a merge source or to the last
            // synced changeset.
            DiffModifiers mods = DiffModifiers.ReturnForApplying |
                                 DiffModifiers.DontAllowPrune;

            List<Difference> diffs = mItemHandler.
                Diff(mRepInfo.Id, cs.ParentId, cs.ChangesetId, mods).Diffs;

            foreach (Difference diff in diffs)
            {
                // Xlink differences produce no foreign change.
                if (IsXlinkDiff(diff))
                    continue;

                ForeignChange change;

                switch (diff.Status)
                {
                    case Difference.DiffNodeStatus.Changed:
                        // A changed directory produces nothing. A changed file sends its new
                        // content and, when its file-system protection also changed, a second
                        // change with the new and base protection.
                        if (diff.IsDirectory)
                        {
                            break;
                        }
                        change = new ForeignChangeChangeData(
                            diff.Path, GetDiskFile(diff.RevInfo));
                        foreignChanges.Add(change);
                        if (!diff.IsItemFSProtectionChanged)
                        {
                            break;
                        }
                        change = new ForeignChangeFsProtectionChange(
                            diff.Path,
                            diff.ItemFSProtection,
                            diff.BaseItemFSProtection);
                        foreignChanges.Add(change);
                        break;
                    case Difference.DiffNodeStatus.Added:
                        if (diff.IsDirectory)
                            change = new ForeignChangeDirectoryAdd(diff.Path);
                        else
                            change = new ForeignChangeFileAddData(
                                diff.Path, GetDiskFile(diff.RevInfo));
                        foreignChanges.Add(change);
                        // A protection change follows the add only when ItemFSProtection is not
                        // -1, and -1 is passed as its base protection.
                        if (diff.ItemFSProtection == -1)
                        {
                            break;
                        }
                        change = new ForeignChangeFsProtectionChange(
                            diff.Path, diff.ItemFSProtection, -1);
                        foreignChanges.Add(change);
                        break;
                    case Difference.DiffNodeStatus.Deleted:
                        change = new ForeignChangeDelete(
                            diff.Path, diff.IsDirectory);
                        foreignChanges.Add(change);
                        break;
                    case Difference.DiffNodeStatus.Moved:
                        // Moved differences are DiffMoved instances, so the source and destination
                        // paths are read from them rather than from diff.Path.
                        string srcPath = ((DiffMoved)diff).SrcPath;
                        string dstPath = ((DiffMoved)diff).DstPath;
                        if (diff.IsDirectory)
                            change = new ForeignChangeDirectoryMove(
                                srcPath, dstPath);
                        else
                            change = new ForeignChangeFileMove(
                                srcPath, dstPath);
                        foreignChanges.Add(change);
                        break;
                }
            }

            // This is called once, after every GetDiskFile request for this changeset has been
            // issued to the shared downloader, and before the changes reach the pusher.
            mDownloader.DownloadAll();

            return foreignChanges;
        }

        bool IsXlinkDiff(Difference diff)
        {
            return diff is DiffXlinkChanged;
        }

        string GetDiskFile(RevisionInfo revInfo)
        {
            // The pusher may choose where file contents go; a null or empty answer falls back to a
            // temporary file with the .pushed extension.
            string result = mPusher.GetNewDiskFilePath();
            if (string.IsNullOrEmpty(result))
                result = BaseServices.GetTmpFilePathWithExtension(".pushed");

            mDownloader.Download(
                mRepInfo.Server, mRepInfo.Id, revInfo.Id,
                revInfo.Size, revInfo.Hash, revInfo.Type,
                result, mItemHandler);

            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger("sync");

        RepositoryInfo mRepInfo;

        IForeignPusher mPusher;
        IItemHandler mItemHandler;
        ForeignCsetEquivalence mLastPushed;

        FileDownloader mDownloader;
        ICmdNotifier mCmdNotifier;

        StatusContainer mStatusContainer;

        SyncStorage mSyncStorage;
        LastSyncUpdater mLastSyncUpdater;

        CancellationToken mCancelToken;
    }
}
