using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using AppUiFramework;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.CM.Common;
using Codice.CM.Common.Workspaces;

using Codice.Utils;

using static VcsTray.CloudDrive.CloudDriveLink;

using PlasticGui;
using PlasticGui.EventTracking;

using VcsTray.CloudDrive.Monitoring;

namespace VcsTray.CloudDrive
{
    internal static class OpenCloudDriveFolder
    {
        internal static void FromAppTrayIcon(string cloudDrivePath)
        {
            TrackFeatureUseEvent.For(
                GetEventCloudOrganization.Default(),
                "open drive folder");

            List<WorkspaceInfo> wkList = GetCloudDriveWorkspaces.FromDataStore();

            //[Linux only]: If there are more than 1 workspace created in the clouddrive folder, open clouddrive folder
            //Otherwise, open the only workspace if exists.

            string pathToBeOpened = wkList.Count == 1 ? wkList[0].ClientPath : cloudDrivePath;
            FileSystemOperation.OpenInExplorer(pathToBeOpened);
        }

        internal static void FromOpenDriveLink(string cloudDrivePath)
        {
            TrackFeatureUseEvent.For(
                GetEventCloudOrganization.Default(),
                "click open cloud drive link");

            FileSystemOperation.OpenInExplorer(cloudDrivePath);
        }

        internal static async Task FromOpenWorkspaceLinkWithSync(
            Workspace workspace,
            ConcurrentDictionary<string, WorkspacesServerInfo> indexedServerInfos,
            string cloudDriveRootPath,
            string defaultCloudAlias,
            SyncStatus syncStatus,
            IOrganizationsUpdateListener organizationsUpdateListener,
            SemaphoreSlim workspacesSyncThrottle,
            CancellationToken cancellationToken)
        {
            TrackFeatureUseEvent.For(
                GetEventCloudOrganization.Default(),
                "click open cloud drive link");

            // Combines the organization and the default cloud alias into the key for the server
            // cache.
            string cloudServer = CloudServer.BuildFullyQualifiedName(
                workspace.OrganizationName, defaultCloudAlias);

            // Use the local cache information (see <windriveshellextension>/workspaceinfocache.cs).
            if (indexedServerInfos.TryGetValue(cloudServer, out WorkspacesServerInfo serverInfo))
            {
                string workspacePath = Path.Combine(
                    cloudDriveRootPath,
                    ResolveServer.ToDisplayString(cloudServer),
                    workspace.WorkspaceName);

                // Matches the cached workspace by expected path, ignoring case, so a renamed or
                // moved one misses here and falls through to the repository lookup.
                DriveWorkspaceInfo cachedWkInfo = serverInfo.WorkspacesByRepId.Values.FirstOrDefault(
                    wk => wk.WorkspaceInfo.ClientPath.Equals(
                        workspacePath, StringComparison.OrdinalIgnoreCase));

                if (cachedWkInfo != null)
                {
                    FileSystemOperation.OpenInExplorer(cachedWkInfo.WorkspaceInfo.ClientPath);
                    await SyncCloudDriveWorkspaces.TrySync(
                        serverInfo, cachedWkInfo, syncStatus, workspacesSyncThrottle, cancellationToken);
                    return;
                }
            }

            // If the repository id can't be resolved, nothing opens.
            if (!TryGetRepIdFromWorkspaceName(workspace.WorkspaceName, cloudServer, out RepId wkRepId))
                return;

            // Open in explorer immediately with the information already present in the local cache.
            //
            // If the local cache is not initialized or perform a refresh
            // of the cache to handle scenarios as renaming or moving a workspace on cloud.
            // This update is needed because the local cache is only built by vcstray
            // at startup or after a "manual" update (the one that can be forced with the "refresh" button)
            // happens causing issues (vcstray is not aware of the existence of the new information).
            if (!indexedServerInfos.TryGetValue(cloudServer, out serverInfo)
                || !serverInfo.WorkspacesByRepId.TryGetValue(wkRepId, out DriveWorkspaceInfo driveWkInfo))
            {
                // Refreshes this server's cache entry so that workspaces created, renamed or moved
                // since the last refresh can be found.
                await UpdateWorkspaceLists.TryUpdateWorkspacesForServerAsync(
                    cloudServer,
                    indexedServerInfos,
                    syncStatus,
                    cloudDriveRootPath,
                    organizationsUpdateListener,
                    cancellationToken);

                // If they can't be resolved, then the workspace was moved or deleted on cloud after
                // the open drive link is clicked. Nothing to do in this case!
                if (!indexedServerInfos.TryGetValue(cloudServer, out serverInfo))
                    return;

                if (!serverInfo.WorkspacesByRepId.TryGetValue(wkRepId, out driveWkInfo))
                    return;
            }

            // Opens the folder before syncing, so the user sees it without waiting on the sync.
            FileSystemOperation.OpenInExplorer(driveWkInfo.WorkspaceInfo.ClientPath);

            // Make sure current workspace is up to date. This is needed because the open drive link
            // can be clicked before the cloud drive process
            await SyncCloudDriveWorkspaces.TrySync(
                serverInfo, driveWkInfo, syncStatus, workspacesSyncThrottle, cancellationToken);
        }

        internal static void FromOpenWorkspaceLinkWithoutSync(
            Workspace workspace,
            string cloudDriveRootPath)
        {
            TrackFeatureUseEvent.For(
                GetEventCloudOrganization.Default(),
                "click open cloud drive link");

            // The folder path uses the raw organization name, unlike the sync path, which uses the
            // server display string; nothing opens when the folder doesn't exist.
            string workspacePath = Path.Combine(
                cloudDriveRootPath, workspace.OrganizationName, workspace.WorkspaceName);

            if (!Directory.Exists(workspacePath))
                return;

            FileSystemOperation.OpenInExplorer(workspacePath);
        }

        private static bool TryGetRepIdFromWorkspaceName(
            string workspaceName,
            string server,
            out RepId repId)
        {
            // First of all, we handle the case where a workspace is conflicted when it's created,
            // which implies that the name won't match the repository name.
            // See FindShareForWorkspace(...) within ServerDriveManager.cs for more details.
            try
            {
                // Any exception, from the share lookup or the repository lookup, makes this return
                // false with RepId.Invalid.
                Codice.CM.Interfaces.ICloudWorkspaceHandler cloudWkHandler = CmConnection.Get()
                    .GetCloudWorkspaceHandler(server);

                WorkspaceShareInfo share = cloudWkHandler.GetWorkspaceSharesForCallingUser()
                 .Find(shareInfo => shareInfo.Name.Equals(workspaceName, StringComparison.OrdinalIgnoreCase));

                if (share != null)
                {
                    repId = share.RepositoryId;
                    return true;
                }

                // When the workspace is created
                RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(
                    RepositorySpec.BuildFromNameAndResolvedServer(workspaceName, server));

                repId = repInfo.Id;
                return true;
            }
            catch (Exception)
            {
            }

            repId = RepId.Invalid; ;
            return false;
        }
    }
} // namespace VcsTray.CloudDrive
