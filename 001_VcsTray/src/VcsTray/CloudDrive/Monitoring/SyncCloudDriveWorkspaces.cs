/*
 * Keeps a set of drive-backed workspaces in step with their repositories by polling them in the
 * background. AutoSyncAsync walks every server and workspace in the shared dictionary and hands
 * each workspace that is due to TrySync. TrySync takes a global throttle and then the workspace's
 * own semaphore, and runs a fixed sequence: pull server changes into the workspace, refresh
 * BELBENEX connection metadata from the server, check in local changes, then push BELBENEX changes
 * back. Progress and per-workspace issues are reported through SyncStatus. The timestamps and
 * snapshots stored on DriveWorkspaceInfo and WorkspacesServerInfo decide what runs on the next
 * pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Update.Partial;
using Codice.CM.WorkspaceServer.DataStore.Configuration;
using Codice.CM.WorkspaceServer.Tree.GameUI;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.BaseCommands.Triggers;
using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.GameUI;
using Codice.Client.GameUI.Checkin;
using Codice.Client.GameUI.Update;
using Codice.LogWrapper;

using PlasticGui;

namespace VcsTray.CloudDrive.Monitoring
{
    /// <summary>
    /// Stateless apart from the shared logger; all per-workspace state lives in the
    /// DriveWorkspaceInfo and WorkspacesServerInfo objects the caller passes in.
    /// </summary>
    internal static class SyncCloudDriveWorkspaces
    {
        /// <summary>
        /// Runs until the token is cancelled, making repeated passes over all servers and
        /// workspaces. Cancellation ends the loop quietly; any other exception stops auto-sync for
        /// good and is reported once to the error listener.
        /// </summary>
        internal static async Task AutoSyncAsync(
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServerInfos,
            TimeSpan updateWorkspacePeriod,
            SyncStatus syncStatus,
            ISyncErrorListener syncErrorListener,
            SemaphoreSlim workspacesSyncThrottle,
            CancellationToken cancellationToken)
        {
            try
            {
                // Each outer iteration is one full pass; the token is checked between servers,
                // between workspaces and after each sync, so cancellation takes effect without
                // waiting for the pass to finish.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Enumerating the keys and then re-fetching with TryGetValue lets servers be
                    // added or removed concurrently; a server removed after its key was read is
                    // simply skipped.
                    foreach (string server in indexedServerInfos.Keys)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            break;

                        if (!indexedServerInfos.TryGetValue(server, out WorkspacesServerInfo serverInfo))
                            continue;

                        if (serverInfo.WorkspacesByRepId.Count == 0)
                            continue;

                        // Iterates a copy of the repository ids, and the TryGetValue below skips
                        // any workspace removed from the map since the copy was taken.
                        List<RepId> repIds = new List<RepId>(serverInfo.WorkspacesByRepId.Keys);

                        foreach (RepId repId in repIds)
                        {
                            if (cancellationToken.IsCancellationRequested)
                                break;

                            if (!serverInfo.WorkspacesByRepId.TryGetValue(repId, out DriveWorkspaceInfo driveWkInfo))
                                continue;

                            // Workspaces that synced recently and report no local activity are
                            // skipped, so most passes do no server work.
                            if (!IsSyncNeeded(driveWkInfo, updateWorkspacePeriod))
                                continue;

                            // A false result (failure, cancellation or disposal) just moves on to
                            // the next workspace; failures have already been logged and recorded
                            // by TrySync.
                            if (!await TrySync(
                                serverInfo, driveWkInfo, syncStatus, workspacesSyncThrottle, cancellationToken).ConfigureAwait(false))
                                continue;

                            if (cancellationToken.IsCancellationRequested)
                                break;
                        }
                    }

                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // Short pause between passes so an idle loop does not spin; the cancellable
                    // delay throws OperationCanceledException, which lands in the handler below.
                    await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                mLog.Debug("Auto-sync cloud workspaces was canceled");
            }
            catch (Exception ex)
            {
                // Reached for any error not handled inside TrySync, which ends auto-sync rather
                // than retrying.
                mLog.ErrorFormat(
                    "Auto-sync cloud workspaces stopped due to error: {0}{1}{2}",
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                // An error raised while shutting down is logged but not forwarded, so the listener
                // only hears about failures during normal operation.
                if (cancellationToken.IsCancellationRequested)
                    return;

                await syncErrorListener.OnSyncFailedAsync(ex);
            }
        }

        /// <summary>
        /// Performs one sync cycle for a workspace and returns true only when the whole cycle ran
        /// to the end. A true result does not mean it had no issues: download and upload problems
        /// are collected and stored in SyncStatus rather than thrown. Also called outside the loop,
        /// so it does its own locking.
        /// </summary>
        internal static async Task<bool> TrySync(
            WorkspacesServerInfo serverInfo,
            DriveWorkspaceInfo driveWkInfo,
            SyncStatus syncStatus,
            SemaphoreSlim workspacesSyncThrottle,
            CancellationToken cancelToken)
        {
            // The shared throttle caps how many workspaces sync at once. It is acquired before the
            // try so that, if this wait is cancelled, the finally does not release a slot that was
            // never taken.
            await workspacesSyncThrottle.WaitAsync(cancelToken).ConfigureAwait(false);

            try
            {
                // Every started progress entry is closed by EndWorkspaceSync in the finally below,
                // whether the sync succeeds, fails or is cancelled.
                SyncStatus.WorkspaceProgress workspaceProgress =
                    syncStatus.StartWorkspaceSync(
                        driveWkInfo.Server, driveWkInfo.WorkspaceInfo.ClientPath);

                try
                {
                    // Per-workspace lock, taken after the global throttle and released before it,
                    // so two syncs of the same workspace never overlap.
                    await driveWkInfo.SyncSemaphore.WaitAsync(cancelToken).ConfigureAwait(false);

                    try
                    {
                        // The main branch head is read before any local work so the update below
                        // targets a fixed changeset even if new changes land during the cycle.
                        long headCset = CmConnection.Get()
                            .GetBranchHandler(driveWkInfo.Server)
                            .GetMainBranch(driveWkInfo.RepId)
                            .Changeset;

                        // If the workspace folder has been deleted on disk, it is recreated from
                        // scratch before any update is attempted.
                        if (!Directory.Exists(driveWkInfo.WorkspaceInfo.ClientPath))
                        {
                            ResetWorkspaceInfo(driveWkInfo);
                        }

                        // Null means the security time could not be read; the comparison below
                        // then ignores security changes, and the stored value is left as it was.
                        long? treesSecurityTimestamp =
                            GetLastTreesSecurityModifiedTime(driveWkInfo);

                        if (cancelToken.IsCancellationRequested)
                            return false;

                        string organization = ServerOrganizationParser.GetOrganizationFromServer(
                            driveWkInfo.Server);

                        // Example: last fully updated changeset 41 and head 42 triggers an update.
                        // With both at 42, an update still runs if the security time was read and
                        // differs from the stored one; with both at 42 and a null time, no update
                        // runs.
                        bool bNeedsUpdate =
                            (headCset != driveWkInfo.LastFullUpdatedChangesetId) ||
                            (treesSecurityTimestamp.HasValue &&
                                treesSecurityTimestamp.Value != driveWkInfo.LastTreesSecurityModifiedTime);

                        List<ErrorMessage> downloadSyncIssues = null;

                        // When no update is needed, downloadSyncIssues stays null, and
                        // BuildForOperationIssues later receives that null.
                        if (bNeedsUpdate && TryFullUpdateWorkspaceToHeadChanges(
                            organization,
                            driveWkInfo.WorkspaceInfo,
                            headCset,
                            workspaceProgress,
                            cancelToken,
                            out downloadSyncIssues))
                        {
                            // The stored changeset and security time advance only when the update
                            // finished with no download issues; otherwise the next sync retries
                            // against the then-current head.
                            driveWkInfo.LastFullUpdatedChangesetId = headCset;
                            if (treesSecurityTimestamp.HasValue)
                                driveWkInfo.LastTreesSecurityModifiedTime = treesSecurityTimestamp.Value;
                        }

                        // Fetching connection metadata is attempted even when the update was
                        // skipped or failed; its result only gates the upload step further down.
                        bool bUpdateBelbenexConnectionSuccess =
                            TryUpdateBelbenexConnectionMetadataFromServer(driveWkInfo);

                        if (cancelToken.IsCancellationRequested)
                            return false;

                        List<ErrorMessage> uploadSyncIssues;

                        // Local changes are checked in after the download step, so the check-in
                        // runs on a workspace already moved towards the head changeset.
                        CheckinLocalChanges(
                            organization,
                            driveWkInfo.WorkspaceInfo,
                            workspaceProgress,
                            cancelToken,
                            out uploadSyncIssues);

                        // BELBENEX changes are pushed only when the fetch above did not throw, so
                        // an upload is never based on a snapshot that failed to refresh.
                        if (bUpdateBelbenexConnectionSuccess)
                            TryUploadVcsWorkspaceTreeChangesIfNeeded(driveWkInfo);

                        DateTime now = DateTime.UtcNow;

                        // Recording the completion time restarts the period used by IsSyncNeeded
                        // for this workspace.
                        driveWkInfo.LastUpdateTimeUtcTicks = now.Ticks;

                        // Replaces the workspace's issues with those of this cycle, stamped with
                        // the same time stored above.
                        syncStatus.UpdateWorkspaceSyncIssues(
                            driveWkInfo.WorkspaceInfo,
                            SyncStatus.WorkspaceSyncIssues.BuildForOperationIssues(
                                now,
                                downloadSyncIssues,
                                uploadSyncIssues));

                        workspaceProgress.SetWaitingStage();

                        return true;
                    }
                    finally
                    {
                        // Released before the catch below runs, so error handling never holds the
                        // workspace lock.
                        driveWkInfo.SyncSemaphore.Release();
                    }
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Error monitoring Cloud Drive workspace '{0}': {1}{2}{3}",
                        Path.GetFileName(driveWkInfo.WorkspaceInfo.ClientPath),
                        ex.Message,
                        Environment.NewLine,
                        ex.StackTrace);

                    // A failed cycle is reported as a single monitor issue carrying the exception
                    // message, instead of separate download and upload lists.
                    syncStatus.UpdateWorkspaceSyncIssues(
                        driveWkInfo.WorkspaceInfo,
                        SyncStatus.WorkspaceSyncIssues.BuildForMonitorIssue(
                            DateTime.UtcNow,
                            new ErrorMessage(driveWkInfo.WorkspaceInfo.ClientPath, ex.Message)));

                    CmException cmEx = ex as CmException;

                    // For repository-not-found or unexpected errors, the server-wide timestamp is
                    // reset and the workspace timestamp is left untouched; other errors reset only
                    // the workspace timestamp below.
                    if (cmEx != null && CouldBeAnOutOfDateRepositoryError(cmEx))
                    {
                        serverInfo.LastUpdateTimeUtcTicks = DateTime.MinValue.Ticks;
                        return false;
                    }

                    // Reset the last update timestamp to take effect at the next loop
                    driveWkInfo.LastUpdateTimeUtcTicks = DateTime.MinValue.Ticks;
                    return false;
                }
                finally
                {
                    syncStatus.EndWorkspaceSync(workspaceProgress);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation and disposal report false without logging or recording an issue.
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            finally
            {
                // Always pairs with the WaitAsync at the top, since this try is entered only after
                // the throttle was acquired.
                workspacesSyncThrottle.Release();
            }
        }

        /// <summary>
        /// Matches only by key message; any CmException with either key counts, whatever its text.
        /// </summary>
        static bool CouldBeAnOutOfDateRepositoryError(CmException ex)
        {
            return ex.KeyMessage == "REP_NOT_FOUND" || ex.KeyMessage == "UNEXPECTED_ERROR";
        }

        /// <summary>
        /// Rebuilds a workspace whose folder vanished: deletes it without keeping metadata,
        /// recreates it, sets a selector for the repository, marks it with the workspace tree
        /// handler and enables the full-update flag. The repository info must be fetched first
        /// because its name and server build the selector.
        /// </summary>
        static void ResetWorkspaceInfo(DriveWorkspaceInfo driveWkInfo)
        {
            RepositoryInfo repInfo = CmConnection.Get()
                .GetRepositoryHandler(driveWkInfo.Server)
                .GetRepositoryInfo(driveWkInfo.RepId);
            // Pins the repository to the server this workspace is configured with before that
            // server name is used in the selector string.
            repInfo.SetExplicitResolvedServer(driveWkInfo.Server);

            CmConnection.Get().GetCloudDriveWorkspaceHandler()
                .DeleteCloudDriveWorkspace(driveWkInfo.WorkspaceInfo, bKeepMetadata: false);
            CmConnection.Get().GetCloudDriveWorkspaceHandler()
                .CreateCloudDriveWorkspace(driveWkInfo.WorkspaceInfo, bSetDefaultSelector: false);

            // The repository is addressed as "name@server", e.g. a repository "art" on server
            // "srv" gives "art@srv".
            string sampleSelector = SelectorBuilder.GetSampleSelector(repInfo.Name + "@" + repInfo.Server, null);

            CmConnection.Get().GetSelectorHandler().SetSelector(
                driveWkInfo.WorkspaceInfo, sampleSelector);

            CmConnection.Get().GetWorkspaceTreeHandler().SetAsGameUIWorkspace(
                driveWkInfo.WorkspaceInfo);

            FullUpdateFlagStorage.Enable(driveWkInfo.WorkspaceInfo);

            // Zero ticks makes IsSyncNeeded true on the next pass, and a zero security time
            // differs from any real timestamp that is read later, so the recreated workspace is
            // pulled again.
            driveWkInfo.LastUpdateTimeUtcTicks = DateTime.MinValue.Ticks;
            driveWkInfo.LastTreesSecurityModifiedTime = DateTime.MinValue.Ticks;
            // Clearing the snapshot makes the next BELBENEX fetch start from nothing rather than
            // from state that belonged to the deleted workspace.
            driveWkInfo.BelbenexConnectionSnapshot = null;
        }

        /// <summary>
        /// Due when the period has elapsed, or earlier when new local changes are detected.
        /// </summary>
        static bool IsSyncNeeded(DriveWorkspaceInfo driveWkInfo, TimeSpan updatePeriod)
        {
            // Example: with a 5-minute period (3,000,000,000 ticks), a workspace last updated 6
            // minutes ago is due. A timestamp reset to DateTime.MinValue (0 ticks) is always past
            // the period.
            if (DateTime.UtcNow.Ticks - driveWkInfo.LastUpdateTimeUtcTicks > updatePeriod.Ticks)
                return true;

            return driveWkInfo.NewChangesInWorkspace.Detected();
        }

        /// <summary>
        /// Brings the workspace to headCset and returns true only if it finished without
        /// cancellation and with no download issue at any step. Local changes are computed in
        /// memory first, so the out-of-date calculation can take them into account before anything
        /// touches disk.
        /// </summary>
        static bool TryFullUpdateWorkspaceToHeadChanges(
            string organizationName,
            WorkspaceInfo wkInfo,
            long headCset,
            SyncStatus.WorkspaceProgress workspaceProgress,
            CancellationToken cancelToken,
            out List<ErrorMessage> downloadSyncIssues)
        {
            // Created up front so the caller gets a non-null list even when this returns early on
            // cancellation.
            downloadSyncIssues = new List<ErrorMessage>();

            workspaceProgress.SetCalculatingRemoteChangesStage();

            MovedMatchingOptions movedMatchingOptions =
                DefaultMovedMatchingOptions.Build();

            // Computes the local tree and the changed tree in memory; nothing is written to the
            // workspace at this point.
            ApplyWorkspaceLocalChanges.ResultForGluon applyChangesResult =
                ApplyWorkspaceLocalChanges.ApplyInMemoryForGluon(
                    wkInfo, movedMatchingOptions);

            if (cancelToken.IsCancellationRequested)
                return false;

            OutOfDateCalculator.InvolvedChangedItems involvedChangedItems =
                new OutOfDateCalculator.InvolvedChangedItems();

            List<ErrorMessage> calculationErrorMessages = new List<ErrorMessage>();
            // Returns null only on cancellation, and the token check right after registering
            // errors returns before that null could reach ApplyChanges.
            OutOfDateItems outOfDateItems = CalculateOutOfDateItems(
                wkInfo,
                headCset,
                applyChangesResult,
                involvedChangedItems,
                calculationErrorMessages,
                cancelToken);

            // Calculation errors become sync issues but do not stop the update; they only make the
            // final result false.
            RegisterOperationSyncIssues.FromErrorMessages(
                wkInfo.ClientPath, "updated", calculationErrorMessages, downloadSyncIssues, mLog);

            if (cancelToken.IsCancellationRequested)
                return false;

            List<ItemError> ignoredErrors;

            // Applies only the local changes that overlap the incoming update, and drops items
            // that failed to apply from the out-of-date set.
            ApplyChanges(
                wkInfo,
                applyChangesResult,
                outOfDateItems,
                involvedChangedItems,
                movedMatchingOptions,
                cancelToken,
                out ignoredErrors);

            if (cancelToken.IsCancellationRequested)
                return false;

            RegisterOperationSyncIssues.FromItemErrors(
                wkInfo.ClientPath, "updated", ignoredErrors, downloadSyncIssues, mLog);

            // With nothing out of date, the result still depends on errors collected so far, so a
            // calculation or apply error gives false even when no download was needed.
            if (!outOfDateItems.HasOutOfDateItems())
                return downloadSyncIssues.Count == 0;

            TrackFeatureUseEvent.For(
                Plastic.API.GetRepositorySpec(wkInfo),
                "partial update");

            // The same progress object drives the downloading stage display and collects the
            // download errors read afterwards.
            UpdateProgress updateProgress = new UpdateProgress();

            workspaceProgress.SetDownloadingStage(updateProgress);

            Update(wkInfo, outOfDateItems, updateProgress);

            RegisterOperationSyncIssues.FromErrorMessages(
                wkInfo.ClientPath, "updated", updateProgress.ErrorMessages, downloadSyncIssues, mLog);

            // Any download error leaves the stored head changeset unadvanced in TrySync, so the
            // whole update is retried later.
            return downloadSyncIssues.Count == 0;
        }

        /// <summary>
        /// Downloads and applies the out-of-date items, recording errors in updateProgress instead
        /// of throwing them.
        /// </summary>
        static void Update(
            WorkspaceInfo wkInfo,
            OutOfDateItems outOfDateItems,
            UpdateProgress updateProgress)
        {
            IUpdateDownloader updateDownloader = BuildUpdateDownloader.ForWorkspace(
                wkInfo,
                CmConnection.Get().GetWorkspaceTreeHandler(),
                updateProgress);

            // Conflicts are handled by MergeSolvedFileConflicts with NoMergeTool, so an update
            // never opens an interactive merge tool.
            OutOfDateUpdate outOfDateUpdate = new OutOfDateUpdate(
                wkInfo,
                updateDownloader,
                null,
                updateProgress,
                new MergeSolvedFileConflicts(),
                new NoMergeTool());

            // Items are passed grouped by mount and ordered with the platform path sorter,
            // together with the file conflicts, resolved with KeepSource.
            outOfDateUpdate.Run(
                outOfDateItems.GetOutOfDateItemsByMountList(PathHelper.GetPathSorter()),
                outOfDateItems.GetFileConflicts(),
                MergeContributorType.KeepSource);
        }

        /// <summary>
        /// Compares the in-memory local tree with the head changeset's tree at the workspace root
        /// mount and returns what must be downloaded. Changed items touched by the calculation are
        /// added to involvedChangedItems, and errors to errorMessages.
        /// </summary>
        static OutOfDateItems CalculateOutOfDateItems(
            WorkspaceInfo wkInfo,
            long headCset,
            ApplyWorkspaceLocalChanges.ResultForGluon applyChangesResult,
            OutOfDateCalculator.InvolvedChangedItems involvedChangedItems,
            List<ErrorMessage> errorMessages,
            CancellationToken cancelToken)
        {
            // Only the root mount "/" is resolved, and its id and repository spec are used for
            // both the head tree and the calculation.
            MountPointWithPath rootMount = CmConnection.Get()
                .GetWorkspaceTreeHandler()
                .GetMountPointFromCmPath(wkInfo, "/");

            GameUITreeContent destinationTree = ChangesetTreeSolver.GetTreeForMount(
                wkInfo,
                rootMount.Id,
                RepositorySpecResolverProvider.Get().GetRepInfo(rootMount.RepSpec),
                (int)headCset);

            // Checked after fetching the head tree, which may be slow, so a cancelled sync skips
            // the calculation.
            if (cancelToken.IsCancellationRequested)
                return null;

            return OutOfDateCalculator.CalculateOutOfDateItems(
                wkInfo.ClientPath,
                rootMount.RepSpec,
                ConvertConfigurationTreeNode.ToTreeNode(applyChangesResult.LocalTree),
                destinationTree.Tree,
                applyChangesResult.ChangedTree,
                PartialUpdateCmdImpl.CalculateFullyCheckedDirsBasedOnWkMode(wkInfo),
                errorMessages,
                involvedChangedItems,
                GetOutOfDateCalculatorOptions.ForWorkspace(wkInfo),
                PathHelper.GetPathComparison(),
                PathHelper.GetPathSorter());
        }

        /// <summary>
        /// Writes to disk only the local changes the update involves, and reports which items
        /// failed. ignoredErrors stays null when nothing is applied.
        /// </summary>
        static void ApplyChanges(
            WorkspaceInfo wkInfo,
            ApplyWorkspaceLocalChanges.ResultForGluon applyChangesResult,
            OutOfDateItems outOfDateItems,
            OutOfDateCalculator.InvolvedChangedItems involvedChangedItems,
            MovedMatchingOptions movedMatchingOptions,
            CancellationToken cancelToken,
            out List<ItemError> ignoredErrors)
        {
            ignoredErrors = null;

            // Nothing to apply when no local changes were found in memory.
            if (applyChangesResult.AppliedChanges == null ||
                applyChangesResult.AppliedChanges.Count == 0)
                return;

            // Narrows the local changes to those overlapping items involved in the incoming
            // update; unrelated local changes are left for the check-in step.
            List<ChangeInfo> appliedChangesInvolvedInUpdate =
                CalculateLocalChangesInvolvedInUpdate.Calculate(
                    applyChangesResult.AppliedChanges,
                    involvedChangedItems);

            if (appliedChangesInvolvedInUpdate == null ||
                appliedChangesInvolvedInUpdate.Count == 0)
                return;

            if (cancelToken.IsCancellationRequested)
                return;

            // Failures on individual items are returned in ignoredErrors rather than thrown.
            ApplyWorkspaceLocalChanges.ApplyForGluon(
                wkInfo,
                appliedChangesInvolvedInUpdate,
                movedMatchingOptions,
                out ignoredErrors);

            if (ignoredErrors == null || ignoredErrors.Count == 0)
                return;

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            // Each failed path is mapped back to its item id and mount; paths the workspace tree
            // cannot resolve are skipped.
            foreach (ItemError error in ignoredErrors)
            {
                object itemId = wkTreeHandler.GetItemIdWithMountPointIdFromPath(
                    wkInfo, error.Path, out MountPointId mountPointId);

                if (itemId == null)
                    continue;

                // Removes the failed item from the changed entries, so the update that follows
                // does not treat it as changed.
                outOfDateItems.RemoveChanged(mountPointId, itemId);
            }
        }

        /// <summary>
        /// Registers local changes (including new private files) as pending changes, then checks in
        /// the whole workspace. Errors from both steps go into uploadSyncIssues instead of being
        /// thrown.
        /// </summary>
        static void CheckinLocalChanges(
            string organizationName,
            WorkspaceInfo wkInfo,
            SyncStatus.WorkspaceProgress workspaceProgress,
            CancellationToken cancelToken,
            out List<ErrorMessage> uploadSyncIssues)
        {
            uploadSyncIssues = new List<ErrorMessage>();

            workspaceProgress.SetSearchingLocalChangesStage();

            // Applying local changes is scoped to the workspace root, so every file under it is
            // considered.
            ApplyLocalChangesCmdImpl applyLocalChangesCmdImpl =
                new ApplyLocalChangesCmdImpl(wkInfo, null);

            ApplyLocalChangesOptions applyLocalChangesOptions =
                new ApplyLocalChangesOptions();
            // Dependencies are included and failed checkouts do not abort the run; failures come
            // back in IgnoredErrors.
            applyLocalChangesOptions.bIncludeDependencies = true;
            applyLocalChangesOptions.bIgnoreFailedCOs = true;
            applyLocalChangesOptions.Operation = DependenciesOperation.Checkin;
            // New files (private) are added, so the check-in below uploads them.
            applyLocalChangesOptions.TypesToApply =
                ChangeTypes.Private | ChangeTypes.Changed | ChangeTypes.LocallyMoved | ChangeTypes.LocallyDeleted;
            // Move detection uses an allowed-changes ratio of 0.2, pairs text and binary files
            // only when their extensions match, and ignores end-of-line and whitespace
            // differences.
            applyLocalChangesOptions.MatchingOptions = new MovedMatchingOptions();
            applyLocalChangesOptions.MatchingOptions.AllowedChangesPerUnit = 0.2;
            applyLocalChangesOptions.MatchingOptions.bTxtMatchingOnlySameExtension = true;
            applyLocalChangesOptions.MatchingOptions.bBinMatchingOnlySameExtension = true;
            applyLocalChangesOptions.MatchingOptions.bIgnoreEolAndWhitespaces = true;

            ApplyLocalChangesResult applyLocalChangesResult = applyLocalChangesCmdImpl.ApplyLocalChanges(
                 new List<string> { wkInfo.ClientPath },
                 applyLocalChangesOptions);

            // Errors from applying changes are recorded even if the check-in below is skipped.
            RegisterOperationSyncIssues.FromItemErrors(
                wkInfo.ClientPath, "checked-in", applyLocalChangesResult.IgnoredErrors, uploadSyncIssues, mLog);

            // Skips the check-in, and its usage event, when applying local changes left nothing
            // pending.
            if (!CmConnection.Get().GetWorkspaceTreeHandler().HasChanges(wkInfo))
                return;

            if (cancelToken.IsCancellationRequested)
                return;

            TrackFeatureUseEvent.For(
                Plastic.API.GetRepositorySpec(wkInfo),
                "partial checkin");

            CheckinProgress checkinProgress = new CheckinProgress();

            // The same progress object is passed to the uploading stage, so upload progress can be
            // shown while the check-in runs.
            CheckinOperation checkinOperation = new CheckinOperation(
                wkInfo, checkinProgress, false, false);

            workspaceProgress.SetUploadingStage(checkinOperation, checkinProgress);

            // Checks in the whole workspace with an empty comment; the error string is not read,
            // and only the item errors are recorded.
            checkinOperation.Checkin(
                new string[] { wkInfo.ClientPath },
                comment: "",
                null,
                true,
                true,
                out string error,
                out List<ItemError> ignoredErrors);

            RegisterOperationSyncIssues.FromItemErrors(
                wkInfo.ClientPath, "checked-in", ignoredErrors, uploadSyncIssues, mLog);
        }

        /// <summary>
        /// Returns false only when the fetch throws. A fetch that reports nothing new still counts
        /// as success and keeps the stored snapshot.
        /// </summary>
        static bool TryUpdateBelbenexConnectionMetadataFromServer(DriveWorkspaceInfo driveWkInfo)
        {
            try
            {
                if (!UpdateBelbenexConnection.TryUpdateFromServer(
                    driveWkInfo.Server,
                    driveWkInfo.RepId,
                    driveWkInfo.BelbenexConnectionSnapshot,
                    driveWkInfo.WorkspaceInfo,
                    out BelbenexConnectionSnapshot updatedCurrentBelbenexConnection))
                {
                    // No update came back, so the current snapshot stays in memory and on disk.
                    return true;
                }

                driveWkInfo.BelbenexConnectionSnapshot = updatedCurrentBelbenexConnection;

                // The new snapshot is kept both in memory and in the workspace store.
                BelbenexConnectionSnapshot.Store.Save(
                    driveWkInfo.WorkspaceInfo, driveWkInfo.BelbenexConnectionSnapshot);

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error updating BELBENEX connections from server for cloud workspace '{0}': {1}{2}{3}",
                    Path.GetFileName(driveWkInfo.WorkspaceInfo.ClientPath),
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
                // False blocks the upload step in TrySync for this cycle only; the fetch is
                // retried on the next sync.
                return false;
            }
        }

        /// <summary>
        /// Pushes local BELBENEX state to the server and, when the server returns an updated
        /// snapshot, stores it the same way the fetch does. Errors are logged and swallowed, so
        /// they never fail the sync.
        /// </summary>
        static void TryUploadVcsWorkspaceTreeChangesIfNeeded(DriveWorkspaceInfo driveWkInfo)
        {
            try
            {
                if (!UpdateBelbenexConnection.TryUpdateToServer(
                    driveWkInfo.Server,
                    driveWkInfo.RepId,
                    driveWkInfo.BelbenexConnectionSnapshot,
                    driveWkInfo.WorkspaceInfo,
                    out BelbenexConnectionSnapshot updatedCurrentBelbenexConnection))
                {
                    return;
                }

                // The upload result replaces the snapshot, so the next fetch compares against what
                // was just sent.
                driveWkInfo.BelbenexConnectionSnapshot = updatedCurrentBelbenexConnection;

                BelbenexConnectionSnapshot.Store.Save(
                    driveWkInfo.WorkspaceInfo, driveWkInfo.BelbenexConnectionSnapshot);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error updating BELBENEX connections to server for cloud workspace '{0}': {1}{2}{3}",
                    Path.GetFileName(driveWkInfo.WorkspaceInfo.ClientPath),
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        /// <summary>
        /// Reads the repository's last trees-security change time from the server; a failure is
        /// logged and turned into null.
        /// </summary>
        static long? GetLastTreesSecurityModifiedTime(DriveWorkspaceInfo driveWkInfo)
        {
            try
            {
                return CmConnection.Get()
                    .GetSecurityHandler(driveWkInfo.Server)
                    .GetLastTreesSecurityModifiedTime(driveWkInfo.RepId);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error getting trees security modified time " +
                    "for cloud workspace '{0}': {1}{2}{3}",
                    Path.GetFileName(driveWkInfo.WorkspaceInfo.ClientPath),
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
                // Null tells TrySync the time is unknown, so security alone cannot trigger an
                // update and the stored value is not overwritten.
                return null;
            }
        }

        /// <summary>
        /// Converts operation errors into sync issues: each is added to the target list and logged
        /// as a warning naming the operation ("updated" or "checked-in").
        /// </summary>
        static class RegisterOperationSyncIssues
        {
            internal static void FromErrorMessages(
                string wkPath,
                string operation,
                List<ErrorMessage> operationErrorMessages,
                List<ErrorMessage> operationSyncIssues,
                ILog log)
            {
                // A null list means the operation produced no errors, so nothing is added.
                if (operationErrorMessages == null)
                    return;

                foreach (ErrorMessage errorMessage in operationErrorMessages)
                {
                    RegisterErrorMessage(wkPath, operation, errorMessage, operationSyncIssues, log);
                }
            }

            internal static void FromItemErrors(
                string wkPath,
                string operationToLog,
                List<ItemError> operationItemErrors,
                List<ErrorMessage> operationSyncIssues,
                ILog log)
            {
                if (operationItemErrors == null)
                    return;

                foreach (ItemError itemError in operationItemErrors)
                {
                    // Item errors carry an exception; only its message is kept, paired with the
                    // item path.
                    ErrorMessage errorMessage = new ErrorMessage(itemError.Path, itemError.Error.Message);

                    RegisterErrorMessage(wkPath, operationToLog, errorMessage, operationSyncIssues, log);
                }
            }

            static void RegisterErrorMessage(
                string wkPath,
                string operationToLog,
                ErrorMessage errorMessage,
                List<ErrorMessage> operationSyncIssues,
                ILog log)
            {
                // Paths inside the workspace are rewritten relative to the workspace root, which
                // changes the ErrorMessage object itself. Paths outside it are kept as they are.
                if (PathHelper.IsContainedOn(errorMessage.Path, wkPath))
                {
                    errorMessage.UpdatePath(WorkspacePath.GetWorkspaceRelativePath(wkPath, errorMessage.Path));
                }

                // Duplicates are not filtered, so the same path can appear once per failing step.
                operationSyncIssues.Add(errorMessage);

                log.WarnFormat(
                    "Path '{0}' cannot be {1} due to error: {2}",
                    errorMessage.Path,
                    operationToLog,
                    errorMessage.Error);
            }
        }

        /// <summary>
        /// Tool launcher that never starts anything; returning false reports that no tool was
        /// launched.
        /// </summary>
        class NoMergeTool : IToolLauncher
        {
            public bool Launch(string tool, string args, string fileExtensions)
            {
                return false;
            }
        }

        /// <summary>
        /// Single logger shared by every method here and passed to the helper class.
        /// </summary>
        readonly static ILog mLog = LogManager.GetLogger("CloudDrive");
    }
}
