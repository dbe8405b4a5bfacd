/*
 * Finds the repository that a workspace has mounted at its root path "/". A failure is reported as
 * false instead of an exception.
 */
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace VcsTray.CloudDrive.Monitoring;

internal static class GetWorkspaceRepositoryInfo
{
    internal static RepositoryInfo Get(WorkspaceInfo wkInfo)
    {
        var repMountPoint = CmConnection.Get().GetWorkspaceTreeHandler().GetMountPointFromCmPath(
            wkInfo, "/");

        // Returns null when the workspace has no mount point at the root.
        if (repMountPoint == null)
            return null;

        return RepositorySpecResolverProvider.Get().GetRepInfo(repMountPoint.RepSpec);
    }

    /// <summary>
    /// Any exception from the lookup is swallowed, so the caller only sees false and a null
    /// repInfo, whether the lookup failed or found no mount point.
    /// </summary>
    internal static bool TryGet(WorkspaceInfo wkInfo, out RepositoryInfo repInfo)
    {
        try
        {
            repInfo = Get(wkInfo);
            return repInfo != null;
        }
        catch
        {
            repInfo = null;
            return false;
        }
    }
}
