/*
 * Computes the merge result for a workspace mount and post-processes it. The public entry points
 * funnel into CalculateMergeResult. When mergeSource.dstBrId is 0, it first checks for another
 * operation in progress and passes on the completed merges. It then gathers the workspace changes,
 * asks the operations handler for the merge and, if conflicts exist, restores xlink destinations,
 * filters already-merged items, resolves read-only xlinks and expands writable xlinks. Incoming
 * merges also turn on secured trees, load cloaked rules and run restriction checks afterwards.
 * CalculateMergeResult clears the UseSecuredTrees flag on the shared MergeSource on both of its
 * return paths.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.Client.GameUI.Merge;

namespace Codice.Client.BaseCommands.Merge
{
    public static class FindMerge
    {
        /// <summary>
        /// Hands the previously solved conflicts to the calculation through the merge source and
        /// runs Find. It then updates that list against the new result and assigns it back to the
        /// source, so the source ends up pointing at solvedConflicts whatever the calculation set
        /// meanwhile.
        /// </summary>
        public static MergeResult FindWithSolvedConflicts(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            MountPoint mount,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            MergeConflictArray solvedConflicts,
            bool bIsIncomingMerge,
            IOperationsHandler opHandler,
            IWorkspaceTreeHandler treeHandler,
            ICloakedRulesLoader cloakedRulesLoader)
        {
            mergeSource.PreviousSolvedConflicts = solvedConflicts;

            MergeResult res = Find(
                wkInfo,
                mergeSource,
                mount,
                changedTree,
                storeMergeProgress,
                bIsIncomingMerge,
                opHandler,
                treeHandler,
                cloakedRulesLoader);

            SolvedConflicts.Update(res, solvedConflicts);

            mergeSource.PreviousSolvedConflicts = solvedConflicts;

            return res;
        }

        /// <summary>
        /// When dstBrId is 0, the workspace must first accept a standard command. For an incoming
        /// merge it sets UseSecuredTrees and, unless cloaked info was already supplied, loads it.
        /// After the calculation it runs the subbranch, writable-xlink and read-only-xlink
        /// restriction checks, and the pending-file-conflict completion step may replace the result
        /// that is returned.
        /// </summary>
        public static MergeResult Find(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            MountPoint mount,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            bool bIsIncomingMerge,
            IOperationsHandler opHandler,
            IWorkspaceTreeHandler treeHandler,
            ICloakedRulesLoader cloakedRulesLoader)
        {
            if (mergeSource.dstBrId == 0)
            {
                ApplicableWorkspaceCommandsChecker.CheckCommand(
                    wkInfo, WorkspaceCommandType.Standard);
            }

            if (bIsIncomingMerge)
            {
                mergeSource.mergeOptions |= MergeOptions.UseSecuredTrees;

                if (mergeSource.CloakedInfo == null)
                {
                    mergeSource.CloakedInfo = GetCloakedInfo(
                        wkInfo, mount, treeHandler, cloakedRulesLoader);
                }
            }

            MergeResult result = CalculateMergeResult(
                wkInfo, mergeSource, mount,
                changedTree, storeMergeProgress,
                opHandler, treeHandler);

            if (!bIsIncomingMerge)
                return result;

            Codice.Client.BaseCommands.Merge.IncomingChanges.SubbranchRestriction.Check(
                mergeSource.srcCsetId, mergeSource.dstCsetId, result);

            Codice.Client.BaseCommands.Merge.IncomingChanges.WritableXlinkConflictBackwardEditionRestriction.Check(result);

            Codice.Client.BaseCommands.Merge.IncomingChanges.ReadonlyXlinkRestriction.Check(result);

            result = Codice.Client.BaseCommands.Merge.IncomingChanges.CompleteFindMergeWithPendingIncomingFileConflicts.
                Complete(wkInfo, result, treeHandler);

            return result;
        }

        /// <summary>
        /// Runs the bare calculation with secured trees, skipping the cloaked rules, restriction
        /// checks and completion step of Find, and reports whether the raw result has any conflict
        /// at all.
        /// </summary>
        public static bool HasIncomingMergeFileConflictsInServer(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            MountPoint mount,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            IOperationsHandler opHandler,
            IWorkspaceTreeHandler treeHandler)
        {
            mergeSource.mergeOptions |= MergeOptions.UseSecuredTrees;

            MergeResult result = CalculateMergeResult(
                wkInfo, mergeSource, mount,
                changedTree, storeMergeProgress,
                opHandler, treeHandler);

            return TotalConflictCount.Get(result) > 0;
        }

        /// <summary>
        /// Exposes the bare calculation, without Find's workspace command check or incoming-merge
        /// handling, for use while resolving xlink conflicts.
        /// </summary>
        internal static MergeResult FindForXlinkConflicResolution(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            MountPoint mount,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            IOperationsHandler opHandler,
            IWorkspaceTreeHandler treeHandler)
        {
            return CalculateMergeResult(wkInfo, mergeSource, mount,
                changedTree, storeMergeProgress,
                opHandler, treeHandler);
        }

        static MergeResult CalculateMergeResult(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            MountPoint mount,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            IOperationsHandler opHandler,
            IWorkspaceTreeHandler treeHandler)
        {
            // when it's a update merge (target workspace) we don't need to
            // filter and we don't need to store the merge progress
            if (mergeSource.dstBrId == 0)
            {
                // Describes this merge as a pending link (ancestor, source changeset, merge type).
                // This lets storeMergeProgress check for another operation in progress on the
                // mount; the merges already completed there are then handed to the calculation
                // through the merge source.
                PendingMergeLink pendingMergeLink = new PendingMergeLink(
                    mergeSource.ancestorCsetId,
                    mergeSource.srcCsetId,
                    MergeTypeTranslator.GetMergeType(mergeSource));

                storeMergeProgress.CheckOtherOperationInProgress(
                    mount, pendingMergeLink);

                mergeSource.pendingMergeLinks =
                    new SerializedPendingMergeLinks(
                        storeMergeProgress.GetCompletedMerges(mount));
            }

            ChangedNode changes = ForMountPoint.GetWkChanges(
                wkInfo, mount, changedTree, treeHandler);

            MergeResult result = opHandler.OpFindMergeFromToWorkspace(
                wkInfo, mergeSource, changes);

            // With no conflicts reported there is nothing to post-process, so the result returns
            // right after the flag reset.
            if (MergeConflictsAre.Empty(result))
            {
                // this only should be 'cause of an incoming merge
                mergeSource.mergeOptions &= ~MergeOptions.UseSecuredTrees;
                return result;
            }

            // Xlink destination changesets are restored in the result only when the merge source
            // carries workspace changes.
            if (mergeSource.wkChanges != null)
            {
                WritableXlinkPendingChanges.RestoreDestinationCsetOnMergeResult(
                    wkInfo, mount.Id, result, treeHandler);
            }

            // when it's a update merge (target workspace) we don't need to
            // filter and we don't need to store the merge progress
            if (mergeSource.dstBrId == 0)
                FilterAlreadyMerged(
                    wkInfo, storeMergeProgress, mergeSource, result, mount);

            ResolveReadonlyXlinkConflitsToClientXlinks(
                result.ResultConflicts, mount.RepSpec);

            ExplodeWritableXlinks(
                wkInfo,
                mergeSource,
                result,
                mount,
                changedTree,
                storeMergeProgress,
                opHandler,
                treeHandler);

            // this only should be 'cause of an incoming merge
            mergeSource.mergeOptions &= ~MergeOptions.UseSecuredTrees;

            return result;
        }

        /// <summary>
        /// Resolves each read-only xlink conflict against the parent repository spec; a null or
        /// empty list is a no-op.
        /// </summary>
        static void ResolveReadonlyXlinkConflitsToClientXlinks(
            MergeTreeResult mergeResult, RepositorySpec parentRepSpec)
        {
            if (mergeResult.ReadonlyXlinkConflicts == null)
                return;

            if (mergeResult.ReadonlyXlinkConflicts.Count == 0)
                return;

            foreach (ReadonlyXlinkConflict conflict in mergeResult.ReadonlyXlinkConflicts)
                ReadonlyXlinkConflictResolver.ResolveXlinks(conflict, parentRepSpec);
        }

        /// <summary>
        /// A null or empty list is a no-op. Unresolved writable xlink conflicts go to the resolver
        /// to try to resolve them. Resolved ones get a mount point built for the xlink from the
        /// parent mount, and their conflict is updated within that mount.
        /// </summary>
        static void ExplodeWritableXlinks(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            MergeResult merges,
            MountPoint mount,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            IOperationsHandler opHandler,
            IWorkspaceTreeHandler treeHandler)
        {
            if (merges.ResultConflicts.WritableXlinkConflicts == null)
                return;

            if (merges.ResultConflicts.WritableXlinkConflicts.Count == 0)
                return;

            foreach (ClientWritableXlinkConflict conflict in
                merges.ResultConflicts.WritableXlinkConflicts)
            {
                if (!conflict.IsResolved())
                {
                    WritableXlinkConflictResolver.TryToResolveConflict(
                        wkInfo,
                        mergeSource,
                        mount,
                        conflict,
                        changedTree,
                        storeMergeProgress,
                        opHandler,
                        treeHandler);
                    continue;
                }

                MountPoint conflictMount = XlinkMountPointBuilder.
                    BuildXlinkMountPoint(conflict, mount);

                WritableXlinkConflictResolver.UpdateResolvedConflict(
                    wkInfo,
                    conflict,
                    conflictMount,
                    changedTree,
                    storeMergeProgress,
                    opHandler,
                    treeHandler);
            }
        }

        /// <summary>
        /// A null storeMergeProgress turns the already-merged filter off.
        /// </summary>
        static void FilterAlreadyMerged(
            WorkspaceInfo wkInfo,
            StoreMergeProgress storeMergeProgress,
            MergeSource source,
            MergeResult merges,
            MountPoint mount)
        {
            if (storeMergeProgress == null)
                return;

            AlreadyMergedFilter.ApplyFilter(
                wkInfo, storeMergeProgress, source, merges, mount);
        }

        /// <summary>
        /// Collects cloaked rules in the order workspace, client, global, looking up global rules
        /// for the mount's repository. It returns null when there is no loader or no rule at all,
        /// which leaves CloakedInfo unset. Matching is made case-insensitive when PathHelper
        /// reports a case-insensitive file system. The mount path is "/" for the root mount and
        /// otherwise the path the tree handler reports for the mount id.
        /// </summary>
        static MergeCloakedInfo GetCloakedInfo(
            WorkspaceInfo wkInfo,
            MountPoint mount,
            IWorkspaceTreeHandler treeHandler,
            ICloakedRulesLoader cloakedRulesLoader)
        {
            if (cloakedRulesLoader == null)
                return null;

            List<string> cloakedRules = new List<string>();
            cloakedRules.AddRange(cloakedRulesLoader.GetWorkspaceRules());
            cloakedRules.AddRange(cloakedRulesLoader.GetClientRules());
            cloakedRules.AddRange(cloakedRulesLoader.GetGlobalRules(mount.RepSpec));

            if (cloakedRules.Count == 0)
                return null;

            MergeCloakedInfo result = new MergeCloakedInfo();
            result.CloakedRules = cloakedRules;
            result.Options = CloakedOptions.WkCloakedRulesFromClient;

            if (PathHelper.IsCaseInsensitiveFs())
                result.Options |= CloakedOptions.CaseInsensitiveMatching;

            if (mount.Id.IsRoot)
            {
                result.MountPath = "/";
                return result;
            }

            result.MountPath = treeHandler.GetMountPointFromId(
                wkInfo, mount.Id, true).MountPath;

            return result;
        }
    }
}
