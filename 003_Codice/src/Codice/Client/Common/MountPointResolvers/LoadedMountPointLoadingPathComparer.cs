/*
 * Orders loaded mounts only by their loading path and hands every comparison to the injected
 * string comparer, so the mount itself never affects the order.
 */
using System.Collections.Generic;


namespace Codice.Client.Common.MountPointResolvers
{
    internal class LoadedMountPointLoadingPathComparer : IComparer<LoadedMountPoint>
    {
        public LoadedMountPointLoadingPathComparer(IComparer<string> pathComparer)
        {
            mPathComparer = pathComparer;
        }

        public int Compare(LoadedMountPoint x, LoadedMountPoint y)
        {
            return mPathComparer.Compare(x.LoadingPath, y.LoadingPath);
        }

        IComparer<string> mPathComparer;
    }
}
