/*
 * Turns a list of mounts into loaded mounts, each keyed by the mount's own path, and sorts them
 * with the path-matching sorter. A null input returns null. Lists of zero or one item come back
 * unsorted because there is nothing to order.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.Client.Common.MountPointResolvers
{
    internal static class LoadedMountPointsBuilder
    {
        internal static List<LoadedMountPoint> GetSortedLoadedMountPoints(
            IList<MountPointWithPath> mounts)
        {
            if (mounts == null)
                return null;

            List<LoadedMountPoint> result = GetLoadedMountPoints(mounts);

            if (result.Count <= 1)
                return result;

            result.Sort(new LoadedMountPointLoadingPathComparer(
                PathHelper.GetPathMatchSorter()));
            return result;
        }

        static List<LoadedMountPoint> GetLoadedMountPoints(
            IList<MountPointWithPath> mounts)
        {
            List < LoadedMountPoint > result = new List<LoadedMountPoint>();

            foreach (MountPointWithPath mount in mounts)
                result.Add(new LoadedMountPoint(mount.MountPath, mount));

            return result;
        }
    }
}
