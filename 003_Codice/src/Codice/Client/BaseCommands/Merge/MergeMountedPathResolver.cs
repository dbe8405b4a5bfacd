/*
 * Resolves merge paths for a mount point that is not the workspace root. Each path first goes
 * through the mount's GetFullCmPath and is then resolved by the base MergePathResolver logic.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Merge
{
    public class MergeMountedPathResolver : MergePathResolver
    {
        public MergeMountedPathResolver(
            MergePathResolver.IPathFinder finder,
            MountPointWithPath mount)
            : base(finder)
        {
            mMount = mount;
        }

        /// <summary>
        /// Only the path is mapped; the item id is passed through unchanged.
        /// </summary>
        protected override string GetValidPath(string path, object itemId)
        {
            return base.GetValidPath(GetMountCmPath(path), itemId);
        }

        string GetMountCmPath(string path)
        {
            return mMount.GetFullCmPath(path);
        }

        MountPointWithPath mMount;
    }
}
