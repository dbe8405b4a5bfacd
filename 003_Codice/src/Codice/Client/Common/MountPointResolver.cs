/*
 * Resolves a repository path to the workspace mount that serves it, and from that mount to its
 * repository spec or repository info, by scanning a list of loaded mount points that is built on
 * first use. GetMountPointFromPath is the only lookup. The two repository getters build on it and
 * pass its null result through. Unresolved xlinks, keyed by mount path, make a matching mount
 * count as absent.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Replication;
using Codice.Client.Commands;
using Codice.Client.Common.MountPointResolvers;

namespace Codice.Client.Common
{
    public class MountPointResolver : IMountPointResolver
    {
        public MountPointResolver(
            IList<MountPointWithPath> mountPoints,
            IRepositorySpecResolver repSpecResolver)
            : this(mountPoints, null, repSpecResolver)
        {
        }

        public MountPointResolver(
            IList<MountPointWithPath> mountPoints,
            Dictionary<string, Exception> unresolvedXlinks,
            IRepositorySpecResolver repSpecResolver)
        {
            mMountPoints = mountPoints;
            mUnresolvedXlinks = unresolvedXlinks;
            mRepSpecResolver = repSpecResolver;
        }

        /// <summary>
        /// Takes the first mount, in reversed builder order, whose loading path
        /// WorkspacePath.InCmPath accepts for cmpath. If that mount is an unresolved xlink, the
        /// answer is null; the scan does not fall back to an enclosing mount.
        /// </summary>
        public MountPointWithPath GetMountPointFromPath(string cmpath)
        {
            IList<LoadedMountPoint> mountPointsSorted = GetLoadedMountPoints();

            foreach (LoadedMountPoint mount in mountPointsSorted)
            {
                if (!WorkspacePath.InCmPath(cmpath, mount.LoadingPath))
                    continue;

                if (IsUnresolvedXlink(mount))
                    return null;

                return mount.Mount;
            }

            return null;
        }

        bool IsUnresolvedXlink(LoadedMountPoint mount)
        {
            // A null or empty dictionary means every mount resolved.
            if (mUnresolvedXlinks == null || (mUnresolvedXlinks.Count == 0))
                return false;

            return mUnresolvedXlinks.ContainsKey(mount.Mount.MountPath);
        }

        public RepositoryInfo GetRepositoryInfoFromPath(string cmpath)
        {
            MountPointWithPath mount = GetMountPointFromPath(cmpath);
            if (mount == null)
                return null;

            return mRepSpecResolver.GetRepInfo(mount.RepSpec);
        }

        public RepositorySpec GetRepositorySpecFromPath(string cmpath)
        {
            MountPointWithPath mount = GetMountPointFromPath(cmpath);
            if (mount == null)
                return null;

            return mount.RepSpec;
        }

        IList<LoadedMountPoint> GetLoadedMountPoints()
        {
            if (mLoadedMountPoints == null)
            {
                // The list is built once and kept, so changes made to the mount list after the
                // first lookup are not seen. List.Reverse flips the builder's order in place, so
                // the workspace root, which TreeMountPointResolver asserts the builder puts first,
                // is tried last.
                mLoadedMountPoints = LoadedMountPointsBuilder.GetSortedLoadedMountPoints(
                    mMountPoints);

                mLoadedMountPoints.Reverse();
            }

            return mLoadedMountPoints;
        }

        IList<MountPointWithPath> mMountPoints;
        Dictionary<string, Exception> mUnresolvedXlinks;
        IRepositorySpecResolver mRepSpecResolver;
        List<LoadedMountPoint> mLoadedMountPoints;
    }
}
