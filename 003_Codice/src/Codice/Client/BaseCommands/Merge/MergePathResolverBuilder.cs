/*
 * Chooses the merge path resolver for a mount. The workspace root gets a plain MergePathResolver,
 * and any other mount gets MergeMountedPathResolver, which maps each path through the mount first.
 * The workspace overload builds a WorkspaceNodeFinder as the path finder before making that
 * choice.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Merge
{
    public static class MergePathResolverBuilder
    {
        public static MergePathResolver BuildPathResolver(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            IWorkspaceItemFinder wkItemFinder)
        {
            MergePathResolver.IPathFinder finder = BuildWorkspaceNodeFinder(
                wkInfo, mount, wkItemFinder);
            return BuildPathResolver(mount, finder);
        }

        public static MergePathResolver BuildPathResolver(
            MountPointWithPath mount,
            MergePathResolver.IPathFinder finder)
        {
            // The root mount skips the mount path mapping.
            if (mount.IsWorkspaceRoot)
                return new MergePathResolver(finder);

            return new MergeMountedPathResolver(finder, mount);
        }

        public static WorkspaceNodeFinder BuildWorkspaceNodeFinder(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            IWorkspaceItemFinder wkItemFinder)
        {
            return new WorkspaceNodeFinder(wkInfo, mount, wkItemFinder);
        }
    }
}
