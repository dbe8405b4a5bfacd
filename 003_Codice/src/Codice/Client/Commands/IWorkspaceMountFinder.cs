/*
 * Contract for finding a workspace's mount points by id, workspace path, cm path or repository. It
 * also returns the chain of parent mounts for a cm path.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.Commands
{
    public interface IWorkspaceMountFinder
    {
        /// <summary>
        /// The only lookup here that takes a bFailIfDoesntExist flag.
        /// </summary>
        MountPointWithPath GetMountPointFromId(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            bool bFailIfDoesntExist);

        MountPointWithPath GetMountPointFromPath(
            WorkspaceInfo wkInfo,
            string path);

        MountPointWithPath GetMountPointFromCmPath(
            WorkspaceInfo wkInfo,
            string path);

        /// <summary>
        /// Same arguments as GetMountPointFromCmPath, exposed under a separate name.
        /// </summary>
        MountPointWithPath UnsafeGetMountPointFromCmPath(
            WorkspaceInfo wkInfo,
            string cmPath);

        /// <summary>
        /// Returns a list of mounts for one cm path rather than a single mount.
        /// </summary>
        IList<MountPointWithPath> GetMountPointsParentsOfFromRootToBottom(
            WorkspaceInfo wkInfo,
            string cmPath);

        /// <summary>
        /// Repository lookup overloads: by RepositoryInfo here and by RepositorySpec below.
        /// </summary>
        MountPointWithPath GetMountPointFromRep(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo);

        MountPointWithPath GetMountPointFromRep(
            WorkspaceInfo wkInfo,
            RepositorySpec repSpec);
    }
}
