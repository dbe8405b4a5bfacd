using System;
using System.Threading.Tasks;

namespace VcsTray.CloudDrive.Monitoring;

/// <summary>
/// Notified of a sync failure; the returned task lets the caller await the handling.
/// </summary>
internal interface ISyncErrorListener
{
    Task OnSyncFailedAsync(Exception ex);
}
