/*
 * Forces an immediate sync of one workspace on one server, or only a refresh of that server's
 * workspace list. The server string is normalised first and then looked up in the shared server
 * index. If the workspace is not indexed yet, the list is refreshed once and the lookup is retried
 * before giving up.
 */
using Codice.Client.Common;
using Codice.CM.Common;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace VcsTray.CloudDrive.Monitoring;

internal static class ForceSyncOperations
{
    internal static async Task ForceSyncWorskspaceAsync(
        string cloudServer,
        RepId workspaceRepId,
        ConcurrentDictionary<string, WorkspacesServerInfo> indexedServerInfos,
        SyncStatus syncStatus,
        string cloudDriveRootPath,
        IOrganizationsUpdateListener organizationsUpdateListener,
        SemaphoreSlim workspacesSyncThrottle,
        CancellationToken cancellationToken)
    {
        // The normalised server string is the key used for every later lookup in
        // indexedServerInfos.
        cloudServer = ResolveServer.FromUserInput(cloudServer, CmConnection.Get().UnityOrgResolver);

        // An invalid RepId means no particular workspace was asked for, so only the server's
        // workspace list is refreshed.
        if (workspaceRepId.Equals(RepId.Invalid))
        {
            await UpdateWorkspaceLists.TryUpdateWorkspacesForServerAsync(
                cloudServer, indexedServerInfos, syncStatus,
                cloudDriveRootPath, organizationsUpdateListener,
                cancellationToken);
            return;
        }

        if (cancellationToken.IsCancellationRequested)
            return;

        // Either the server or the workspace is unknown, so the list is refreshed and both lookups
        // are repeated. If the workspace is still absent after one refresh, the method returns
        // without syncing or reporting anything.
        if (!indexedServerInfos.TryGetValue(cloudServer, out WorkspacesServerInfo serverInfo) ||
            !serverInfo.WorkspacesByRepId.TryGetValue(workspaceRepId, out DriveWorkspaceInfo driveWkInfo))
        {
            await UpdateWorkspaceLists.TryUpdateWorkspacesForServerAsync(
                cloudServer, indexedServerInfos, syncStatus,
                cloudDriveRootPath, organizationsUpdateListener,
                cancellationToken);

            if (!indexedServerInfos.TryGetValue(cloudServer, out serverInfo))
                return;

            if (!serverInfo.WorkspacesByRepId.TryGetValue(workspaceRepId, out driveWkInfo))
                return;
        }

        // The list refresh can take long enough for cancellation to arrive, so the token is
        // checked again before the sync starts.
        if (cancellationToken.IsCancellationRequested)
            return;

        await SyncCloudDriveWorkspaces.TrySync(
            serverInfo, driveWkInfo, syncStatus, workspacesSyncThrottle, cancellationToken);
    }
}
