/*
 * Holds the state kept for one cloud drive workspace, and lets the threads that load, refresh and
 * sync workspaces share it. The server, repository id, workspace and change tracker are fixed at
 * construction. The last full-update changeset, the connection snapshot and the security time are
 * plain mutable fields. The last update time is read and written atomically through Interlocked,
 * and a one-slot semaphore is available to keep one sync per workspace.
 */
using System;
using System.Threading;

using Codice.Client.Common.FsNodeReaders;
using Codice.CM.Common;

namespace VcsTray.CloudDrive.Monitoring;

internal class DriveWorkspaceInfo
{
    internal readonly string Server;
    internal readonly RepId RepId;
    internal readonly WorkspaceInfo WorkspaceInfo;
    internal readonly INewChangesInWk NewChangesInWorkspace;

    internal long LastFullUpdatedChangesetId;
    internal BelbenexConnectionSnapshot BelbenexConnectionSnapshot;
    internal long LastTreesSecurityModifiedTime;

    /// <summary>
    /// Starts with a count of 1, so only one caller at a time can hold it.
    /// </summary>
    internal readonly SemaphoreSlim SyncSemaphore = new SemaphoreSlim(1);

    internal DriveWorkspaceInfo(
        string server,
        RepId repId,
        WorkspaceInfo wkInfo,
        INewChangesInWk newChangesInWk,
        long lastUpdateTimeUtcTicks,
        long lastFullUpdatedChangesetId,
        BelbenexConnectionSnapshot belbenexConnectionSnapshot,
        long lastTreesSecurityModifiedTime)
    {
        RepId = repId;
        Server = server;
        WorkspaceInfo = wkInfo;
        NewChangesInWorkspace = newChangesInWk;
        mLastUpdateTimeUtcTicks = lastUpdateTimeUtcTicks;
        LastFullUpdatedChangesetId = lastFullUpdatedChangesetId;
        BelbenexConnectionSnapshot = belbenexConnectionSnapshot;
        LastTreesSecurityModifiedTime = lastTreesSecurityModifiedTime;
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this default is always replaced by
    /// the constructor's argument.
    /// </summary>
    long mLastUpdateTimeUtcTicks = DateTime.MinValue.Ticks;

    /// <summary>
    /// Uses Interlocked so that reads and writes of the 64-bit value are atomic, even on a 32-bit
    /// process where a plain long read could tear.
    /// </summary>
    internal long LastUpdateTimeUtcTicks
    {
        get
        {
            return Interlocked.Read(ref mLastUpdateTimeUtcTicks);
        }

        set
        {
            Interlocked.Exchange(ref mLastUpdateTimeUtcTicks, value);
        }
    }
}
