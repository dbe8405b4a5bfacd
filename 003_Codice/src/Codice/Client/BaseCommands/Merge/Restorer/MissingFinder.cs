/*
 * Precomputes, for each mount point a merge involves, which items the merge needs that are missing
 * from the workspace, so later lookups by mount id are plain dictionary reads. Build first finds
 * the involved mounts and gets one server tree covering them. It then builds a moved-item finder
 * from the workspace's internal changes tree while holding the tree handler's reader lock.
 * MissingInfoBuilder combines that tree, the cloaked filter and the moved finder into a map from
 * mount id to MountMissingInfo. The finder keeps that map for its whole life and hands entries out
 * through GetMountMissingInfo.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Merge.Restorer.Finder;
using Codice.Client.Commands;
using Codice.Client.BaseCommands.Config;

namespace Codice.Client.BaseCommands.Merge.Restorer
{
    internal class MissingFinder : IMissingFinder
    {
        /// <summary>
        /// The tree and the moved finder must both exist before MissingInfoBuilder runs, and the
        /// map it returns becomes the finder's only state.
        /// </summary>
        internal static MissingFinder Build(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeResult merges,
            ICloakedFilter wkCloakedFilter,
            IWorkspaceTreeHandler treeHandler)
        {
            TreeNode tree = GetInvolvedServerTree(wkInfo, mount, merges, treeHandler);
            
            IMovedFinder movedFinder = BuildMovedFinder(wkInfo, treeHandler);

            Dictionary<MountPointId, MountMissingInfo> missingInfo =
                MissingInfoBuilder.Build(wkInfo, mount, tree, wkCloakedFilter, movedFinder);

            return new MissingFinder(missingInfo);
        }

        public MountMissingInfo GetMountMissingInfo(MountPointId mountId)
        {
            MountMissingInfo result;

            if (mMissingInfo.TryGetValue(mountId, out result))
                return result;

            // An id absent from the map is an error rather than a null result, so a caller asking
            // for an xlink mount the builder did not cover gets an exception.
            throw new System.Exception(
                string.Format("The missing info for mount point {0}", mountId));
        }

        static IMovedFinder BuildMovedFinder(
            WorkspaceInfo wkInfo, IWorkspaceTreeHandler treeHandler)
        {
            // The changes tree is read through an unsafe accessor, so the reader lock covers the
            // whole build and is released in finally even when the build throws.
            treeHandler.AcquireReaderLock(wkInfo);

            try
            {
                return MovedCachedFinder.Build(
                    wkInfo,
                    treeHandler.UnsafeGetInternalChangesTree(wkInfo),
                    treeHandler);
            }
            finally
            {
                treeHandler.ReleaseReaderLock(wkInfo);
            }
        }

        /// <summary>
        /// InvolvedMountsSearcher picks the mounts the merge touches, and InvolvedTreeProvider
        /// returns a single server tree covering just that list.
        /// </summary>
        static TreeNode GetInvolvedServerTree(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeResult merges,
            IWorkspaceTreeHandler treeHandler)
        {
            IList<MountPointWithPath> involvedMounts = GetMountsInvolvedOnMerge(
                wkInfo, mount, merges, treeHandler);

            InvolvedTreeProvider provider = new InvolvedTreeProvider(wkInfo, treeHandler);

            return provider.GetTreeForInvolvedMounts(involvedMounts);
        }

        static IList<MountPointWithPath> GetMountsInvolvedOnMerge(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeResult merges,
            IWorkspaceTreeHandler treeHandler)
        {
            InvolvedMountsSearcher searcher = new InvolvedMountsSearcher(wkInfo, treeHandler);
            return searcher.GetMountsInvolvedOnMerge(mount, merges);
        }

        MissingFinder(Dictionary<MountPointId, MountMissingInfo> missingInfo)
        {
            mMissingInfo = missingInfo;
        }

        /// <summary>
        /// Starts empty, but the only constructor replaces it with the builder's map.
        /// </summary>
        Dictionary<MountPointId, MountMissingInfo> mMissingInfo =
            new Dictionary<MountPointId, MountMissingInfo>();
    }
}
