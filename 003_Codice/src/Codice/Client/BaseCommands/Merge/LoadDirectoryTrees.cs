/*
 * For each mount point, resolves its repository's server and fetches a recursive, directory-only
 * tree of one changeset from the root. mountPoints and csets are parallel: csets[i] is read for
 * mountPoints[i], so csets needs at least as many entries. Results keep mount order.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge
{
    internal static class LoadDirectoryTrees
    {
        internal static List<TreeNode> Load(
            List<MountPoint> mountPoints,
            List<long> csets)
        {
            List<TreeNode> result = new List<TreeNode>(mountPoints.Count);

            for (int i = 0; i < mountPoints.Count; i++)
            {
                RepositoryInfo repInfo = RepositorySpecResolverProvider.Get()
                    .GetRepInfo(mountPoints[i].RepSpec);

                Codice.CM.Interfaces.IItemHandler itemHandler =
                    CmConnection.Get().GetItemHandler(repInfo.Server);

                result.Add(itemHandler.GetChangesetTree(
                    repInfo.Id, csets[i],
                    "/", TreeOptions.Recursive | TreeOptions.OnlyDirectories));
            }

            return result;
        }
    }
}
