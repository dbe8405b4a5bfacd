/*
 * Builds mount point data for the xlinked repository in an xlink conflict. Each builder picks the
 * source side of the conflict for a copy merge and the destination side otherwise. It derives the
 * mount id from the xlink's GUID and the parent mount id, and resolves the xlinked repository spec
 * against the parent's spec through XlinkResolver. The builders differ in the path they attach: a
 * client path from the merge path resolver, a path mapped through the parent mount, or no path at
 * all.
 */
using Codice.Client.Commands.Merge;
using Codice.Client.Common.Xlinks;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Merge
{
    public static class XlinkMountPointBuilder
    {
        public static MountPointWithPath BuildXlinkMountPointWithClientPath(
            IExplodedXlinkConflict eXlinkConflict,
            MountPoint parentMount,
            MergePathResolver pathResolver)
        {
            // Makes the same side choice as GetXlinkDiffForWritableConflict, done inline for the
            // exploded conflict type.
            DiffXlinkChanged xlink = eXlinkConflict.IsCopyMerge ? eXlinkConflict.Src : eXlinkConflict.Dst;

            return new MountPointWithPath(
                MountPointId.BuildForXlink(xlink.Xlink.GUID, parentMount.Id),
                XlinkResolver.Get().GetValidRepositorySpec(xlink.Xlink, parentMount.RepSpec),
                pathResolver.GetDifferencePath(xlink));
        }

        /// <summary>
        /// The path here is the xlink's path mapped through the parent mount's GetFullCmPath, not
        /// through a path resolver.
        /// </summary>
        public static MountPointWithPath BuildXlinkMountPointWithServerPath(
            WritableXlinkConflict wXlinkConflict,
            MountPointWithPath parentMount)
        {
            DiffXlinkChanged xlink = GetXlinkDiffForWritableConflict(wXlinkConflict);

            return new MountPointWithPath(
                MountPointId.BuildForXlink(xlink.Xlink.GUID, parentMount.Id),
                XlinkResolver.Get().GetValidRepositorySpec(xlink.Xlink, parentMount.RepSpec),
                parentMount.GetFullCmPath(xlink.Path));
        }

        public static MountPoint BuildXlinkMountPoint(
            WritableXlinkConflict wXlinkConflict,
            MountPoint parentMount)
        {
            DiffXlinkChanged xlink = GetXlinkDiffForWritableConflict(wXlinkConflict);

            return new MountPoint(
                MountPointId.BuildForXlink(xlink.Xlink.GUID, parentMount.Id),
                XlinkResolver.Get().GetValidRepositorySpec(xlink.Xlink, parentMount.RepSpec));
        }

        /// <summary>
        /// Builds only the id, starting from a parent id rather than from a whole mount point.
        /// </summary>
        public static MountPointId BuildXlinkMountPointId(
            WritableXlinkConflict wXlinkConflict,
            MountPointId parentMount)
        {
            return MountPointId.BuildForXlink(GetXlinkDiffForWritableConflict(wXlinkConflict).Xlink.GUID,
                parentMount);
        }

        static DiffXlinkChanged GetXlinkDiffForWritableConflict(
            WritableXlinkConflict wXlinkConflict)
        {
            return wXlinkConflict.IsCopyMerge ? wXlinkConflict.Src : wXlinkConflict.Dst;
        }
    }
}
