/*
 * Rewrites lock item paths in place to be relative to their mount through the mount's
 * GetRelativeCmPath; root mounts and null or empty collections are left unchanged.
 */
using Codice.CM.Common.Mount;
using Codice.CM.Common; 
using System.Collections.Generic;

namespace Codice.CM.WorkspaceServer.Lock
{
    internal static class ServerPathConverter
    {
        internal static void ConvertLocalPathsToServerPaths(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount, ICollection<ExtendedLockRepItem> localLocks)
        {
            if (mount.IsRoot)
                return;

            if (localLocks == null || localLocks.Count == 0)
                return;

            foreach (ExtendedLockRepItem item in localLocks)
                item.SetNewCmPath(mount.GetRelativeCmPath(item.CmPath));
        }
    }
}
