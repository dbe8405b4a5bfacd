/*
 * Lists the mounts touched by a merge. The list starts with the given mount, then adds, depth
 * first, the xlinked mount of each resolved writable xlink conflict, and recurses into that
 * xlink's own merge result. Copy-merge conflicts whose source xlink was added are skipped. Each
 * xlink mount id is built from the xlink GUID and the parent mount id.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Merge.Restorer.Finder
{
    public class InvolvedMountsSearcher
    {
        public InvolvedMountsSearcher(
            WorkspaceInfo wkInfo,
            IWorkspaceItemFinder wkItemFinder)
        {
            mWkInfo = wkInfo;
            mWkItemFinder = wkItemFinder;
        }

        public IList<MountPointWithPath> GetMountsInvolvedOnMerge(
            MountPointWithPath mount,
            MergeResult merges)
        {
            // The given mount is always element 0; InvolvedTreeProvider loads its base tree from
            // that element.
            var involvedMounts = new List<MountPointWithPath>();

            involvedMounts.Add(mount);
            AddMergesMounts(mount, merges, involvedMounts);

            return involvedMounts;
        }

        void AddMergesMounts(
            MountPointWithPath mount,
            MergeResult merges,
            IList<MountPointWithPath> involvedMounts)
        {
            // A null result or null conflicts end this recursion branch.
            if (merges == null || merges.ResultConflicts == null)
                return;

            if (merges.ResultConflicts.WritableXlinkConflicts.Count == 0)
                return;

            // The path resolver is built only once there is at least one writable xlink conflict,
            // and it serves the whole loop.
            MergePathResolver pathResolver = MergePathResolverBuilder.BuildPathResolver(
                mWkInfo, mount, mWkItemFinder);

            foreach (ClientWritableXlinkConflict conflict in merges.ResultConflicts.WritableXlinkConflicts)
            {
                if (!conflict.IsResolved())
                    continue;

                // ignore islands, they are just added to the workspace
                // we just continue the iteration
                if (conflict.IsCopyMerge && 
                    conflict.Src.Status == Codice.CM.Common.Merge.Difference.DiffNodeStatus.Added)
                {
                    continue;
                }

                var involvedMount = BuildMountPoint(conflict, mount, pathResolver);

                involvedMounts.Add(involvedMount);

                // A subset result takes precedence when present; otherwise the full xlink merge
                // result is used.
                MergeResult xlinkMergeResult = conflict.XlinkMergeSubSetResult == null ?
                    conflict.XlinkMergeResult :
                    conflict.XlinkMergeSubSetResult;

                // Order is depth first: an xlink's nested mounts are listed right after it and
                // before its next sibling conflict.
                AddMergesMounts(involvedMount, xlinkMergeResult, involvedMounts);
            }
        }

        MountPointWithPath BuildMountPoint(
            ClientWritableXlinkConflict conflict,
            MountPointWithPath mount,
            MergePathResolver pathResolver)
        {
            // A copy merge takes the xlink from the source side; any other merge takes it from the
            // destination side.
            DiffXlinkChanged conflictDiff = conflict.IsCopyMerge ? conflict.Src : conflict.Dst;

            string conflictPath = pathResolver.GetDifferencePath(conflictDiff);
            // When the resolver gives no path, the path is built by joining the mount's CM path
            // with the diff path.
            if (string.IsNullOrEmpty(conflictPath))
                conflictPath = mount.GetFullCmPath(conflictDiff.Path);

            // The id is built the same way InvolvedTreeProvider builds it, so the
            // IsXlinkContentNeeded equality checks match.
            return new MountPointWithPath(
                MountPointId.BuildForXlink(conflictDiff.Xlink.GUID, mount.Id),
                XlinkResolver.Get().GetValidRepositorySpec(conflictDiff.Xlink, mount.RepSpec),
                conflictPath);
        }

        WorkspaceInfo mWkInfo;
        IWorkspaceItemFinder mWkItemFinder;
    }
}
