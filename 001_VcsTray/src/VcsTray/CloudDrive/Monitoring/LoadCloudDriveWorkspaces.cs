/*
 * Rebuilds the in-memory index of cloud drive workspaces from the workspaces registered on disk,
 * grouped first by server and then by repository id. Each workspace is checked in turn: it must
 * lie under the cloud drive root, it must be the first one seen for its server and repository, and
 * its root node must be readable. A workspace that fails any of these is deleted, not indexed.
 * Delete failures are only logged, so one bad workspace never stops the loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.CM.WorkspaceServer.DataStore.Configuration;

namespace VcsTray.CloudDrive.Monitoring;

internal static class LoadCloudDriveWorkspaces
{
    internal static void FromDisk(
        string cloudDriveRootPath,
        ConcurrentDictionary<string, WorkspacesServerInfo> indexedServerInfos,
        CancellationToken cancelToken)
    {
        // Makes sure the root folder exists even when there are no workspaces to load.
        if (!Directory.Exists(cloudDriveRootPath))
            Directory.CreateDirectory(cloudDriveRootPath);

        var cloudDriveWkHandler = CmConnection.Get().GetCloudDriveWorkspaceHandler();

        var wkInfos = cloudDriveWkHandler.GetCloudDriveWorkspaceList();

        if (wkInfos == null ||
            wkInfos.Count == 0)
            return;

        var wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

        foreach (WorkspaceInfo wkInfo in wkInfos)
        {
            try
            {
                // Cancellation returns at once and leaves indexedServerInfos holding only the
                // workspaces loaded so far.
                if (cancelToken.IsCancellationRequested)
                    return;

                // A workspace outside the cloud drive root is not managed here, so it is removed
                // from disk.
                if (!PathHelper.IsContainedOn(wkInfo.ClientPath, cloudDriveRootPath))
                {
                    TryDeleteWorkspace(wkInfo, cloudDriveWkHandler);
                    continue;
                }

                UpgradeWorkspaceMetadataAfterOrgUnification.UpgradeIfNeeded(wkInfo);

                // Stays -1 for workspaces already marked by the check below. Only a workspace
                // being marked for the first time records its currently loaded changeset here and
                // gets the full-update flag enabled.
                long lastFullUpdatedChangesetId = -1;

                if (!wkTreeHandler.IsGameUIWorkspace(wkInfo))
                {
                    lastFullUpdatedChangesetId = wkTreeHandler.GetLoadedChangeset(wkInfo);
                    wkTreeHandler.SetAsGameUIWorkspace(wkInfo);
                    FullUpdateFlagStorage.Enable(wkInfo);
                }

                RepId wkRepId = RepId.Invalid;
                string wkServer = string.Empty;

                // The root node is read with the Unsafe accessor, so the reader lock must be held
                // around it. The finally block releases the lock even when the read throws.
                wkTreeHandler.AcquireReaderLock(wkInfo);

                try
                {
                    WorkspaceTreeNode wkRootNode = wkTreeHandler.UnsafeGetInternalNodeFromCmPath(
                        wkInfo, "/");
                    wkRepId = wkRootNode.RevInfo.RepId;
                    wkServer = wkRootNode.RepSpec.Server;
                }
                finally
                {
                    wkTreeHandler.ReleaseReaderLock(wkInfo);
                }

                // GetOrAdd creates the server entry the first time any workspace of that server is
                // seen.
                WorkspacesServerInfo wkServerInfo = indexedServerInfos.GetOrAdd(wkServer,
                    s => new WorkspacesServerInfo(s));

                // Only one workspace per server and repository is indexed. The first one found is
                // kept, and each later copy is logged and deleted.
                if (wkServerInfo.WorkspacesByRepId.TryGetValue(wkRepId, out DriveWorkspaceInfo wkReadFromDisk))
                {
                    mLog.ErrorFormat("Cloud workpace {0}@{1} is loaded twice at '{2}' & '{3}'. " +
                        "Workspace at '{3}' is deleted.",
                        wkRepId, wkServer, wkReadFromDisk.WorkspaceInfo.ClientPath, wkInfo.ClientPath);

                    TryDeleteWorkspace(wkInfo, cloudDriveWkHandler);
                    continue;
                }

                // Both the last update time and the security modified time start at
                // DateTime.MinValue ticks, so the first sync pass finds them older than any real
                // timestamp.
                wkServerInfo.WorkspacesByRepId.TryAdd(wkRepId, new DriveWorkspaceInfo(
                    wkServer,
                    wkRepId,
                    wkInfo,
                    NewChangesInWk.Build(wkInfo, new BuildWorkspacekIsRelevantNewChange()),
                    DateTime.MinValue.Ticks,
                    lastFullUpdatedChangesetId,
                    BelbenexConnectionSnapshot.Store.Read(wkInfo),
                    DateTime.MinValue.Ticks));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Discarded workspace {0}. It cannot be read from disk. Error:{1}{2}{3}",
                    wkInfo.Id, ex.Message, Environment.NewLine, ex.StackTrace);
                TryDeleteWorkspace(wkInfo, cloudDriveWkHandler);
            }
        }
    }

    /// <summary>
    /// Logs a failed delete instead of throwing, so callers inside the load loop can carry on with
    /// the next workspace.
    /// </summary>
    static void TryDeleteWorkspace(
        WorkspaceInfo wk,
        ICloudDriveWorkspaceHandler workspaceHandler)
    {
        try
        {
            workspaceHandler.DeleteCloudDriveWorkspace(wk, false);
        }
        catch (Exception ex)
        {
            mLog.ErrorFormat("Workspace {0} cannot be deleted. Error:{1}{2}{3}",
                wk.Id, ex.Message, Environment.NewLine, ex.StackTrace);
        }
    }

    static readonly ILog mLog = LogManager.GetLogger("CloudDrive");
}
