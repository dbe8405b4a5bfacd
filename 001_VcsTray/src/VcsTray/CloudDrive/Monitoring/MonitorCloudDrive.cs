/*
 * Runs and controls the background monitoring of cloud drive workspaces over the shared server
 * index. StartAsync launches three periodic loops together under a fresh cancellation source: one
 * refreshes servers, one refreshes each server's workspace list and one syncs workspaces.
 * StopAsync cancels them and waits for all three to end. Both take mSyncLock, so start and stop
 * never interleave. ForceSyncAsync performs one full pass in order (servers, then each server's
 * list, then each workspace) using the application token, so it does not depend on whether the
 * loops are running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.Client.Common;
using Codice.Client.Common.WebApi;
using Codice.Client.Common.WebApi.Responses;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Client.Commands.WkTree;

namespace VcsTray.CloudDrive.Monitoring;

internal class MonitorCloudDrive
{
    internal MonitorCloudDrive(
        ConcurrentDictionary<string, WorkspacesServerInfo> indexedServerInfos,
        TimeSpan updateOrganizationsPeriod,
        TimeSpan updateWorkspaceListPeriod,
        TimeSpan updateWorkspacePeriod,
        SyncStatus syncStatus,
        string cloudDriveRootPath,
        IPlasticWebRestApi restApi,
        IOrganizationsUpdateListener organizationsUpdateListener,
        ISyncErrorListener syncErrorListener,
        SemaphoreSlim workspacesSyncThrottle,
        CancellationToken appCancellationToken)
    {
        mIndexedServerInfos = indexedServerInfos;
        mUpdateOrganizationsPeriod = updateOrganizationsPeriod;
        mUpdateWorkspaceListPeriod = updateWorkspaceListPeriod;
        mUpdateWorkspacePeriod = updateWorkspacePeriod;
        mSyncStatus = syncStatus;
        mCloudDriveRootPath = cloudDriveRootPath;
        mRestApi = restApi;
        mOrganizationsUpdateListener = organizationsUpdateListener;
        mSyncErrorListener = syncErrorListener;
        mWorkspacesSyncThrottle = workspacesSyncThrottle;
        mAppCancellationToken = appCancellationToken;
    }

    /// <summary>
    /// Runs one pass step by step, with each await finishing before the next starts. It uses
    /// mAppCancellationToken and not the loops' token, so a forced sync still works after
    /// StopAsync.
    /// </summary>
    internal async Task ForceSyncAsync()
    {
        await UpdateServers.TryUpdateAsync(
            mIndexedServerInfos, mSyncStatus, mCloudDriveRootPath,
            mRestApi, mOrganizationsUpdateListener, mAppCancellationToken);

        // Enumerates a snapshot from ToArray, so servers added or removed while the pass runs
        // cannot break the loop.
        foreach (KeyValuePair<string, WorkspacesServerInfo> entry in
            mIndexedServerInfos.ToArray())
        {
            WorkspacesServerInfo serverInfo = entry.Value;

            await UpdateWorkspaceLists.TryUpdateWorkspacesForServerAsync(
                serverInfo.Server, mIndexedServerInfos, mSyncStatus,
                mCloudDriveRootPath, mOrganizationsUpdateListener,
                mAppCancellationToken);

            // The snapshot is taken after the list refresh above, so workspaces just added to this
            // server's map are included in the sync.
            foreach (KeyValuePair<RepId, DriveWorkspaceInfo> entryForWkInfo in
                serverInfo.WorkspacesByRepId.ToArray())
            {
                DriveWorkspaceInfo driveWorkspaceInfo = entryForWkInfo.Value;

                await SyncCloudDriveWorkspaces.TrySync(
                    serverInfo,
                    driveWorkspaceInfo,
                    mSyncStatus,
                    mWorkspacesSyncThrottle,
                    mAppCancellationToken);
            }
        }
    }

    /// <summary>
    /// Returns false without starting anything when the loops already run; otherwise returns true.
    /// Task.Run moves the three loops off the caller's context, and Task.WhenAll makes mSyncTask
    /// finish only when all three have ended.
    /// </summary>
    internal async Task<bool> StartAsync()
    {
        await mSyncLock.WaitAsync();
        try
        {
            // A non-null mSyncTask marks the loops as running; StopAsync clears it.
            if (mSyncTask != null)
                return false;

            mSyncCancellationTokenSource = new CancellationTokenSource();

            mSyncTask = Task.Run(() => Task.WhenAll(
                UpdateServers.AutoUpdateAsync(
                    mIndexedServerInfos,
                    mUpdateOrganizationsPeriod,
                    mSyncStatus,
                    mCloudDriveRootPath,
                    mRestApi,
                    mOrganizationsUpdateListener,
                    mSyncErrorListener,
                    mSyncCancellationTokenSource.Token),
                UpdateWorkspaceLists.AutoUpdateAsync(
                    mIndexedServerInfos,
                    mUpdateWorkspaceListPeriod,
                    mSyncStatus,
                    mCloudDriveRootPath,
                    mOrganizationsUpdateListener,
                    mSyncErrorListener,
                    mSyncCancellationTokenSource.Token),
                SyncCloudDriveWorkspaces.AutoSyncAsync(
                    mIndexedServerInfos,
                    mUpdateWorkspacePeriod,
                    mSyncStatus,
                    mSyncErrorListener,
                    mWorkspacesSyncThrottle,
                    mSyncCancellationTokenSource.Token)));
        } finally
        {
            mSyncLock.Release();
        }

        return true;
    }

    /// <summary>
    /// Returns false when nothing is running. Otherwise it cancels the loops, waits for them to
    /// finish, then clears the task and disposes the cancellation source, in that order, so a
    /// following StartAsync can create fresh ones.
    /// </summary>
    internal async Task<bool> StopAsync()
    {
        await mSyncLock.WaitAsync();
        try
        {
            if (mSyncTask == null)
                return false;

            mSyncCancellationTokenSource.Cancel();

            await mSyncTask;

            mSyncTask = null;

            mSyncCancellationTokenSource.Dispose();
            mSyncCancellationTokenSource = null;
        }
        finally
        {
            mSyncLock.Release();
        }

        return true;
    }

    /// <summary>
    /// The field is copied to a local once, so a concurrent StopAsync setting it to null cannot
    /// slip in between the check and the use. When stopped, an already-cancelled token is returned.
    /// </summary>
    internal CancellationToken GetCancellationToken()
    {
        CancellationTokenSource syncCancellationTokenSource = mSyncCancellationTokenSource;
        if (syncCancellationTokenSource != null)
            return syncCancellationTokenSource.Token;

        return new CancellationToken(canceled: true);
    }

    readonly ConcurrentDictionary<string, WorkspacesServerInfo> mIndexedServerInfos;
    readonly TimeSpan mUpdateOrganizationsPeriod;
    readonly TimeSpan mUpdateWorkspaceListPeriod;
    readonly TimeSpan mUpdateWorkspacePeriod;
    readonly SyncStatus mSyncStatus;
    readonly string mCloudDriveRootPath;
    readonly IPlasticWebRestApi mRestApi;
    readonly IOrganizationsUpdateListener mOrganizationsUpdateListener;
    readonly ISyncErrorListener mSyncErrorListener;
    readonly SemaphoreSlim mWorkspacesSyncThrottle;
    readonly CancellationToken mAppCancellationToken;

    /// <summary>
    /// Volatile because GetCancellationToken reads these fields without taking mSyncLock.
    /// </summary>
    volatile Task mSyncTask;
    volatile CancellationTokenSource mSyncCancellationTokenSource;

    /// <summary>
    /// One-slot async lock that serialises StartAsync and StopAsync.
    /// </summary>
    readonly SemaphoreSlim mSyncLock = new SemaphoreSlim(1);

    static readonly ILog mLog = LogManager.GetLogger("CloudDrive");
}
