/*
 * Pairs a mount with the path it is loaded under, so that lists of mounts can be sorted by that
 * path.
 */
using Codice.CM.Common.Mount;

namespace Codice.Client.Common.MountPointResolvers
{
    internal class LoadedMountPoint
    {
        internal LoadedMountPoint(
            string loadingPath, MountPointWithPath mount)
        {
            mLoadingPath = loadingPath;
            mMount = mount;
        }

        internal string LoadingPath { get { return mLoadingPath; } }
        internal MountPointWithPath Mount { get { return mMount; } }

        string mLoadingPath;
        MountPointWithPath mMount;
    }
}
