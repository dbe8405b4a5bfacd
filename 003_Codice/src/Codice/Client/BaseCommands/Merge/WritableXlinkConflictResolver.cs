/*
 * Resolves a writable xlink conflict by running a nested merge inside the repository the xlink
 * points to and storing that merge result on the conflict. ResolveConflict is the core path. It
 * builds a mount point for the xlink and derives a merge source for the xlinked repository:
 * repository, destination branch, changeset resolution and cloaked rules. It then runs
 * FindMerge.FindForXlinkConflicResolution and records the outcome through conflict.Resolve. Nested
 * writable xlink conflicts that come back resolved are copied into ResolvedConflicts.
 * UpdateResolvedConflict reruns the nested merge for an already resolved conflict.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using Codice.Client.BaseCommands.Update;
using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;

namespace Codice.Client.BaseCommands.Merge
{
    public class WritableXlinkConflictResolver
    {
        public static void TryToResolveConflict(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            MountPoint mount,
            ClientWritableXlinkConflict conflict,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            IOperationsHandler opHandler,
            IWorkspaceTreeHandler treeHandler)
        {
            // A manual merge that is not a copy merge needs an ancestor picked by the user, so
            // automatic resolution stops here. ResolveConflict takes that ancestor through
            // manualAncestorCsetId.
            if (!conflict.IsCopyMerge
                && IsAncestorNeeded(mergeSource))
                return;

            // Passing -1 means no manual ancestor, so StartingMerge is not added to the nested
            // merge options.
            ResolveConflict(
                wkInfo,
                mergeSource, mount, conflict,
                changedTree,
                -1,
                storeMergeProgress,
                opHandler,
                treeHandler);
        }

        public static void UpdateResolvedConflict(
            WorkspaceInfo wkInfo,
            ClientWritableXlinkConflict conflict,
            MountPoint xlinkMount,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            IOperationsHandler opHandler,
            IWorkspaceTreeHandler treeHandler)
        {
            if (!conflict.IsResolved())
                return;

            // Only a conflict that is resolved and has a recorded nested merge source can be
            // recomputed.
            if (conflict.XlinkMergeSource == null)
                return;

            // The result may include conflicts to be resolved, so the previous results
            // are discarded
            conflict.XlinkMergeSubSetResult = null;

            // This is set before the search so that the rerun receives the conflicts already
            // solved inside the xlink.
            conflict.XlinkMergeSource.PreviousSolvedConflicts = conflict.ResolvedConflicts;
            conflict.XlinkMergeResult = FindMerge.FindForXlinkConflicResolution(
                wkInfo,
                conflict.XlinkMergeSource,
                xlinkMount, changedTree,
                storeMergeProgress, opHandler, treeHandler);
        }

        public static void ResolveConflict(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            MountPoint mount,
            ClientWritableXlinkConflict conflict,
            TreeChangedNode changedTree,
            long manualAncestorCsetId,
            StoreMergeProgress storeMergeProgress,
            IOperationsHandler opHandler,
            IWorkspaceTreeHandler treeHandler)
        {
            MountPoint xlinkMount = XlinkMountPointBuilder.BuildXlinkMountPoint(conflict, mount);

            MergeSource xlinkMergeSource = GetMergeSource(mergeSource, conflict, manualAncestorCsetId);

            // A caller-supplied ancestor changeset marks the nested merge as a starting merge. The
            // default -1 leaves the options produced by GetMergeSource untouched.
            if (manualAncestorCsetId != -1)
                xlinkMergeSource.mergeOptions |= MergeOptions.StartingMerge;

            MergeResult result = FindMerge.FindForXlinkConflicResolution(
                wkInfo,
                xlinkMergeSource,
                xlinkMount, changedTree,
                storeMergeProgress, opHandler, treeHandler);

            // Resolve runs before the null check, so the conflict records the merge source and
            // result even when the search returned no result.
            conflict.Resolve(xlinkMergeSource, result);

            if (result == null || result.ResultConflicts == null)
                return;

            FillSolvedXlinkWritableConflicts(
                result.ResultConflicts.WritableXlinkConflicts,
                conflict.ResolvedConflicts);
        }

        static void FillSolvedXlinkWritableConflicts(
            MergeConflictArray writableXlinkConflicts,
            MergeConflictArray resolvedConflicts)
        {
            // Resolved entries are appended to the existing array, so entries added by earlier
            // calls remain.
            if (writableXlinkConflicts.Count == 0)
                return;

            foreach (WritableXlinkConflict conflict in writableXlinkConflicts)
            {
                if (!conflict.IsResolved())
                    continue;

                resolvedConflicts.Add(conflict);
            }
        }

        internal static MergeCloakedInfo GetMountCloakedInfo(
            WritableXlinkConflict conflict, MergeCloakedInfo parentCloakedInfo)
        {
            if (parentCloakedInfo == null)
                return null;

            // Rules and options are reused from the parent; only the mount path is recomputed for
            // the xlink.
            MergeCloakedInfo result = new MergeCloakedInfo();

            result.CloakedRules = parentCloakedInfo.CloakedRules;
            result.Options = parentCloakedInfo.Options;

            // A conflict without a destination side uses the source path. Example: parent mount
            // "/" with xlink path "/lib" gives "/lib", while parent "/sub" gives "/sub/lib".
            string mountPath = conflict.Dst == null ? conflict.Src.Path : conflict.Dst.Path;

            result.MountPath = parentCloakedInfo.MountPath == "/" ?
                mountPath : parentCloakedInfo.MountPath + mountPath;

            return result;
        }

        static MergeSource GetMergeSource(
            MergeSource containerMergeSource,
            ClientWritableXlinkConflict conflict,
            long manualAncestorCsetId)
        {
            // The repository is the one the conflicting xlink targets. The destination branch is
            // translated into that repository before ResolveWritableXlinkMergeSource assembles the
            // source.
            RepositoryInfo wReps = GetWritableXlinkConflictRepositoryInfo(
                containerMergeSource.repInfo, conflict);

            long destinationBranchId = GetDestinationBranchId(containerMergeSource, conflict);

            MergeSource result = ResolveWritableXlinkMergeSource.GetMergeSource(
                containerMergeSource,
                conflict, wReps, destinationBranchId, manualAncestorCsetId,
                new ResolveChangesetXlink());

            // Cloaked info is derived only when the container merge carries some; otherwise the
            // result keeps what the builder set.
            if (containerMergeSource.CloakedInfo == null)
                return result;

            result.CloakedInfo = GetMountCloakedInfo(conflict, containerMergeSource.CloakedInfo);

            return result;
        }

        static long GetDestinationBranchId(
            MergeSource containerMergeSource,
            ClientWritableXlinkConflict conflict)
        {
            // The values 0 and -1 are returned unchanged without any server lookup. Any other
            // value is a branch id in the container repository.
            if (containerMergeSource.dstBrId == 0)
                return 0;

            if (containerMergeSource.dstBrId == -1)
                return -1;

            // At this point, the containDestinationBranchId is an actual branch id.
            // Let's find the corresponding branch in the repository containing the xlinks.

            BranchInfo containerDestinationBranch = CmConnection.Get().GetBranchHandler(
                containerMergeSource.repInfo.Server)
                .GetBranchInfo(containerMergeSource.repInfo.Id, containerMergeSource.dstBrId);

            if (containerDestinationBranch == null)
            {
                // A missing container branch aborts with BR_NOT_FOUND, naming the branch as
                // "br:<id>@<repository spec>".
                throw new CmException("BR_NOT_FOUND",
                    string.Format("br:{0}@{1}",
                        containerMergeSource.dstBrId,
                        containerMergeSource.repInfo.GetRepSpec().ToDisplayString()));
            }

            string wkPath = string.Empty;
            // The destination branch is expanded through the xlink with an empty workspace path,
            // passing the container branch for both branch arguments. When no expansion branch is
            // found, the result is -1.
            ClientXlink xlink = XlinkResolver.Get().ConvertXlinkToClientXlink(
                GetXlinkForDestinationBranch(conflict), containerMergeSource.repInfo);
            BranchInfo expansionBranch = ClientXlinkBranchExpander.GetXlinkExpansionBranchInfo(
                wkPath,
                xlink,
                containerDestinationBranch, containerDestinationBranch, false, null);

            return expansionBranch == null ? -1 : expansionBranch.BranchId;
        }

        static Codice.CM.Common.Tree.Xlink GetXlinkForDestinationBranch(
            ClientWritableXlinkConflict conflict)
        {
            // The lookup follows a fixed priority: the result diff's xlink, then the destination
            // side, then the source base xlink, and finally the source xlink itself.
            if (conflict.ResultDiff != null)
                return conflict.ResultDiff.Xlink;
            if (conflict.Dst != null)
                return conflict.Dst.Xlink;
            if (conflict.Src.BaseXlink != null)
                return conflict.Src.BaseXlink;

            return conflict.Src.Xlink;
        }

        public static RepositoryInfo GetWritableXlinkConflictRepositoryInfo(
            RepositoryInfo containerRepInfo, ClientWritableXlinkConflict conflict)
        {
            // A copy merge reads the repository from the source xlink. Any other merge reads it
            // from the destination side, which must then be present.
            Codice.CM.Common.Tree.Xlink xlink = conflict.IsCopyMerge ?
                conflict.Src.Xlink : conflict.Dst.Xlink;

            return XlinkResolver.Get().GetRepositoryInfo(xlink, containerRepInfo);
        }

        static bool IsAncestorNeeded(MergeSource source)
        {
            // Manual merge options mean the user picks the ancestor, which TryToResolveConflict
            // treats as a reason to stop.
            return MergeOptionsChecker.IsManual(source.mergeOptions);
        }

        /// <summary>
        /// Supplies changeset ids for xlinks to ResolveWritableXlinkMergeSource through an explicit
        /// interface implementation that delegates to XlinkResolver.
        /// </summary>
        internal class ResolveChangesetXlink : ResolveWritableXlinkMergeSource.IResolveXlinkChangeset
        {
            long ResolveWritableXlinkMergeSource.IResolveXlinkChangeset.Resolve(
                RepositoryInfo repInfo,
                Codice.CM.Common.Tree.Xlink xlink)
            {
                return XlinkResolver.Get().GetChangesetId(repInfo, xlink);
            }
        }
    }
}
