using System;
using System.Collections.Concurrent;
using System.Threading;

using Codice.CM.Common;

namespace VcsTray.CloudDrive.Monitoring;

/// <summary>
/// The cloud-drive workspaces of one server, by repository. UpdateSemaphore lets one update of
/// the list run at a time.
/// </summary>
internal class WorkspacesServerInfo
{
    internal readonly string Server;
    internal readonly ConcurrentDictionary<RepId, DriveWorkspaceInfo> WorkspacesByRepId =
        new ConcurrentDictionary<RepId, DriveWorkspaceInfo>();
    internal readonly SemaphoreSlim UpdateSemaphore = new SemaphoreSlim(1);

    internal WorkspacesServerInfo(string server)
    {
        Server = server;
    }

    long mLastUpdateTimeUtcTicks = DateTime.MinValue.Ticks;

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
