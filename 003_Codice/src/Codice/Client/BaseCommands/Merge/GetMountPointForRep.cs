/*
 * Resolves the mount point to use for a repository. With no mount path it returns the tree
 * handler's mount for that repository. With a path it returns the mount at that path, throwing
 * InvalidMountPointException if that mount belongs to another repository.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Merge
{
    public static class GetMountPointForRep
    {
        public static MountPointWithPath Get(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            string mountCmPath,
            IWorkspaceTreeHandler treeHandler)
        {
            if (string.IsNullOrEmpty(mountCmPath))
                return treeHandler.GetMountPointFromRep(wkInfo, repInfo);

            MountPointWithPath mountCmPathMountPoint = treeHandler.GetMountPointFromCmPath(wkInfo, mountCmPath);

            if (!mountCmPathMountPoint.RepSpec.EqualsToRepInfo(repInfo))
                throw new InvalidMountPointException(mountCmPathMountPoint, wkInfo);

            return mountCmPathMountPoint;
        }
    }
}
