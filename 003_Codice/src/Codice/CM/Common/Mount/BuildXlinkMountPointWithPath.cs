/*
 * Builds the mount point for an xlink nested under a parent mount. Its id chains the xlink GUID to
 * the parent's id, its repository spec is resolved against the parent's repository name and
 * server, and its path is the parent's full path joined with the relative one.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Mount
{
    public static class BuildXlinkMountPointWithPath
    {
        public static MountPointWithPath Build(
            Xlink xlink,
            string relativeCmPath,
            MountPointWithPath parentMount)
        {
            return new MountPointWithPath(
                MountPointId.BuildForXlink(xlink.GUID, parentMount.Id),
                GetValidXlinkRepositorySpec.Get(xlink, parentMount.RepSpec.Name,
                    parentMount.RepSpec.Server),
                parentMount.GetFullCmPath(relativeCmPath));
        }
    }
}
