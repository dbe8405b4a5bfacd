/*
 * Updates a workspace to the changeset and repository its selector now targets, and refuses with
 * an error, instead of merging, when local state or conflicts would need reconciling. Update locks
 * the workspace and compiles the current and target snapshots. It checks that there are no pending
 * merges or changes. It then computes a merge from the current changeset to the target, rejects
 * conflicts and cloaked rules, expands read-only xlinks into nested merges, and hands the result
 * to FastUpdateChangesApplier. Every stage is timed through the shared mStats. A cancellation or
 * refused stage from the optional progress object makes each step return null, which ends the run.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer;
using Codice.Client.BaseCommands.Config;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.BaseCommands.Update;
using Codice.Client.BaseCommands.Triggers;

using Codice.Client.Common;
using Codice.Client.Common.Threading;
using Codice.Client.Common.Xlinks;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands
{
    public class FastUpdateCmdImpl :
        CmdImpl
    {
        /// <summary>
        /// Computes the merge of a source into the workspace. It is used for the main update and
        /// again for each read-only xlink that gets expanded.
        /// </summary>
        public interface IMergeFinder
        {
            MergeResult FindMerge(
                WorkspaceInfo wkInfo,
                MergeSource source);
        }

        /// <summary>
        /// Not called in this class; it is only handed on to the changes applier.
        /// </summary>
        public interface ITreeProvider
        {
            TreeNode GetChangesetTree(
                string serverName, RepId repId, long csetNumber, string cmpath, TreeOptions options);
        }

        /// <summary>
        /// Not called in this class; it is only handed on to the changes applier.
        /// </summary>
        public interface IWorkingBranchProvider
        {
            BranchInfo TryGetWorkingBranch(
                WorkspaceInfo wkInfo, MountPointWithPath mount);
        }

        /// <summary>
        /// Passed to the read-only subtree merge finder and to the changes applier.
        /// </summary>
        public interface IConnectionProvider
        {
            IItemHandler GetItemHandler(string server);
        }

        /// <summary>
        /// Flags may be combined; each value occupies its own bit.
        /// </summary>
        [Flags]
        public enum Options
        {
            None = 0,
            SkipCheckDiskChanges = 1 << 0,
            Stats = 1 << 1,
            SkipCheckCloaked = 1 << 2
        }

        public FastUpdateCmdImpl(
            IWorkspaceTreeHandler wkTreeHandler,
            ISelectorHandler selectorHandler,
            IOperationsHandler opHandler,
            ITransactionManager trManager,
            IMergeFinder mergeFinder,
            IWorkingBranchProvider expansionRulesMergeProvider,
            ITreeProvider treeProvider,
            IConnectionProvider connProvider,
            IFastUpdateTriggerRunner triggerRunner,
            FastUpdateProgress updProgress,
            ICmdNotifier notifier) : base(notifier)
        {
            // Only these five are required. The trigger runner and progress are allowed to be null
            // and are checked before each use, while the other dependencies are stored as given.
            CmAssert.CheckForNullParams(
                wkTreeHandler, selectorHandler, opHandler, mergeFinder, treeProvider);

            mWkTreeHandler = wkTreeHandler;
            mSelectorHandler = selectorHandler;
            mOpHandler = opHandler;
            mTrManager = trManager;
            mMergeFinder = mergeFinder;
            mExpansionRulesMergeProvider = expansionRulesMergeProvider;
            mTreeProvider = treeProvider;
            mConnProvider = connProvider;
            mTriggerRunner = triggerRunner;
            mProgress = updProgress;
        }

        /// <summary>
        /// Returns a result whose Stats is always set. ApplierResult stays null when the compile
        /// step is cancelled, when the workspace is already up to date, or when a later stage stops
        /// the run. Requirement failures surface as exceptions after the workspace has been
        /// unlocked.
        /// </summary>
        public FastUpdateResult Update(WorkspaceInfo wkInfo, Options options)
        {
            // This check runs before the lock is taken, so a rejected workspace is never locked.
            if (CmConnection.Get().GetWorkspaceTreeHandler().IsGameUIWorkspace(wkInfo))
                throw new Exception(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.FastUpdCannotBePerformedInPartialWk));

            FastUpdateResult result = new FastUpdateResult();
            // The stats are recreated on every call, so figures from an earlier Update on this
            // instance are replaced.
            mStats = new FastUpdateStats();
            result.Stats = mStats;

            if (IsOptionEnabled(options, Options.Stats))
                mStats.Initialize();

            FastUpdateInfo updInfo;
            // Everything from here to the end of the apply step runs under the lock. The finally
            // below releases it on every exit path, including the early return and thrown
            // requirement errors.
            mTrManager.LockWorkspace(wkInfo, LockingOperationType.Update);

            try
            {
                updInfo = CompileUpdateInfo(wkInfo);

                // A null value means cancellation or a refused stage. The return runs the finally,
                // so the workspace is unlocked, but no triggers or disk stats run.
                if (updInfo == null)
                    return result;

                // Before-update triggers also fire when the workspace turns out to be up to date,
                // because that case returns a non-null updInfo.
                if (mTriggerRunner != null)
                    mTriggerRunner.RunBeforeUpdateTriggers(
                        wkInfo, updInfo.Current.ChangesetId, updInfo.Target.ChangesetId);

                result.ApplierResult = DoUpdate(updInfo, options);
            }
            finally
            {
                mTrManager.UnlockWorkspace(wkInfo);
                // The Finished stage is reported on every exit, and its return value is ignored.
                SetStage(FastUpdateStage.Finished);
            }

            // This is reached only when no exception was thrown and updInfo is non-null.
            mStats.CompileDiskStats();

            // After-update triggers run outside the lock. The report may wrap a null
            // ApplierResult.
            if (mTriggerRunner != null)
            {
                mTriggerRunner.RunAfterUpdateTriggers(
                    wkInfo,
                    new FastUpdateUpdatedItemsReport(wkInfo, result.ApplierResult),
                    updInfo.Current.ChangesetId,
                    updInfo.Target.ChangesetId);
            }

            return result;
        }

        /// <summary>
        /// Returns null when there is nothing to apply or a stage stops the run. Otherwise it runs
        /// calculation and then application, in that order, with the option flags turned into the
        /// booleans those steps expect.
        /// </summary>
        FastUpdateApplierResult DoUpdate(FastUpdateInfo updInfo, Options options)
        {
            if (IsUpToDate(updInfo))
                return null;

            FastUpdateMergeInfo mergeInfo = CalculateMergeInfo(
                updInfo,
                IsOptionEnabled(options, Options.SkipCheckCloaked));

            if (mergeInfo == null)
                return null;

            return ApplyServerChanges(
                mergeInfo,
                IsOptionEnabled(options, Options.SkipCheckDiskChanges));
        }

        /// <summary>
        /// This is true only when every bit of option is set in options. For example, with options
        /// = SkipCheckDiskChanges|Stats = 3 and option = Stats = 2, 3 &amp; 2 = 2, which gives
        /// true. With None (0) the test is always true.
        /// </summary>
        bool IsOptionEnabled(Options options, Options option)
        {
            return (options & option) == option;
        }

        /// <summary>
        /// Returns null on cancellation or a refused stage. Otherwise it returns the current and
        /// target snapshots, after the requirement checks have passed when an update is needed.
        /// </summary>
        FastUpdateInfo CompileUpdateInfo(
            WorkspaceInfo wkInfo)
        {
            mStats.StartTimer(FastUpdateStats.Timer.CompileInfo);

            try
            {
                if (!SetStage(FastUpdateStage.CompilingInfo))
                    return null;

                FastUpdateInfo result = new FastUpdateInfo();
                result.WkInfo = wkInfo;
                result.Current = GetCurrentConfiguration(wkInfo);

                if (IsCancelled())
                    return null;

                result.Target = GetTargetConfiguration(wkInfo);

                if (IsCancelled())
                    return null;

                // An up-to-date workspace skips the pending-merge and pending-change checks, so
                // those never block a run that has nothing to apply.
                if (IsUpToDate(result))
                    return result;

                CheckUpdateRequirement(result);

                if (IsCancelled())
                    return null;

                return result;
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.CompileInfo);
            }
        }

        /// <summary>
        /// The current snapshot is the changeset loaded in the workspace plus the repository found
        /// at the workspace root path.
        /// </summary>
        SnapshotInfo GetCurrentConfiguration(WorkspaceInfo wkInfo)
        {
            mStats.StartTimer(FastUpdateStats.Timer.GetCurrentConfiguration);

            try
            {
                SnapshotInfo result = new SnapshotInfo();
                result.ChangesetId = mWkTreeHandler.GetLoadedChangeset(wkInfo);
                result.RepInfo = mWkTreeHandler.GetRepositoryFromPath(
                    wkInfo, wkInfo.ClientPath);
                return result;
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.GetCurrentConfiguration);
            }
        }

        /// <summary>
        /// The target snapshot comes entirely from the selector handler.
        /// </summary>
        SnapshotInfo GetTargetConfiguration(WorkspaceInfo wkInfo)
        {
            mStats.StartTimer(FastUpdateStats.Timer.GetTargetConfiguration);

            try
            {
                SnapshotInfo result = new SnapshotInfo();
                result.ChangesetId = mSelectorHandler.GetTargetChangeset(wkInfo);
                result.RepInfo = mSelectorHandler.GetTargetRepInfo(wkInfo);
                return result;
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.GetTargetConfiguration);
            }
        }

        /// <summary>
        /// Both the changeset and the repository must match. For example, current changeset 12 in
        /// repository A against target 12 in B is not up to date. Each call that returns true emits
        /// the up-to-date message, and both CompileUpdateInfo and DoUpdate make this call.
        /// </summary>
        bool IsUpToDate(FastUpdateInfo updInfo)
        {
            if (updInfo.Current.ChangesetId != updInfo.Target.ChangesetId)
                return false;

            if (!updInfo.Current.RepInfo.Equals(updInfo.Target.RepInfo))
                return false;

            NotifyMessage(
                string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.UpdateWkIsUpToDate),
                    updInfo.WkInfo.ClientPath, updInfo.Current.ChangesetId));

            return true;
        }

        /// <summary>
        /// Pending merges are checked first, and the first failing check throws, so pending changes
        /// are not examined when merges are pending.
        /// </summary>
        void CheckUpdateRequirement(FastUpdateInfo updInfo)
        {
            mStats.StartTimer(FastUpdateStats.Timer.CheckUpdateRequirements);

            try
            {
                CheckNoPendingMerges(updInfo.WkInfo);
                CheckNoPendingChangesRequirement(updInfo.WkInfo);
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.CheckUpdateRequirements);
            }
        }

        void CheckNoPendingMerges(WorkspaceInfo wkInfo)
        {
            IDictionary<MountPoint, IList<PendingMergeLink>>
                pendingMerges = mOpHandler.GetAllPendingMergeLinks(wkInfo);

            // A null dictionary and an empty dictionary both count as no pending merges.
            if (pendingMerges == null || pendingMerges.Count == 0)
                return;

            throw new CmClientException("FAST_UPD_PENDING_MERGES_ERROR");
        }

        void CheckNoPendingChangesRequirement(WorkspaceInfo wkInfo)
        {
            if (!mWkTreeHandler.HasChanges(wkInfo))
                return;

            throw new CmClientException("FAST_UPD_PENDING_CHANGES_ERROR");
        }

        /// <summary>
        /// Returns null when a stage is refused, the run is cancelled, or there is nothing to
        /// update. Each requirement check throws instead of returning, so a failing check ends the
        /// update with an exception.
        /// </summary>
        FastUpdateMergeInfo CalculateMergeInfo(
            FastUpdateInfo updInfo,
            bool bSkipCloakedCheck)
        {
            mStats.StartTimer(FastUpdateStats.Timer.CalculateChanges);

            try
            {
                if (!SetStage(FastUpdateStage.CalculatingChanges))
                    return null;

                FastUpdateMergeInfo result = new FastUpdateMergeInfo();
                result.WkInfo = updInfo.WkInfo;
                // A repository switch is recorded here. NeedUpdate later treats it as requiring an
                // update even when the merge result is null.
                result.bRepositoryChanged =
                    !updInfo.Target.RepInfo.Equals(updInfo.Current.RepInfo);

                result.Source = BuildMergeSource(updInfo);

                if (IsCancelled())
                    return null;

                result.Result = CalculaMerge(result.WkInfo, result.Source);

                if (IsCancelled())
                    return null;

                if (!NeedUpdate(result))
                   return null;

                // The root mount is built from the target repository, since that is the one the
                // merge source points at.
                MountPointWithPath mount =
                    MountPointWithPath.BuildWorkspaceRootMountPoint(result.Source.repInfo);
                CheckNoConflicsRequirement(
                    updInfo.WkInfo, mount, result.Result);

                if (IsCancelled())
                    return null;

                // The cloaked-rule check is the only requirement that an option can switch off.
                if (!bSkipCloakedCheck)
                    CheckNoCloakedRulesRequirement(updInfo.WkInfo);

                if (IsCancelled())
                    return null;

                // Expanded read-only xlinks are added into result.Result, so the later lock check
                // and the applier see them.
                ExplodeReadonlyChanges(updInfo.WkInfo, result.Source, result.Result);

                if (IsCancelled())
                    return null;

                if (IsCancelled())
                    return null;

                // This runs after xlink expansion and after all other requirement checks. The same
                // root mount and merge result are passed in.
                Merge.FsLock.DetectFileSystemLocks.Check(
                    updInfo.WkInfo, mount, result.Result, null,
                    //apply incoming remote changes == client changed nodes are ignored
                    new MergeResolutionOptions(null, MergeContributorType.KeepSource, false, false),
                    CmConnection.Get().GetWorkspaceTreeHandler());

                if (IsCancelled())
                    return null;

                return result;
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.CalculateChanges);
            }
        }

        /// <summary>
        /// Walks both the adds to apply and the files modified on the source. It expands only
        /// xlinks that are not writable. A null result or a null conflict set does nothing, which
        /// matters because the recursive call can pass a nested result that is null.
        /// </summary>
        void ExplodeReadonlyChanges(
            WorkspaceInfo wkInfo,
            MergeSource source,
            MergeResult mergeResult)
        {
            mStats.StartTimer(FastUpdateStats.Timer.GetExtendedChanges);

            try
            {
                if (mergeResult == null || mergeResult.ResultConflicts == null)
                    return;

                foreach (DiffChanged add in mergeResult.ResultConflicts.AddsToApply)
                {
                    if (IsCancelled())
                        return;

                    DiffXlinkChanged xlinkDiff = add as DiffXlinkChanged;

                    if (xlinkDiff == null ||
                        xlinkDiff.Xlink.Writable)
                        // if it is not an xlink we don't need to explode
                        // if it is something we can write to, we don't want to fetch its contents
                        continue;

                    ExplodeReadonlyChange(
                        wkInfo, source, mergeResult, xlinkDiff);
                }

                foreach (FileConflict conflict in mergeResult.ResultConflicts.FilesModifiedOnSource)
                {
                    if (IsCancelled())
                        return;

                    DiffXlinkChanged xlinkDiff = conflict.Src as DiffXlinkChanged;

                    if (xlinkDiff == null ||
                            xlinkDiff.Xlink.Writable)
                        // if it is not an xlink we don't need to explode
                        // if it is something we can write to, we don't want to fetch its contents
                        continue;

                    ExplodeReadonlyChange(
                        wkInfo, source, mergeResult, xlinkDiff);
                }
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.GetExtendedChanges);
            }
        }

        /// <summary>
        /// Builds a nested merge source for the xlink's target repository and finds that merge. It
        /// expands any read-only xlinks inside the nested merge through recursion, then attaches
        /// the whole nested merge to the parent result as a read-only xlink conflict.
        /// </summary>
        void ExplodeReadonlyChange(
            WorkspaceInfo wkInfo,
            MergeSource source,
            MergeResult mergeResult,
            DiffXlinkChanged xlinkDiff)
        {
            bool bRepositoryChanged = IsTargetRepositoryChanged(
                xlinkDiff, source.repInfo);

            MergeSource mergeSource = new MergeSource();
            mergeSource.repInfo = XlinkResolver.Get().GetRepositoryInfo(
                xlinkDiff.Xlink, source.repInfo);
            mergeSource.srcCsetId = XlinkResolver.Get().GetChangesetId(
                xlinkDiff.Xlink, source.repInfo);
            // The base changeset is used only when the xlink existed before and still targets the
            // same repository. For example, a base xlink at changeset 30 in the same repository
            // gives dst = ancestor = 30, while a newly added xlink or a changed repository gives
            // 0.
            mergeSource.dstCsetId = (xlinkDiff.BaseXlink == null ||
                                     bRepositoryChanged) ? 0 :
                                        XlinkResolver.Get().GetChangesetId(
                                            xlinkDiff.BaseXlink, source.repInfo);
            mergeSource.ancestorCsetId = mergeSource.dstCsetId;
            mergeSource.mergeOptions =
                MergeOptions.Manual | MergeOptions.Forced | MergeOptions.UseSecuredTrees;

            if (IsCancelled())
                return;

            // An xlink rooted at "/" uses the normal merge finder. Any other root goes through the
            // subtree finder, which also receives the connection provider.
            MergeResult sourceMergeResult = xlinkDiff.Xlink.Root == "/" ?
                mMergeFinder.FindMerge(wkInfo, mergeSource) :
                FastUpdateReadonlySubtreeMergeFinder.FindMerge(
                    wkInfo, mergeSource, xlinkDiff.Xlink.Root, mConnProvider, mMergeFinder);

            if (IsCancelled())
                return;

            // The recursion has no depth limit; it ends only when a nested merge contains no
            // further read-only xlinks.
            ExplodeReadonlyChanges(wkInfo, mergeSource, sourceMergeResult);

            if (IsCancelled())
                return;

            ExplodedReadonlyXlinkChange conflict = new ExplodedReadonlyXlinkChange(
                xlinkDiff, mergeSource, sourceMergeResult, bRepositoryChanged);

            // An entry is added only after its nested expansion has completed. A cancellation
            // before this point leaves no entry for this xlink.
            mergeResult.ResultConflicts.ReadonlyXlinkConflicts.Add(conflict);
        }

        /// <summary>
        /// Returns false for a newly added xlink, because it has no base. Otherwise it resolves
        /// both repository specs relative to the parent repository and compares them.
        /// </summary>
        bool IsTargetRepositoryChanged(
            DiffXlinkChanged xlinkDiff,
            RepositoryInfo parentRepInfo)
        {
            if (xlinkDiff.BaseXlink == null)
                return false;

            RepositorySpec baseRepSpec = XlinkResolver.Get().GetValidRepositorySpec(
                xlinkDiff.BaseXlink, parentRepInfo);
            RepositorySpec diffRepSpec = XlinkResolver.Get().GetValidRepositorySpec(
                xlinkDiff.Xlink, parentRepInfo);
            return !baseRepSpec.Equals(diffRepSpec);
        }

        /// <summary>
        /// Builds a merge source whose base is the current changeset only when the repository is
        /// unchanged. For example, current 10 and target 15 in the same repository give src 15, dst
        /// 10, ancestor 10. A target in another repository gives dst and ancestor 0.
        /// </summary>
        MergeSource BuildMergeSource(FastUpdateInfo updInfo)
        {
            MergeSource result = new MergeSource();
            result.repInfo = updInfo.Target.RepInfo;
            result.srcCsetId = updInfo.Target.ChangesetId;
            result.dstCsetId = result.repInfo.Equals(updInfo.Current.RepInfo) ?
                updInfo.Current.ChangesetId : 0;
            result.ancestorCsetId = result.dstCsetId;
            result.mergeOptions =
                MergeOptions.Manual | MergeOptions.Forced | MergeOptions.UseSecuredTrees;
            return result;
        }

        /// <summary>
        /// Times the top-level merge calculation. Nested xlink merges are not counted under this
        /// timer.
        /// </summary>
        MergeResult CalculaMerge(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource)
        {
            mStats.StartTimer(FastUpdateStats.Timer.GetBasicChanges);

            try
            {
                return mMergeFinder.FindMerge(wkInfo, mergeSource);
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.GetBasicChanges);
            }
        }

        /// <summary>
        /// A repository switch always needs an update. Otherwise a null merge result means there is
        /// nothing to apply.
        /// </summary>
        bool NeedUpdate(FastUpdateMergeInfo mergeInfo)
        {
            if (mergeInfo.bRepositoryChanged)
                return true;

            if (mergeInfo.Result == null)
                return false;

            return true;
        }

        /// <summary>
        /// The finally invalidates the workspace's item finder on every exit, including when a
        /// conflict exception is thrown.
        /// </summary>
        void CheckNoConflicsRequirement(
            WorkspaceInfo wkInfo, MountPointWithPath mount, MergeResult mergeResult)
        {
            mStats.StartTimer(FastUpdateStats.Timer.CheckChangesRequirements);

            try
            {
                if (mergeResult == null || mergeResult.ResultConflicts == null)
                    return;

                CheckNoConflicsRequirement(wkInfo, mount, mergeResult.ResultConflicts);
            }
            finally
            {
                mWkTreeHandler.InvalidateItemFinder(wkInfo);
                mStats.StopTimer(FastUpdateStats.Timer.CheckChangesRequirements);
            }
        }

        /// <summary>
        /// Any file conflict, unsolved directory conflict, or delete, add or move warning throws
        /// the same error key. Discarded-changed warnings throw only when the checker classes one
        /// as a stopper.
        /// </summary>
        void CheckNoConflicsRequirement(
            WorkspaceInfo wkInfo, MountPointWithPath mount, MergeTreeResult conflicts)
        {
            if (conflicts.FileConflicts.Count > 0)
                throw new CmClientException("FAST_UPD_CONFLICTS_ERROR");

            if (conflicts.GetUnsolvedDirectoryConflicts().Count > 0)
                throw new CmClientException("FAST_UPD_CONFLICTS_ERROR");

            if (conflicts.DeleteDeleteWarnings.Count > 0)
                throw new CmClientException("FAST_UPD_CONFLICTS_ERROR");

            if (conflicts.DiscardedAddsWarnings.Count > 0)
                throw new CmClientException("FAST_UPD_CONFLICTS_ERROR");

            if (conflicts.DiscardedDeletesWarnings.Count > 0)
                throw new CmClientException("FAST_UPD_CONFLICTS_ERROR");

            if (conflicts.DiscardedMovesWarnings.Count > 0)
                throw new CmClientException("FAST_UPD_CONFLICTS_ERROR");

            if (DiscardedChangedWarningsUpdateChecker.ContainsStopperWarning(
                    wkInfo, mount, conflicts.DiscardedChangedsWarnings, mWkTreeHandler))
            {
                throw new CmClientException("FAST_UPD_CONFLICTS_ERROR");
            }

            if (conflicts.WritableXlinkConflicts.Count == 0)
                return;

            // A path resolver can be built only when a mount is known. Without one, nested mounts
            // come back null.
            MergePathResolver pathResolver =  (mount == null) ? null :
                    MergePathResolverBuilder.BuildPathResolver(
                            wkInfo, mount, mWkTreeHandler);

                foreach (ClientWritableXlinkConflict conflict in
                         conflicts.WritableXlinkConflicts)
                {
                    // Only resolved writable-xlink conflicts that carry a complete nested merge
                    // result are checked recursively. All other conflicts are skipped.
                    if (!conflict.IsResolved())
                        continue;

                    if (conflict.XlinkMergeSource == null)
                        continue;

                    if (conflict.XlinkMergeResult == null)
                        continue;

                    if (conflict.XlinkMergeResult.ResultConflicts == null)
                        continue;

                    MountPointWithPath xlinkMount = GetMountToCheckConflictsRequirement(
                            mount, conflict, pathResolver);

                    CheckNoConflicsRequirement(
                        wkInfo, xlinkMount, conflict.XlinkMergeResult.ResultConflicts);
                }
        }

        /// <summary>
        /// Returns null when there is no mount, no path resolver, or the xlink was added on the
        /// source. Otherwise it builds the xlink's mount point with its client path.
        /// </summary>
        static MountPointWithPath GetMountToCheckConflictsRequirement(
            MountPointWithPath mount,
            ClientWritableXlinkConflict conflict,
            MergePathResolver pathResolver)
        {
            if (mount == null)
                return null;

            if (pathResolver == null)
                return null;

            if (conflict.Src.Status == Difference.DiffNodeStatus.Added)
                return null;

            return XlinkMountPointBuilder.BuildXlinkMountPointWithClientPath(
                    conflict, mount.Mount, pathResolver);
        }

        /// <summary>
        /// Throws when cloaked rules apply to the workspace root path. Rules that affect only other
        /// paths are not examined here.
        /// </summary>
        void CheckNoCloakedRulesRequirement(WorkspaceInfo wkInfo)
        {
            mStats.StartTimer(FastUpdateStats.Timer.CheckCloakedRestrictions);

            try
            {
                ICloakedFilter cloakedFilter = WkCloakedFilesFilter.CreateForWorkspace(
                    GlobalConfig.Instance, wkInfo, true);

                if (!cloakedFilter.AreRulesDefinedForPath(wkInfo.ClientPath))
                    return;

                throw new CmClientException("FAST_UPD_CLOAKED_ERROR");
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.CheckCloakedRestrictions);
            }
        }

        /// <summary>
        /// Returns null when the applying stage is refused. Otherwise the applier receives every
        /// dependency plus the shared stats, so apply timings land in the same FastUpdateStats.
        /// </summary>
        FastUpdateApplierResult ApplyServerChanges(
            FastUpdateMergeInfo mergeInfo, bool bSkipCheckDiskChanges)
        {
            mStats.StartTimer(FastUpdateStats.Timer.ApplyChanges);

            try
            {
                if (!SetStage(FastUpdateStage.ApplyingChanges))
                    return null;

                // The applier progress is null when there is no progress object or when the
                // current progress is not a FastUpdateApplierProgress.
                FastUpdateApplierProgress applierProgress = (mProgress == null) ? null :
                    mProgress.GetCurrentProgress() as FastUpdateApplierProgress;

                FastUpdateChangesApplier applier = new FastUpdateChangesApplier(
                    mergeInfo.WkInfo,
                    mWkTreeHandler,
                    mOpHandler,
                    mTrManager,
                    mTreeProvider,
                    mConnProvider,
                    mExpansionRulesMergeProvider,
                    mProgress,
                    applierProgress,
                    mStats,
                    !bSkipCheckDiskChanges);

                return applier.ApplyChanges(
                    mergeInfo.Source, mergeInfo.Result, mergeInfo.bRepositoryChanged);
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.ApplyChanges);
            }
        }

        /// <summary>
        /// Without a progress object the update can never be cancelled.
        /// </summary>
        bool IsCancelled()
        {
            if (mProgress == null)
                return  false;

            return mProgress.IsCancelled();
        }

        /// <summary>
        /// Without a progress object every stage proceeds. A false result makes the calling step
        /// return null.
        /// </summary>
        bool SetStage(FastUpdateStage stage)
        {
            if (mProgress == null)
                return true;

            return mProgress.NextFastUpdateStage(stage);
        }

        /// <summary>
        /// Holds the workspace with its current and target snapshots; it is produced by
        /// CompileUpdateInfo.
        /// </summary>
        class FastUpdateInfo
        {
            public WorkspaceInfo WkInfo;
            public SnapshotInfo Current;
            public SnapshotInfo Target;
        }

        /// <summary>
        /// Holds what ApplyServerChanges needs: the merge source, its result, and whether the
        /// repository changed.
        /// </summary>
        class FastUpdateMergeInfo
        {
            public WorkspaceInfo WkInfo;
            public MergeSource Source;
            public MergeResult Result;
            public bool bRepositoryChanged;
        }

        IWorkspaceTreeHandler mWkTreeHandler;
        ISelectorHandler mSelectorHandler;
        ITransactionManager mTrManager;
        IOperationsHandler mOpHandler;
        IMergeFinder mMergeFinder;
        ITreeProvider mTreeProvider;
        IConnectionProvider mConnProvider;
        IWorkingBranchProvider mExpansionRulesMergeProvider;

        /// <summary>
        /// This is optional, and the null checks in IsCancelled, SetStage and ApplyServerChanges
        /// allow for that.
        /// </summary>
        FastUpdateProgress mProgress;
        /// <summary>
        /// Replaced at the start of each Update call. Every timed step starts and stops its timer
        /// inside try/finally, so timers are stopped even when an exception is thrown.
        /// </summary>
        FastUpdateStats mStats;

        IFastUpdateTriggerRunner mTriggerRunner;
    }
}
