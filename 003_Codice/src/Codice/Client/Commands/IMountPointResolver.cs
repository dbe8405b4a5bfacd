/*
 * Contract resolving one cm path into its mount point with path, its repository info or its
 * repository spec.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.Commands
{
    public interface IMountPointResolver
    {
        MountPointWithPath GetMountPointFromPath(string cmpath);
        RepositoryInfo GetRepositoryInfoFromPath(string cmpath);
        RepositorySpec GetRepositorySpecFromPath(string cmpath);
    }
}
