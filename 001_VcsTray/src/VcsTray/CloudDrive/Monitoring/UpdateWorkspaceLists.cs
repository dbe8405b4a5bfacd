/*
 * Keeps the local cloud-drive workspaces in step with the workspace shares each server reports for
 * the calling user. AutoUpdateAsync polls every 100 ms and calls TryUpdateWorkspacesForServerAsync
 * for each server whose last completed update is older than the given period. While holding that
 * server's UpdateSemaphore, the update fetches the shares, deletes local workspaces whose
 * repository is no longer shared, moves workspaces whose share name now maps to another path, and
 * creates workspaces for the remaining shares. The server's WorkspacesByRepId dictionary is the
 * shared state: entries are taken out before their workspace is deleted or moved, and each
 * workspace's SyncSemaphore is held while its files are touched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.DataStore.Configuration;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.LogWrapper;

namespace VcsTray.CloudDrive.Monitoring
{
    internal static class UpdateWorkspaceLists
    {
        /// <summary>
        /// Runs until cancellation or an unexpected error. Errors inside a single server's update
        /// are caught by TryUpdateWorkspacesForServerAsync, so only failures outside it stop the
        /// loop and reach the sync error listener.
        /// </summary>
        internal static async Task AutoUpdateAsync(
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServerInfos,
            TimeSpan updateWorkspaceListPeriod,
            SyncStatus syncStatus,
            string cloudDriveRootPath,
            IOrganizationsUpdateListener organizationsUpdateListener,
            ISyncErrorListener syncErrorListener,
            CancellationToken cancellationToken)
        {
            try
            {
                long periodTicks = updateWorkspaceListPeriod.Ticks;

                while (!cancellationToken.IsCancellationRequested)
                {
                    // ConcurrentDictionary.Keys returns a copy of the keys, so servers can be
                    // added or removed meanwhile; the TryGetValue below skips any that have gone.
                    foreach (string server in indexedServerInfos.Keys)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            break;

                        if (!indexedServerInfos.TryGetValue(server, out WorkspacesServerInfo serverInfo))
                            continue;

                        long utcTicks = DateTime.UtcNow.Ticks;
                        // LastUpdateTimeUtcTicks is set only after a completed update. A failed or
                        // cancelled update is therefore retried on the next 100 ms pass instead of
                        // after a full period. Example: with a 5-minute period, a server last
                        // completed 3 minutes ago is skipped.
                        if (utcTicks - serverInfo.LastUpdateTimeUtcTicks < periodTicks)
                            continue;

                        await TryUpdateWorkspacesForServerAsync(
                            server,
                            indexedServerInfos,
                            syncStatus,
                            cloudDriveRootPath,
                            organizationsUpdateListener,
                            cancellationToken).ConfigureAwait(false);
                    }

                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // A cancellation during the delay throws OperationCanceledException, which the
                    // first catch below handles.
                    await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                mLog.Debug("Auto-update servers workspace list was canceled");
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Auto-update servers workspace list stopped due to error: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);

                // An error raised while cancelling is logged but not reported as a sync failure.
                if (cancellationToken.IsCancellationRequested)
                    return;

                await syncErrorListener.OnSyncFailedAsync(ex);
            }
        }

        /// <summary>
        /// Returns true only when the update ran to the end without cancellation. It returns false
        /// on cancellation or on any error, which is logged and not rethrown. The finally pairs
        /// every StartUpdatingWorkspaceLists with EndUpdatingWorkspaceLists.
        /// </summary>
        internal static async Task<bool> TryUpdateWorkspacesForServerAsync(
            string server,
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServerInfos,
            SyncStatus syncStatus,
            string cloudDriveRootPath,
            IOrganizationsUpdateListener organizationsUpdateListener,
            CancellationToken cancelToken)
        {
            syncStatus.StartUpdatingWorkspaceLists();

            try
            {
                // Captured before the share list is requested, so the recorded update time never
                // falls after that request.
                DateTime syncUtcDate = DateTime.UtcNow;

                if (cancelToken.IsCancellationRequested)
                    return false;

                // GetOrAdd lets a server be updated on demand even when it has no entry yet.
                WorkspacesServerInfo serverInfo = indexedServerInfos.GetOrAdd(
                    server, s => new WorkspacesServerInfo(s));

                bool hasWorkspacesBeforeUpdate = serverInfo.WorkspacesByRepId.Count > 0;

                bool isUpdateCompleted = await TryUpdateWorkspacesAsync(
                    serverInfo, cloudDriveRootPath, syncStatus, cancelToken)
                    .ConfigureAwait(false);

                if (isUpdateCompleted)
                {
                    serverInfo.LastUpdateTimeUtcTicks = syncUtcDate.Ticks;
                    syncStatus.SetLastWorkspaceListSyncUtcDateTime(syncUtcDate);
                }

                bool hasWorkspacesAfterUpdate = serverInfo.WorkspacesByRepId.Count > 0;

                // The listener is told only when the server switches between having no workspaces
                // and having some. Adding a third workspace to a server that already has two sends
                // nothing.
                if (hasWorkspacesBeforeUpdate != hasWorkspacesAfterUpdate)
                {
                    organizationsUpdateListener.OnOrganizationsUpdated(
                        GetOrganizationsWithWorkspaces.Get(indexedServerInfos));
                }

                return !cancelToken.IsCancellationRequested;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error updating workspaces for {0}: {1}{2}{3}",
                    server, ex.Message, Environment.NewLine, ex.StackTrace);
                return false;
            }
            finally
            {
                syncStatus.EndUpdatingWorkspaceLists();
            }
        }

        /// <summary>
        /// Removes and deletes every local workspace of the server under its UpdateSemaphore, so
        /// this can't interleave with TryUpdateWorkspacesAsync, and disposes each SyncSemaphore
        /// after the deletion. Returns false on cancellation or a logged error.
        /// </summary>
        internal static async Task<bool> TryDeleteWorkspacesForServerAsync(
            WorkspacesServerInfo serverInfo,
            string cloudDriveRootPath,
            SyncStatus syncStatus,
            CancellationToken cancelToken)
        {
            try
            {
                // The wait sits before the inner try, so the Release in its finally runs only when
                // the semaphore was actually acquired.
                await serverInfo.UpdateSemaphore.WaitAsync(cancelToken)
                    .ConfigureAwait(false);

                try
                {
                    ICloudDriveWorkspaceHandler cloudDriveWorkspaceHandler =
                        CmConnection.Get().GetCloudDriveWorkspaceHandler();

                    foreach (RepId repId in serverInfo.WorkspacesByRepId.Keys)
                    {
                        if (cancelToken.IsCancellationRequested)
                            return false;

                        // The entry leaves the dictionary before deletion starts, and a key
                        // already removed by another caller is skipped.
                        if (!serverInfo.WorkspacesByRepId.TryRemove(
                            repId, out DriveWorkspaceInfo driveWk))
                            continue;

                        mLog.DebugFormat(
                            "Deleting workspace {0}@{1} at '{2}'.",
                            driveWk.RepId.ToString() ?? "<unknown>",
                            driveWk.Server ?? "<unknown>",
                            driveWk.WorkspaceInfo.ClientPath);

                        await DeleteWorkspaceAsync(
                            driveWk, cloudDriveRootPath, cloudDriveWorkspaceHandler,
                            syncStatus, cancelToken).ConfigureAwait(false);

                        driveWk.SyncSemaphore.Dispose();
                    }

                    return true;
                }
                finally
                {
                    serverInfo.UpdateSemaphore.Release();
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error deleting workspaces for {0}: {1}{2}{3}",
                    serverInfo.Server, ex.Message, Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Builds root/organization/name, turning '/' in the share name into the OS separator and
        /// ':' in the organization into '_'. Example on Windows: name 'team/game' with organization
        /// string 'org:cloud' gives root\org_cloud\team\game.
        /// </summary>
        internal static string GetWorkspacePath(
            string workspaceName,
            string cloudServer,
            string cloudDriveRootPath)
        {
            if (Path.DirectorySeparatorChar != '/')
            {
                // we need to normalize to the OS separator char
                workspaceName = workspaceName
                    .Replace('/', Path.DirectorySeparatorChar);
            }

            return Path.Combine(
                cloudDriveRootPath,
                GetOrganizationFromCloudServer(cloudServer)
                    .Replace(':', '_'),
                workspaceName);
        }

        /// <summary>
        /// Uses serverWorkspaceByRepId as a to-do list across three passes. Removal only reads it,
        /// UpdateWorkspacePathsAsync drops each share it has handled, and AddNewWorkspaces creates
        /// workspaces for what is left. Example: shares A, B, C against local A (same path), B
        /// (renamed) and D: D is deleted, B is moved, and C is created. Returns false only on
        /// cancellation; other exceptions propagate.
        /// </summary>
        static async Task<bool> TryUpdateWorkspacesAsync(
            WorkspacesServerInfo serverInfo,
            string cloudDriveRootPath,
            SyncStatus syncStatus,
            CancellationToken cancelToken)
        {
            await serverInfo.UpdateSemaphore.WaitAsync(cancelToken)
                .ConfigureAwait(false);

            try
            {
                Dictionary<RepId, WorkspaceShareInfo> serverWorkspaceByRepId;
                // Keyed by repository id, the same key used by the local WorkspacesByRepId, so the
                // two sides match directly.
                serverWorkspaceByRepId = GetWorkspaceShares(serverInfo.Server)
                    .ToDictionary(r => r.RepositoryId);

                if (cancelToken.IsCancellationRequested)
                    return false;

                ICloudDriveWorkspaceHandler workspaceHandler =
                    CmConnection.Get().GetCloudDriveWorkspaceHandler();

                await RemoveOutOfDateWorkspacesAsync(
                    serverInfo.Server,
                    serverWorkspaceByRepId,
                    cloudDriveRootPath,
                    serverInfo.WorkspacesByRepId,
                    workspaceHandler,
                    syncStatus,
                    cancelToken).ConfigureAwait(false);

                if (cancelToken.IsCancellationRequested)
                    return false;

                // An empty share list, including the organization and offline cases of
                // GetWorkspaceShares, leaves nothing to move or add; the update still counts as
                // completed.
                if (serverWorkspaceByRepId.Count == 0)
                    return true;

                await UpdateWorkspacePathsAsync(
                    serverInfo.Server,
                    serverWorkspaceByRepId,
                    cloudDriveRootPath,
                    serverInfo.WorkspacesByRepId,
                    workspaceHandler,
                    syncStatus,
                    cancelToken);

                if (cancelToken.IsCancellationRequested)
                    return false;

                // Every share already had a local workspace at its path, so there is nothing to
                // create.
                if (serverWorkspaceByRepId.Count == 0)
                    return true;

                AddNewWorkspaces(
                    serverInfo.Server,
                    serverWorkspaceByRepId.Values,
                    cloudDriveRootPath,
                    serverInfo.WorkspacesByRepId,
                    cancelToken);

                return true;
            }
            finally
            {
                serverInfo.UpdateSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns an empty list, as if the user had no shares, when the organization is missing,
        /// doesn't exist or is being deleted, or when NotSupportedException is thrown. Any other
        /// CmException is rethrown.
        /// </summary>
        static List<WorkspaceShareInfo> GetWorkspaceShares(string cloudServer)
        {
            try
            {
                return CmConnection.Get()
                    .GetCloudWorkspaceHandler(cloudServer)
                    .GetWorkspaceSharesForCallingUser();
            }
            catch (CmException ex)
            {
                if (ex.KeyMessage == "ORGANIZATION_IS_MISSING" ||
                    ex.KeyMessage == "ORGANIZATION_DOES_NOT_EXIST" ||
                    ex.KeyMessage == "ORGANIZATION_IS_DELETING")
                    return new List<WorkspaceShareInfo>(0);

                throw;
            }
            catch (NotSupportedException) // For offline scenarios
            {
                return new List<WorkspaceShareInfo>(0);
            }
        }

        /// <summary>
        /// For each local workspace that is still shared, compares the path the share's current
        /// name maps to with the workspace's client path. When the paths match, the share is only
        /// dropped from the to-do list. When they differ, the workspace is moved; if
        /// MoveWorkspace.Try fails, it is deleted and a fresh one is created at the new path with
        /// reset sync state.
        /// </summary>
        static async Task UpdateWorkspacePathsAsync(
            string cloudServer,
            Dictionary<RepId, WorkspaceShareInfo> serverWorkspaceByRepId,
            string cloudDriveRootPath,
            ConcurrentDictionary<RepId, DriveWorkspaceInfo> localWorkspacesByRepId,
            ICloudDriveWorkspaceHandler workspaceHandler,
            SyncStatus syncStatus,
            CancellationToken cancelToken)
        {
            if (localWorkspacesByRepId.Count == 0)
                return;

            // Keys are copied with ToArray because entries are removed and re-added inside the
            // loop.
            foreach (RepId repId in localWorkspacesByRepId.Keys.ToArray())
            {
                if (cancelToken.IsCancellationRequested)
                    break;

                if (!serverWorkspaceByRepId.TryGetValue(
                    repId, out WorkspaceShareInfo workspace))
                    continue;

                if (!localWorkspacesByRepId.TryGetValue(
                    repId, out DriveWorkspaceInfo driveWk))
                    continue;

                string currentWkPath = GetWorkspacePath(
                    workspace.Name, cloudServer, cloudDriveRootPath);

                if (PathHelper.IsSameCleanPath(
                    currentWkPath, driveWk.WorkspaceInfo.ClientPath))
                {
                    // Workspace path remains unchanged
                    serverWorkspaceByRepId.Remove(repId);
                    continue;
                }

                // If another caller removed the entry in the meantime, this workspace is left
                // alone.
                if (!localWorkspacesByRepId.TryRemove(driveWk.RepId, out driveWk))
                    continue;

                mLog.DebugFormat(
                    "Workspace {0}@{1} was moved from '{2}'" +
                    "to '{3}'.",
                    driveWk.RepId,
                    driveWk.Server,
                    driveWk.WorkspaceInfo.ClientPath,
                    currentWkPath);

                // This workspace is already out of the dictionary, so Any matches only a different
                // tracked workspace at the destination. That case deletes this one as a duplicate
                // and keeps its share in the list; any other existing directory is renamed to a
                // backup.
                if (Directory.Exists(currentWkPath))
                {
                    if (localWorkspacesByRepId.Values.Any(
                        d => PathHelper.IsSameCleanPath(
                            d.WorkspaceInfo.ClientPath,
                            currentWkPath)))
                    {
                        // Local duplicated workspace detected
                        await DeleteWorkspaceAsync(
                            driveWk, cloudDriveRootPath,
                            workspaceHandler, syncStatus, cancelToken)
                            .ConfigureAwait(false);
                        continue;
                    }

                    BackupExistingDirectory(currentWkPath);
                }

                // The share is dropped before the move, so AddNewWorkspaces won't create a second
                // workspace for it, whether the move succeeds or falls back.
                serverWorkspaceByRepId.Remove(repId);

                string srcPath = driveWk.WorkspaceInfo.ClientPath;
                string dstPath = currentWkPath;

                if (cancelToken.IsCancellationRequested)
                    break;

                // Held for the whole move, so other holders of this semaphore wait until the files
                // have changed place.
                await driveWk.SyncSemaphore.WaitAsync(cancelToken);

                try
                {
                    WorkspaceInfo localWkInfo;
                    if (!MoveWorkspace.Try(
                        driveWk.WorkspaceInfo, dstPath,
                        workspaceHandler, out localWkInfo))
                    {
                        mLog.WarnFormat(
                            "Workspace {0}@{1} cannot be moved from '{2}'" +
                            "to '{3}'." +
                            "A new one will be created instead of reusing the existing one",
                            driveWk.RepId,
                            driveWk.Server,
                            srcPath,
                            currentWkPath);

                        // Fallback: the old workspace is deleted and a new one is created at the
                        // destination. Its sync state starts over with MinValue ticks, changeset
                        // -1 and no snapshot.
                        SafeDeleteWorkspace(
                            driveWk, cloudDriveRootPath,
                            workspaceHandler, syncStatus);

                        RepositoryInfo repInfo = CmConnection.Get()
                            .GetRepositoryHandler(cloudServer)
                            .GetRepositoryInfo(workspace.RepositoryId);

                        repInfo.SetExplicitResolvedServer(cloudServer);

                        RepositorySpecResolverProvider.UpdateRepository(repInfo);

                        if (Directory.Exists(currentWkPath))
                            BackupExistingDirectory(currentWkPath);

                        localWkInfo = CreateNewCloudDriveWorkspace(
                            currentWkPath, repInfo);

                        localWorkspacesByRepId.TryAdd(
                            driveWk.RepId,
                            new DriveWorkspaceInfo(
                                repInfo.Server,
                                repInfo.Id,
                                localWkInfo,
                                NewChangesInWk.Build(
                                    localWkInfo,
                                    new BuildWorkspacekIsRelevantNewChange()),
                                lastUpdateTimeUtcTicks: DateTime.MinValue.Ticks,
                                lastFullUpdatedChangesetId: -1,
                                belbenexConnectionSnapshot: null,
                                lastTreesSecurityModifiedTime: DateTime.MinValue.Ticks));
                        continue;
                    }

                    // After a successful move, the emptied parent folders at the old location are
                    // removed, up to the root.
                    TryDeleteEmtpyWorkspacePathHierachy(
                        srcPath, cloudDriveRootPath);

                    // Carries over the previous update time, changeset id, snapshot and security
                    // time; only the change tracker is rebuilt for the new path.
                    localWorkspacesByRepId.TryAdd(
                        driveWk.RepId,
                        new DriveWorkspaceInfo(
                            driveWk.Server,
                            driveWk.RepId,
                            localWkInfo,
                            NewChangesInWk.Build(
                                localWkInfo,
                                new BuildWorkspacekIsRelevantNewChange()),
                            driveWk.LastUpdateTimeUtcTicks,
                            driveWk.LastFullUpdatedChangesetId,
                            driveWk.BelbenexConnectionSnapshot,
                            driveWk.LastTreesSecurityModifiedTime));
                }
                finally
                {
                    // The finally also runs on the fallback's continue, so the old entry's
                    // semaphore is released and disposed on both paths; the re-added entry is a
                    // new DriveWorkspaceInfo object.
                    driveWk.SyncSemaphore.Release();
                    driveWk.SyncSemaphore.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes each local workspace whose repository id is absent from the server shares; the
        /// share dictionary is only read here.
        /// </summary>
        static async Task RemoveOutOfDateWorkspacesAsync(
            string cloudServer,
            Dictionary<RepId, WorkspaceShareInfo> serverWorkspaceByRepId,
            string cloudDriveRootPath,
            ConcurrentDictionary<RepId, DriveWorkspaceInfo> localWorkspacesByRepId,
            ICloudDriveWorkspaceHandler workspaceHandler,
            SyncStatus syncStatus,
            CancellationToken cancelToken)
        {
            foreach (RepId repId in localWorkspacesByRepId.Keys.ToArray())
            {
                if (cancelToken.IsCancellationRequested)
                    break;

                if (serverWorkspaceByRepId.ContainsKey(repId))
                    continue;

                if (!localWorkspacesByRepId.TryRemove(repId, out DriveWorkspaceInfo driveWk))
                    continue;

                mLog.DebugFormat(
                    "Workspace {0}@{1} no longer exists. Deleting its workspace " +
                    "at '{2}'.",
                    driveWk.RepId,
                    driveWk.Server,
                    driveWk.WorkspaceInfo.ClientPath);

                await DeleteWorkspaceAsync(
                    driveWk, cloudDriveRootPath,
                    workspaceHandler, syncStatus, cancelToken)
                    .ConfigureAwait(false);

                // Disposed only after DeleteWorkspaceAsync has released it, once the entry is
                // already out of the dictionary.
                driveWk.SyncSemaphore.Dispose();
            }
        }

        /// <summary>
        /// Waits for the workspace's SyncSemaphore, so the delete never overlaps work that holds
        /// it. A cancellation during the wait throws before anything is deleted.
        /// </summary>
        static async Task DeleteWorkspaceAsync(
            DriveWorkspaceInfo driveWk, string cloudDriveRootPath,
            ICloudDriveWorkspaceHandler workspaceHandler, SyncStatus syncStatus,
            CancellationToken cancelToken)
        {
            await driveWk.SyncSemaphore.WaitAsync(cancelToken)
                .ConfigureAwait(false);

            try
            {
                SafeDeleteWorkspace(
                    driveWk, cloudDriveRootPath, workspaceHandler, syncStatus);
            }
            finally
            {
                driveWk.SyncSemaphore.Release();
            }
        }

        /// <summary>
        /// Removes the connection metadata (only when a snapshot exists), the full-update flag and
        /// the workspace registration first. Then it deletes the directory and its empty parents,
        /// and clears the cached repository spec and recorded sync issues.
        /// </summary>
        static void SafeDeleteWorkspace(
            DriveWorkspaceInfo driveWk, string cloudDriveRootPath,
            ICloudDriveWorkspaceHandler workspaceHandler, SyncStatus syncStatus)
        {
            if (driveWk.BelbenexConnectionSnapshot != null)
                UpdateBelbenexConnection.DeleteBelbenexConnectionMetadata(
                    driveWk.WorkspaceInfo, driveWk.BelbenexConnectionSnapshot.Path);

            FullUpdateFlagStorage.Disable(driveWk.WorkspaceInfo);

            workspaceHandler.DeleteCloudDriveWorkspace(
                driveWk.WorkspaceInfo, bKeepMetadata: false);

            SafeDirectoryDeleteRecursive.Delete(driveWk.WorkspaceInfo.ClientPath);
            TryDeleteEmtpyWorkspacePathHierachy(
                driveWk.WorkspaceInfo.ClientPath, cloudDriveRootPath);

            RepositorySpecResolverProvider.InvalidateRepositoryByServerAndRepId(
                driveWk.Server, driveWk.RepId);

            syncStatus.CleanWorkspaceSyncIssues(driveWk.WorkspaceInfo);
        }

        /// <summary>
        /// Creates a workspace for each share left in the list. It skips repositories the server no
        /// longer returns and paths already used by another cloud-drive workspace, and renames an
        /// existing plain directory at the path to a backup first.
        /// </summary>
        static void AddNewWorkspaces(
            string cloudServer,
            ICollection<WorkspaceShareInfo> newServerWorkspaces,
            string cloudDriveRootPath,
            ConcurrentDictionary<RepId, DriveWorkspaceInfo> localWorkspacesByRepId,
            CancellationToken cancelToken)
        {
            foreach (WorkspaceShareInfo share in newServerWorkspaces)
            {
                if (cancelToken.IsCancellationRequested)
                    return;

                RepositoryInfo repInfo = CmConnection.Get()
                    .GetRepositoryHandler(cloudServer)
                    .GetRepositoryInfo(share.RepositoryId);

                if (repInfo == null)
                {
                    mLog.WarnFormat(
                        "Workspace '{0}' doesn't exist at '{1}'. Skipped",
                        share.RepositoryId, cloudServer);
                    continue;
                }

                repInfo.SetExplicitResolvedServer(cloudServer);

                string wkPath = GetWorkspacePath(
                    share.Name, cloudServer, cloudDriveRootPath);

                WorkspaceInfo existingDriveWk = CmConnection.Get()
                    .GetCloudDriveWorkspaceHandler()
                    .GetCloudDriveWorkspaceFromPath(wkPath);

                if (existingDriveWk != null)
                {
                    mLog.ErrorFormat(
                        "Skip workspace {0}@{1} at '{2}' because there is another " +
                        "workspace on the same path", repInfo.Id, repInfo.Server,
                        wkPath);
                    continue;
                }

                mLog.DebugFormat(
                    "New Workspace {0}@{1} at '{2}'.",
                    repInfo.Id,
                    repInfo.Server,
                    wkPath);

                if (Directory.Exists(wkPath))
                    BackupExistingDirectory(wkPath);

                WorkspaceInfo wkInfo = CreateNewCloudDriveWorkspace(
                    wkPath, repInfo);

                    // TryAdd leaves any existing entry for the same repository id untouched.
                    localWorkspacesByRepId.TryAdd(repInfo.Id, new DriveWorkspaceInfo(
                        repInfo.Server,
                        repInfo.Id,
                        wkInfo,
                        NewChangesInWk.Build(
                            wkInfo, new BuildWorkspacekIsRelevantNewChange()),
                        lastUpdateTimeUtcTicks: DateTime.MinValue.Ticks,
                        lastFullUpdatedChangesetId: -1,
                        belbenexConnectionSnapshot: null,
                        lastTreesSecurityModifiedTime: DateTime.MinValue.Ticks));
            }
        }

        /// <summary>
        /// Registers the repository and creates a workspace named cloud-drive-&lt;repository
        /// GUID&gt; at wkPath. It then sets a sample selector for name@server, calls
        /// SetAsGameUIWorkspace on it and enables the full-update flag.
        /// </summary>
        static WorkspaceInfo CreateNewCloudDriveWorkspace(
            string wkPath, RepositoryInfo repInfo)
        {
            RepositorySpecResolverProvider.UpdateRepository(repInfo);

            Guid repGuid = repInfo.GUID;

            WorkspaceInfo wkInfo = new WorkspaceInfo(
                $"cloud-drive-{repGuid}",
                wkPath,
                repGuid,
                WorkspaceInfo.WorkspaceType.CloudDrive);

            CmConnection.Get()
                .GetCloudDriveWorkspaceHandler()
                .CreateCloudDriveWorkspace(wkInfo, false);

            string selectorString = SelectorBuilder.GetSampleSelector(
                $"{repInfo.Name}@{repInfo.Server}", null);

            CmConnection.Get().GetSelectorHandler().SetSelector(
                wkInfo, selectorString);

            CmConnection.Get().GetWorkspaceTreeHandler()
                .SetAsGameUIWorkspace(wkInfo);

            FullUpdateFlagStorage.Enable(wkInfo);

            return wkInfo;
        }

        /// <summary>
        /// Renames the directory to the first free name in the sequence X.backup, X.backup.1,
        /// X.backup.2. Example: with X.backup and X.backup.1 present, X becomes X.backup.2.
        /// </summary>
        static void BackupExistingDirectory(string wkPath)
        {
            string backupWkPath = wkPath + ".backup";
            int version = 0;

            while (Directory.Exists(backupWkPath))
                backupWkPath = $"{wkPath}.backup.{++version}";

            Directory.Move(wkPath, backupWkPath);
        }

        /// <summary>
        /// Walks up from the workspace's parent, deleting each directory that is empty or holds
        /// only .DS_Store. It stops at the first other content or at cloudDriveRootPath, which is
        /// never deleted. Any error ends the walk and is only logged.
        /// </summary>
        static void TryDeleteEmtpyWorkspacePathHierachy(
            string wkPath, string cloudDriveRootPath)
        {
            string currentTreeNode = Path.GetDirectoryName(wkPath);

            try
            {
                while (!PathHelper.IsSamePath(currentTreeNode, cloudDriveRootPath))
                {
                    string[] treeNodeFileSystemEntries =
                        Directory.GetFileSystemEntries(currentTreeNode);

                    if (treeNodeFileSystemEntries.Length > 1)
                        return;

                    if (treeNodeFileSystemEntries.Length == 1)
                    {
                        // A lone .DS_Store is deleted, so a folder holding only it counts as
                        // empty.
                        if (Path.GetFileName(treeNodeFileSystemEntries[0]) != ".DS_Store")
                            return;

                        File.Delete(treeNodeFileSystemEntries[0]);
                    }

                    Directory.Delete(currentTreeNode, false);

                    currentTreeNode = Path.GetDirectoryName(currentTreeNode);
                }
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "Cannot delete parent path '{0}' for workspace '{1}'. Error: {2}",
                    currentTreeNode, wkPath, ex.Message);
            }
        }

        /// <summary>
        /// Parses the display form of the server string and returns its OriginalUrl, which
        /// GetWorkspacePath uses as the organization folder name.
        /// </summary>
        static string GetOrganizationFromCloudServer(string cloudServer)
        {
            string plasticServerString =
                CmConnection.Get().GetBuildPlasticServer().FromString(
                    ResolveServer.ToDisplayString(cloudServer)).OriginalUrl;

            return plasticServerString;
        }

        static readonly ILog mLog = LogManager.GetLogger("CloudDrive");
    }
}
