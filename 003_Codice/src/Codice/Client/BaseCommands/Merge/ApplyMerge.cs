/*
 * Applies a merge result that was already computed to the workspace, either as a regular merge or
 * as incoming changes. ProcessMerges and ProcessIncomingChanges lock the workspace, check file
 * system locks, build the UpdateProgress that GetProgress exposes, and then call
 * InternalProcessMerges.Run. Run works through the phases for one mount: directory conflicts,
 * directory operations, files modified on source, file conflicts (merge mode only) and file system
 * protections. It then calls itself again for each resolved writable xlink conflict. The
 * incoming-changes path also saves the file conflicts, rebases the pending workspace changes onto
 * the source changeset once StoreMergeProgress reports the merge complete, and then resolves the
 * stored file conflicts mount by mount.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;

using Codice.CM;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Selectors;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.Utils;

using Codice.LogWrapper;

using Codice.Client.BaseCommands.Merge.ApplyMergeOperations;
using Codice.Client.BaseCommands.Merge.FsLock;
using Codice.Client.BaseCommands.Merge.Restorer;
using Codice.Client.BaseCommands.Merge.IncomingChanges;
using Codice.Client.BaseCommands.Triggers;
using Codice.Client.BaseCommands.Update;
using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.Client.Common.Threading;
using Codice.Client.Common.Xlinks;

using static Codice.Client.BaseCommands.Merge.ApplyMergeOperations.ClassifyFilesModifiedOnSource;

using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.DataStore.IncomingChanges;
using Codice.CM.WorkspaceServer.DataStore.Merge;
using Codice.CM.WorkspaceServer.Tree;
using IncomingChangesUpdated = Codice.CM.WorkspaceServer.DataStore.IncomingChanges.StoreIncomingChanges.Progress;
using FileConflicts = Codice.CM.WorkspaceServer.DataStore.IncomingChanges.StoreIncomingChanges.FileConflicts;

namespace Codice.Client.BaseCommands.Merge
{
    public class ApplyMerge
    {
        /// <summary>
        /// Holds the elapsed milliseconds for each merge phase. The fields are passed by ref into
        /// the applier, the classifier, promotion, downloads and FS protections, so every call adds
        /// to one total, and Log.Timers prints the totals at the end of Run.
        /// </summary>
        internal class Timers
        {
            internal int ProcessDirectoryConflicts;
            internal int ProcessDirectoryConflictsDependencies;
            internal int ProcessDirectoryOperations;
            internal int GetSortedOperations;
            internal int CheckIfPromoted;
            internal int ProcessModifiedOnSource;
            internal int LoadNewRevisions;
            internal int DownloadNewRevisions;
            internal int SetItemFSProtections;

            /// <summary>
            /// Adds the time since ini to the field passed by ref. For example, ini 1000 and a
            /// current TickCount of 1250 add 250 to the timer. Because int subtraction is unchecked
            /// by default, the difference stays correct across a TickCount wrap as long as the
            /// interval is shorter than about 24.9 days.
            /// </summary>
            internal void UpdateTimer(int ini, ref int timer)
            {
                timer += Environment.TickCount - ini;
            }
        }

        /// <summary>
        /// Selects the behaviour of Run. Merge promotes copied files to file conflicts, resolves
        /// file conflicts through ProcessFileConflicts.ForMerge, applies FS protections on disk and
        /// requires everything complete. ApplyIncomingChanges skips those steps, only saves the FS
        /// protection diffs, and treats the merge as complete even while file conflicts are
        /// pending.
        /// </summary>
        public enum MergeMode
        {
            Merge,
            ApplyIncomingChanges
        }

        /// <summary>
        /// The channel for user-facing messages during a merge. NotifyMergeMessages implements it
        /// by forwarding to an ICmdNotifier, and the same instance is passed down to every phase
        /// and to each recursive Run.
        /// </summary>
        public interface INotifyMessage
        {
            void NotifyMsg(string msg);
            void NotifyMerge(string msg, params object[] rawFields);
            void NotifyRawError(string msg, params object[] rawFields);   
        }

        /// <summary>
        /// Leaves every field null. ProcessMerges, ProcessIncomingChanges and MergeTo dereference
        /// those fields, so they need an instance built with the other constructor.
        /// </summary>
        public ApplyMerge() {}

        /// <summary>
        /// Stores the collaborators shared by all processing calls. The progress notifier is
        /// wrapped in NotifyMergeProgress, whose Canceled flag Run polls between phases to stop
        /// early.
        /// </summary>
        public ApplyMerge(
            ICmdNotifier cmdNotifier,
            WorkspaceInfo wkInfo,
            StoreMergeProgress storeMergeProgress,
            StoreMergedChanges storeMergedChanges,
            IProgressNotifier progressNotifier,
            IWorkspaceTreeHandler opTreeHandler,
            IOperationsHandler opHandler)
        {
            mNotifyMergeProgress = new NotifyMergeProgress(progressNotifier);
            mWorkspaceTreeHandler = opTreeHandler;
            mOpHandler = opHandler;
            mWkInfo = wkInfo;
            mStoreMergeProgress = storeMergeProgress;
            mStoreMergedChanges = storeMergedChanges;
            mCmdNotifier = cmdNotifier;
        }

        /// <summary>
        /// Entry point for a regular merge. It checks that the command applies to the workspace,
        /// takes the workspace Merge lock, checks for file system locks, builds mProgress, restores
        /// missing items and delegates to Run. The result is true only when Run reports the merge
        /// completed for the mount, and false on a null result, an invalid merge, cancellation or
        /// pending work.
        /// </summary>
        public virtual bool ProcessMerges(
            MergeSource mergeSource,
            MergeResult mergesSubSet,
            MergeResult allMerges,
            MountPointWithPath mount,
            MergeSolvedFileConflicts solvedFiles,
            IToolLauncher xMergeLauncher,
            IList solvedConflicts,
            MergeResolutionOptions resolutionOptions,
            MergeFileCheckoutMode fileCheckoutMode,
            List<ItemError> errors)
        {
            // Start tick for the total time that Log.Perf reports in the finally block.
            int ini = Environment.TickCount;

            // The applicability check runs before the lock is taken, so a rejected command never
            // locks the workspace.
            ApplicableWorkspaceCommandsChecker.CheckCommand(mWkInfo, WorkspaceCommandType.Standard);

            // The lock is taken outside the try, so if LockWorkspace itself throws, the finally
            // block with UnlockWorkspace does not run.
            TransactionManager.Get().LockWorkspace(mWkInfo, LockingOperationType.Merge);

            try
            {
                // Runs before the null check below, so it also receives an allMerges that is null
                // or has no ResultConflicts.
                DetectFileSystemLocks.Check(
                    mWkInfo, mount, allMerges, solvedConflicts, resolutionOptions, mWorkspaceTreeHandler);

                if (allMerges == null || allMerges.ResultConflicts == null)
                    return false;

                // Replaces the progress from any earlier call on this instance, so GetProgress
                // always reflects the latest merge.
                mProgress = BuildMergeProgress.FromMergeTreeResult(allMerges.ResultConflicts);

                // Items that the merge touches but that are missing on disk are restored before
                // any operation runs. The subset is restored when one is given, otherwise the
                // whole result.
                RestoreFilesAndDirectoriesNotOnDisk(
                    mWkInfo, mWorkspaceTreeHandler, mergesSubSet, allMerges, mount);

                NotifyMergeMessages notify = new NotifyMergeMessages(mCmdNotifier);

                // Passes a copy of solvedConflicts so the caller's list is never changed. It also
                // passes a fresh InvolvedMounts, which this path does not read afterwards because
                // only incoming changes rebase the workspace.
                return InternalProcessMerges.Run(
                    mWkInfo, mergeSource, mergesSubSet, allMerges, mount, MergeMode.Merge,
                    solvedFiles, xMergeLauncher, new ArrayList(solvedConflicts),
                    resolutionOptions, fileCheckoutMode, mStoreMergeProgress,
                    mStoreMergedChanges, mNotifyMergeProgress, mWorkspaceTreeHandler,
                    mOpHandler, notify, new InvolvedMounts(), mProgress, errors);
            }
            finally
            {
                // The workspace tree changed on disk, so the cached item finder is dropped before
                // the lock is released, even when Run throws.
                mWorkspaceTreeHandler.InvalidateItemFinder(mWkInfo);

                TransactionManager.Get().UnlockWorkspace(mWkInfo);

                Log.Perf("Merge - TOTAL: {0}ms", ref ini);
            }
        }

        /// <summary>
        /// Returns null until ProcessMerges or DoProcessIncomingChanges gets past its null check
        /// and builds the progress.
        /// </summary>
        public UpdateProgress GetProgress()
        {
            return mProgress;
        }

        /// <summary>
        /// Delegates the merge to the operations handler without touching the workspace lock. Only
        /// the standard-command check runs first.
        /// </summary>
        public MergeToResult MergeTo(MergeSource mergeSource, string comment)
        {
            ApplicableWorkspaceCommandsChecker.CheckCommand(mWkInfo, WorkspaceCommandType.Standard);
            return mOpHandler.OpMergeTo(mergeSource, comment);
        }

        /// <summary>
        /// Builds the link that StoreMergeProgress records in StartMerge and CompleteMerge. It is
        /// identified by the ancestor changeset, the source changeset and the merge type derived
        /// from the merge source.
        /// </summary>
        static PendingMergeLink GetPendingMergeLink(MergeSource mergeSource)
        {
            return new PendingMergeLink(
                mergeSource.ancestorCsetId,
                mergeSource.srcCsetId,
                MergeTypeTranslator.GetMergeType(mergeSource));
        }

        static void RestoreFilesAndDirectoriesNotOnDisk(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler wkTreeHandler,
            MergeResult mergesSubSet,
            MergeResult allMerges,
            MountPointWithPath mount)
        {
            // A non-null subset takes precedence, so only the items being applied now are
            // restored.
            MergeResult effectiveMerge = mergesSubSet == null ? allMerges : mergesSubSet;

            RestoreMissingFilesAndDirectories.Restore(
                wkInfo, wkTreeHandler, mount, effectiveMerge);
        }

        /// <summary>
        /// Runs the incoming-changes processing between the before-update and after-update
        /// triggers, but only when ShouldRunUpdateTriggers allows it. If DoProcessIncomingChanges
        /// throws, the after trigger does not run.
        /// </summary>
        public bool ProcessIncomingChanges(
            MergeSource mergeSource,
            MergeResult mergesSubSet,
            MergeResult allMerges,
            MountPointWithPath mount,
            MergeSolvedFileConflicts solvedFiles,
            IToolLauncher xMergeLauncher,
            IList solvedConflicts,
            MergeResolutionOptions resolutionOptions)
        {
            bool bRunUpdateTriggers = ShouldRunUpdateTriggers(allMerges);

            // The ids are read before processing because RebaseWorkspace sets
            // mergeSource.dstCsetId to srcCsetId. Reading them later would give the after trigger
            // the new destination instead of the original one.
            long dstCsetId = mergeSource.dstCsetId;
            long srcCsetId = mergeSource.srcCsetId;

            if (bRunUpdateTriggers)
                TriggerManager.RunBeforeUpdateTriggers(
                    mWkInfo, mergeSource.repInfo, mWkInfo.ClientPath, dstCsetId, srcCsetId);

            bool result = DoProcessIncomingChanges(
                mergeSource, mergesSubSet, allMerges, mount, solvedFiles,
                xMergeLauncher, solvedConflicts, resolutionOptions);

            if (bRunUpdateTriggers)
                TriggerManager.RunAfterUpdateTriggers(
                    mWkInfo, mergeSource.repInfo, mWkInfo.ClientPath,
                    new IncomingChangesUpdatedItemsReport(mWkInfo, allMerges),
                    dstCsetId, srcCsetId);

            return result;
        }

        /// <summary>
        /// Triggers run only when the ancestor was calculated and at least one ancestor changeset
        /// id exists. For example, a status of AncestorCalculated with an empty AncestorCsetIds
        /// array returns false.
        /// </summary>
        static bool ShouldRunUpdateTriggers(MergeResult mergeResult)
        {
            return mergeResult.ResultStatus == MergeResultStatus.AncestorCalculated &&
                   mergeResult.AncestorCsetIds != null &&
                   mergeResult.AncestorCsetIds.Length != 0;
        }

        /// <summary>
        /// Applies incoming changes under the IncomingChanges lock. When source and destination
        /// changesets differ, it runs Run in ApplyIncomingChanges mode, rebases the workspace if
        /// the merge completed, and saves every file conflict. In every case it then resolves the
        /// selected file conflicts mount by mount and removes each processed one from the stored
        /// list.
        /// </summary>
        bool DoProcessIncomingChanges(
            MergeSource mergeSource,
            MergeResult mergesSubSet,
            MergeResult allMerges,
            MountPointWithPath mount,
            MergeSolvedFileConflicts solvedFiles,
            IToolLauncher xMergeLauncher,
            IList solvedConflicts,
            MergeResolutionOptions resolutionOptions)
        {
            ApplicableWorkspaceCommandsChecker.CheckCommand(mWkInfo, WorkspaceCommandType.Standard);

            // Asks the server with a probe call. A server without support leaves the merge without
            // cloaked information, and missing items are restored from disk instead.
            bool bServerSupportsCloaked = CheckServerSupportsIncomingChangesWithCloaked(mergeSource.repInfo);

            // Clears the cloaked information on the caller's MergeSource object, not on a copy.
            if (!bServerSupportsCloaked)
                mergeSource.CloakedInfo = null;

            int ini = Environment.TickCount;

            TransactionManager.Get().LockWorkspace(mWkInfo, LockingOperationType.IncomingChanges);

            try
            {
                DetectFileSystemLocks.Check(
                    mWkInfo, mount, allMerges, solvedConflicts, resolutionOptions, mWorkspaceTreeHandler);

                if (allMerges == null || allMerges.ResultConflicts == null)
                    return false;

                mProgress = BuildMergeProgress.FromMergeTreeResult(allMerges.ResultConflicts);

                List<FileConflictsPerMount> subSetFileConflicts;
                // Returns the conflicts for the whole result and, through the out parameter, those
                // for the subset. Both are grouped per mount with their changeset ids.
                List<FileConflictsPerMount> allFileConflicts = WalkMergeResultForFileConflicts.Walk(
                    mergeSource, allMerges, mergesSubSet, out subSetFileConflicts);

                NotifyMergeMessages notify = new NotifyMergeMessages(mCmdNotifier);

                // When source equals destination there is nothing new to apply, so only the file
                // conflicts already stored are processed below.
                if (mergeSource.srcCsetId != mergeSource.dstCsetId)
                {
                    if (mergeSource.CloakedInfo != null)
                    {
                        // With cloaked rules present, items that the merge adds and that match
                        // those rules are unloaded instead of being placed in the workspace.
                        UnloadCloaked.ForItemsAddedOnMerge(
                            mWkInfo, mount, allMerges.ResultConflicts,
                            mergeSource.CloakedInfo.CloakedRules,
                            mWorkspaceTreeHandler, mOpHandler);
                    }

                    if (!bServerSupportsCloaked)
                    {
                        RestoreFilesAndDirectoriesNotOnDisk(
                            mWkInfo, mWorkspaceTreeHandler, mergesSubSet, allMerges, mount);
                    }

                    // Collects the source changeset and mount of every mount that Run processes
                    // with conflicts, nested xlinks included. RebaseWorkspace loads directory
                    // trees from this list.
                    InvolvedMounts involvedMounts = new InvolvedMounts();

                    // The boolean result is not used. Completion is decided from the stored
                    // progress in the next check instead.
                    InternalProcessMerges.Run(
                        mWkInfo, mergeSource, mergesSubSet, allMerges, mount,
                        MergeMode.ApplyIncomingChanges, solvedFiles, xMergeLauncher,
                        new ArrayList(solvedConflicts), resolutionOptions,
                        MergeFileCheckoutMode.None, mStoreMergeProgress,
                        mStoreMergedChanges, mNotifyMergeProgress, mWorkspaceTreeHandler,
                        mOpHandler, notify, involvedMounts, mProgress, new List<ItemError>());

                    // Only a completed merge clears the merge data stores and rebases. An
                    // incomplete one keeps its progress so a later call can continue.
                    if (mStoreMergeProgress.IsCurrentMergeCompleted(mount.Mount, mergeSource))
                    {
                        IncomingChangesUpdated.CleanIfNoPendingFileConflicts(mWkInfo);
                        MergesChangesDataStore.CleanAll(mWkInfo);
                        MergesToCheckinDataStore.CleanAll(mWkInfo);
                        ConflictMarkersDataStore.CleanAll(mWkInfo);

                        RebaseWorkspace(
                            mWkInfo, mount, mergeSource, allMerges,
                            involvedMounts, WorkspaceTreeHandler.Get());
                    }

                    // Every file conflict is saved even when the merge is not completed, so the
                    // conflicts survive for later resolution.
                    FileConflicts.Save(mWkInfo, allFileConflicts);
                }

                // With a subset, only the subset's conflicts are resolved now, while the full list
                // was saved above.
                List<FileConflictsPerMount> fileConflictsToProcess =
                    mergesSubSet != null ? subSetFileConflicts : allFileConflicts;

                foreach (FileConflictsPerMount fileConflictsPerMount in fileConflictsToProcess)
                {
                    ApplyFileConflicts.Result result =
                        InternalProcessMerges.ProcessFileConflicts.ForIncomingChanges(
                            mWkInfo, fileConflictsPerMount.MountId,
                            fileConflictsPerMount.FileConflicts,
                            new ContributorsMapping(
                                fileConflictsPerMount.SourceCsetId,
                                fileConflictsPerMount.DestinationCsetId,
                                fileConflictsPerMount.AncestorCsetIds,
                                null),
                            resolutionOptions, solvedFiles, xMergeLauncher,
                            mStoreMergedChanges, mNotifyMergeProgress, notify,
                            mWorkspaceTreeHandler, mOpHandler, mProgress);

                    // A null result means the mount is no longer found in the workspace or no item
                    // handler exists for its server, so that mount is skipped.
                    if (result == null)
                        continue;

                    // Processed conflicts are removed from the store before any exception is
                    // rethrown, so those that succeeded are not offered again.
                    foreach (FileConflict processedFileConflict in result.ProcessedFileConflicts)
                        FileConflicts.RemoveFileConflict(
                            mWkInfo, fileConflictsPerMount.MountId,
                            (long)processedFileConflict.GetDstItemId());

                    // The first mount that reports an exception stops the loop, and later mounts
                    // keep their stored conflicts.
                    if (result.Exception != null)
                        throw result.Exception;
                }

                return true;
            }
            finally
            {
                mWorkspaceTreeHandler.InvalidateItemFinder(mWkInfo);

                TransactionManager.Get().UnlockWorkspace(mWkInfo);

                Log.Perf("Incoming Changes - TOTAL: {0}ms", ref ini);
            }
        }

        /// <summary>
        /// Moves the workspace base to the source changeset inside a workspace transaction, which
        /// is rolled back and rethrown on any failure. Directory trees for the involved mounts are
        /// loaded first. The pending changes are read as a tree before the loaded changesets and
        /// xlinks are updated, then stored changes are cleared and rebased mount by mount. Finally
        /// the destination id and the selector are updated.
        /// </summary>
        static void RebaseWorkspace(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeSource mergeSource,
            MergeResult mergeResult,
            InvolvedMounts involvedMounts,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            TransactionManager.Get().CreateWorkspaceTransaction(wkInfo, LockingOperationType.IncomingChanges);

            try
            {
                // Replaces the loaded directory revisions with trees loaded for each involved
                // mount at its source changeset. The two InvolvedMounts lists are passed together
                // and paired by index.
                WorkspaceTreeHandler.Get().OverrideLoadedDirectoryRevisions(
                    wkInfo, involvedMounts.MountPoints,
                    LoadDirectoryTrees.Load(involvedMounts.MountPoints, involvedMounts.Changesets),
                    false);

                MergeSourceByMount mergeSourcesByMount =
                    MergeSourceByMount.Build(mount.Id, mergeSource, mergeResult);

                // The changes tree is read here, before RebaseWorkspaceChanges.CleanChanges runs.
                // ChangesByMount is built from this tree, and that is what
                // RebaseAllWorkspaceChanges replays.
                TreeChangedNode changesTree = wkTreeHandler.GetChangesTree(wkInfo);

                RebaseXlinkResolver rebaseXlinkResolver = RebaseXlinkResolver.BuildResolver(changesTree);

                WorkspaceTreeHandler.Get().UpdateLoadedChangeset(wkInfo, mergeSource.srcCsetId);

                UpdateXlinkLoadedChangesets(
                    wkInfo, wkTreeHandler.GetWorkspaceXlinks(wkInfo),
                    mergeSourcesByMount, rebaseXlinkResolver);

                // Groups the changes per mount, with xlinked mounts as children, so the recursion
                // below can rebase each mount against its own merge source.
                ChangesByMount changesByMount = ChangesByMount.Build(
                    mount, changesTree, wkTreeHandler.GetWorkspaceXlinks(wkInfo));

                RebaseWorkspaceChanges.CleanChanges(wkInfo);

                RebaseAllWorkspaceChanges(
                    wkInfo, changesByMount, mergeSourcesByMount, rebaseXlinkResolver, wkTreeHandler);

                RebaseWorkspaceChanges.CleanStructureChanges(wkInfo);

                // Updates the caller's MergeSource in place, which is why ProcessIncomingChanges
                // captured the ids beforehand.
                mergeSource.dstCsetId = mergeSource.srcCsetId;

                // The selector is updated inside the transaction, so a failure here also rolls
                // back the rebase.
                UpdateSelectorIfNeeded(mergeSource.repInfo, wkInfo);

                TransactionManager.Get().CommitWorkspaceTransaction(wkInfo);
            }
            catch
            {
                TransactionManager.Get().RollbackWorkspaceTransaction(wkInfo);
                throw;
            }
        }

        /// <summary>
        /// For every workspace xlink whose mount has a merge source, records the source changeset
        /// and the xlink changeset GUID both in the stored workspace changes and in the resolver.
        /// Xlinks whose mount has no entry are skipped and keep their current changeset.
        /// </summary>
        static void UpdateXlinkLoadedChangesets(
            WorkspaceInfo wkInfo,
            WorkspaceXlinkList wkXlinks,
            MergeSourceByMount mergeSourcesByMount,
            RebaseXlinkResolver rebaseXlinkResolver)
        {
            foreach (WorkspaceXlink wkXlink in wkXlinks.GetXLinksList())
            {
                MergeSourceByMount.Data data = mergeSourcesByMount.Get(wkXlink.MountId);

                if (data == null)
                    continue;

                RebaseWorkspaceChanges.RebaseXlinkChangeset(
                    wkInfo, wkXlink.Path, data.SourceChangesetId, data.Xlink.ChangesetGuid);

                rebaseXlinkResolver.RebaseXlink(
                    wkXlink.Path, data.SourceChangesetId,
                    data.Xlink.ChangesetGuid, data.Xlink.ExpansionRules);
            }
        }

        /// <summary>
        /// A mount without a merge source keeps its changes as they are, with only xlink paths
        /// resolved. Otherwise the server returns the diff between the source and destination
        /// changesets, computed against the changed tree for applying. The changes are then rebased
        /// on the mount's working branch using a path resolver built for that mount.
        /// </summary>
        static void RebaseMountChanges(
            WorkspaceInfo wkInfo,
            ChangesByMount changesByMount,
            MergeSourceByMount mergeSourcesByMount,
            RebaseXlinkResolver rebaseXlinkResolver,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            MergeSourceByMount.Data data = mergeSourcesByMount.Get(changesByMount.Mount.Id);

            if (data == null)
            {
                RebaseWorkspaceChanges.PreserveChanges(
                    wkInfo, changesByMount.Mount.MountPath,
                    changesByMount.ChangedTree, rebaseXlinkResolver);
                return;
            }

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(data.RepInfo.Server);

            DiffResult diffResult = itemHandler.DiffWithChanges(
                data.RepInfo.Id, data.SourceChangesetId, data.DestinationChangesetId,
                null, changesByMount.ChangedTree, DiffModifiers.ReturnForApplying,
                data.CloakedInfo);

            RebaseWorkspaceChanges.Rebase(
                wkInfo, changesByMount.Mount, diffResult.Diffs, changesByMount.ChangedTree,
                wkTreeHandler.GetWorkingBranch(wkInfo, changesByMount.Mount).Id,
                new RebasePathResolver(
                    MergePathResolverBuilder.BuildWorkspaceNodeFinder(
                        wkInfo, changesByMount.Mount, wkTreeHandler),
                    changesByMount.Mount),
                rebaseXlinkResolver);
        }

        /// <summary>
        /// Depth-first and pre-order: a mount is rebased before its child mounts, with the same
        /// resolver and merge sources shared through the whole recursion.
        /// </summary>
        static void RebaseAllWorkspaceChanges(
            WorkspaceInfo wkInfo,
            ChangesByMount changesByMount,
            MergeSourceByMount mergeSourcesByMount,
            RebaseXlinkResolver rebaseXlinkResolver,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            RebaseMountChanges(
                wkInfo, changesByMount, mergeSourcesByMount, rebaseXlinkResolver, wkTreeHandler);

            foreach (ChangesByMount child in changesByMount.Children)
                RebaseAllWorkspaceChanges(
                    wkInfo, child, mergeSourcesByMount, rebaseXlinkResolver, wkTreeHandler);
        }

        /// <summary>
        /// When the selector pins a branch to a changeset, it is replaced with the selector that
        /// SelectorBuilder builds from that branch name. Dynamic workspaces get the new selector
        /// through SetDynamicWkSelector without an update, and others get it through SetSelector.
        /// </summary>
        static void UpdateSelectorIfNeeded(RepositoryInfo repInfo, WorkspaceInfo wkInfo)
        {
            ISelectorHandler selectorHandler = CmConnection.Get().GetSelectorHandler();

            WorkspaceSelector selector = selectorHandler.GetSelector(wkInfo, false);

            string branchName;
            if (!NeedsToUpdateSelector(selector, out branchName))
                return;

            string newSelector = SelectorBuilder.GetSelectorFromSmartBranch(repInfo, branchName);

            if (wkInfo.IsDynamic)
            {
                SetDynamicWkSelector.WithoutUpdate(wkInfo, newSelector, selectorHandler);
                return;
            }

            selectorHandler.SetSelector(wkInfo, newSelector);
        }

        /// <summary>
        /// Scans repositories in order and their items in order. The first item with a branch and a
        /// non-empty changeset decides, and its branch name is returned. When no item matches,
        /// branchName is null and the result is false.
        /// </summary>
        static bool NeedsToUpdateSelector(WorkspaceSelector selector, out string branchName)
        {
            foreach (RepositorySelector repSelector in selector.Selectors)
            {
                foreach (ItemSelector itemSelector in repSelector.items)
                {
                    if (itemSelector.branch == null)
                        continue;

                    if (string.IsNullOrEmpty(itemSelector.branch.changeset))
                        continue;

                    branchName = itemSelector.branch.name;
                    return true;
                }
            }

            branchName = null;
            return false;
        }

        /// <summary>
        /// Probes the server with a diff from changeset 0 to 0 with empty cloaked rules rooted at
        /// "/". Success means the server supports incoming changes with cloaked items. An
        /// unsupported-method-version error returns false, an unsupported-method error becomes a
        /// CmClientException naming the server, and any other exception is rethrown.
        /// </summary>
        static bool CheckServerSupportsIncomingChangesWithCloaked(RepositoryInfo repInfo)
        {
            try
            {
                MergeCloakedInfo cloakedInfo = new MergeCloakedInfo();
                cloakedInfo.CloakedRules = new List<string>();
                cloakedInfo.MountPath = "/";

                CmConnection.Get().GetItemHandler(repInfo.Server).DiffWithChanges(
                    repInfo.Id, 0, 0, null, null, DiffModifiers.None, cloakedInfo);

                return true;
            }
            catch (Exception ex)
            {
                if (NotSupportedMethod.IsPlasticPipeNotSupportedMethodVersionException(ex))
                    return false;

                if (NotSupportedMethod.IsNotSupportedMethodError(ex))
                    throw new CmClientException(
                        "INCOMING_CHANGES_NOT_SUPPORTED",
                        new object[] { ResolveServer.ToDisplayString(repInfo.Server) });

                throw;
            }
        }

        /// <summary>
        /// Two lists kept aligned by Add, so Changesets[i] is the changeset loaded for
        /// MountPoints[i]. Duplicates are not filtered.
        /// </summary>
        public class InvolvedMounts
        {
            internal readonly List<MountPoint> MountPoints = new List<MountPoint>();

            internal readonly List<long> Changesets = new List<long>();

            internal void Add(long cset, MountPoint mountPoint)
            {
                Changesets.Add(cset);
                MountPoints.Add(mountPoint);
            }
        }

        internal static class InternalProcessMerges
        {
            /// <summary>
            /// Applies one mount's merge result in a fixed order: directory conflicts, directory
            /// operations, files modified on source with promotion and download, file conflicts in
            /// merge mode, FS protections, and then resolved writable xlinks through recursion.
            /// Cancellation is checked between phases and returns false. It returns true only when
            /// the result has no conflicts or the completion check for the mode passes, and in that
            /// case CompleteMerge is recorded.
            /// </summary>
            internal static bool Run(
                WorkspaceInfo wkInfo,
                MergeSource mergeSource,
                MergeResult mergesSubSet,
                MergeResult allMerges,
                MountPointWithPath mount,
                MergeMode mergeMode,
                MergeSolvedFileConflicts solvedFiles,
                IToolLauncher xMergeLauncher,
                ArrayList solvedConflicts,
                MergeResolutionOptions resolutionOptions,
                MergeFileCheckoutMode fileCheckoutMode,
                StoreMergeProgress storeMergeProgress,
                StoreMergedChanges mergeChangesStorer,
                NotifyMergeProgress progressNotifier,
                IWorkspaceTreeHandler treeHandler,
                IOperationsHandler opHandler,
                INotifyMessage notifyMergeMsg,
                InvolvedMounts involvedMounts,
                UpdateProgress updateProgress,
                List<ItemError> errors)
            {
                int ini = Environment.TickCount;

                MergeResult effectiveMerge = mergesSubSet != null ? mergesSubSet : allMerges;

                PendingMergeLink mergeLink = GetPendingMergeLink(mergeSource);

                Log.Perf("Merge - GetPendingMergeLink: {0}ms", ref ini);

                // Runs before StartMerge. It does nothing when StoreMergeProgress already reports
                // a merge in progress for the mount or this merge as completed.
                CheckNoPendingConflictMarkers(
                    wkInfo, mount, mergeSource, storeMergeProgress);

                // StartMerge is recorded before validity is checked, so an invalid merge still
                // leaves a started entry and returns false below.
                storeMergeProgress.StartMerge(mount.Mount, mergeLink);

                if (!IsValidMerge(effectiveMerge))
                    return false;

                treeHandler.GetWorkingBranch(wkInfo, mount);

                // Without conflicts there is nothing to apply, so the merge is completed at once
                // and the mount is not added to involvedMounts.
                if (effectiveMerge.ResultConflicts == null)
                {
                    Log.CompletedMerge(mount.Mount, mergeLink);
                    storeMergeProgress.CompleteMerge(mount.Mount, mergeLink);
                    return true;
                }

                involvedMounts.Add(mergeSource.srcCsetId, mount.Mount);

                Timers timers = new Timers();
                // Builds the chain used to locate items: a node finder over the workspace tree, a
                // merge path resolver on top of it, and OperationsApplierPath, which maps merge
                // paths to workspace paths.
                WorkspaceNodeFinder wkNodeFinder =
                    MergePathResolverBuilder.BuildWorkspaceNodeFinder(wkInfo, mount, treeHandler);

                MergePathResolver mergePathResolver =
                    MergePathResolverBuilder.BuildPathResolver(mount, wkNodeFinder);

                // Changes recorded from here on are stored under this mount and link. Nested Run
                // calls for xlinks set their own link.
                mergeChangesStorer.SetCurrentMergeLink(mount, mergeLink);

                OperationsApplierPath operationsApplierPath =
                    new OperationsApplierPath(wkInfo, mergePathResolver);

                // Collects items that were given a temporary name because their target path was
                // taken. CleanUnneededPathInUseProtections uses it at the end.
                PathsInUse pathsInUse = new PathsInUse();
                CheckPathUsedInWorkspace checkPathInUse = new CheckPathUsedInWorkspace(wkInfo, treeHandler);

                MergeMoveAndDelete moveAndDelete = new MergeMoveAndDelete();

                MergeWorkspaceOperations wkOps = new MergeWorkspaceOperations(wkInfo, opHandler);

                MergeOperationsApplier operationsApplier = new MergeOperationsApplier(
                    wkInfo, mergeSource, mount, mergePathResolver,
                    new WritableXlinkConflictsFinder(effectiveMerge),
                    wkNodeFinder, mergeChangesStorer,
                    timers, storeMergeProgress, progressNotifier, notifyMergeMsg, moveAndDelete,
                    wkOps, treeHandler, operationsApplierPath, checkPathInUse);

                progressNotifier.SetProgress(new ProgressEventArgs(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ProcessingDirectoryConflicts)));

                // Works on a copy and removes writable xlink conflicts from it, because those are
                // handled by the recursive Run at the end rather than by ApplyDirectoryConflicts.
                solvedConflicts = new ArrayList(solvedConflicts);
                FilterWritableXlinkConflicts(solvedConflicts);

                Log.Perf("Merge - FilterDirConflicts: {0}ms", ref ini);

                Log.Info("Begin process merge operations for merge: {0}",
                    mount.Mount, mergeLink);

                if (solvedConflicts.Count > 0)
                {
                    // The add and move dependency lists are copied into new lists before being
                    // handed over. The cherrypick flag from the merge options is passed along.
                    ApplyDirectoryConflicts.Apply(
                        wkInfo, mount, timers, storeMergeProgress, operationsApplier, operationsApplierPath,
                        notifyMergeMsg, treeHandler, solvedConflicts,
                        new List<DiffChanged>(effectiveMerge.ResultConflicts.AddDependencies),
                        new List<DiffMoved>(effectiveMerge.ResultConflicts.MoveDependencies),
                        wkNodeFinder, mergePathResolver, mergeChangesStorer, pathsInUse,
                        updateProgress, errors, wkOps,
                        MergeOptionsChecker.IsCherrypick(mergeSource.mergeOptions));
                }

                Log.Perf("Merge - ProcessDirConflicts: {0}ms", ref ini);

                progressNotifier.SetProgress(new ProgressEventArgs(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ProcessingDirectoryOperations)));

                // Runs in both modes, using the same pathsInUse that directory conflict processing
                // filled.
                operationsApplier.ProcessDirectoryOperations(
                    effectiveMerge, pathsInUse, mergeMode, updateProgress, errors);

                Log.Perf("Merge - ProcessDirOperations: {0}ms", ref ini);

                if (progressNotifier.Canceled)
                {
                    Log.CancelProcessMergeOperations(mount.Mount, mergeLink);
                    return false;
                }

                if (effectiveMerge.ResultConflicts.FilesModifiedOnSource != null &&
                    effectiveMerge.ResultConflicts.FilesModifiedOnSource.Count > 0)
                {
                    List<FileConflictToPromote> filesCopiedToPromote;
                    List<Difference> copiedEntries;
                    List<FileConflict> processedFileConflicts;
                    List<FileConflict> copiedXlinks;

                    // Splits the files modified on source into four outputs: copies that must be
                    // promoted to file conflicts, plain entries to download, file conflicts
                    // already resolved by the copy, and copied xlinks.
                    ClassifyFilesModifiedOnSource.Classify(
                        wkInfo, mount, effectiveMerge.ResultConflicts.FilesModifiedOnSource,
                        resolutionOptions, operationsApplierPath,
                        progressNotifier, notifyMergeMsg, timers,
                        treeHandler, out filesCopiedToPromote, out copiedEntries,
                        out processedFileConflicts, out copiedXlinks);

                    if (progressNotifier.Canceled)
                        return false;

                    // Promotion happens only in merge mode. With incoming changes,
                    // filesCopiedToPromote is not used.
                    if (mergeMode == MergeMode.Merge)
                    {
                        List<FileConflict> promotedFileConflicts = new List<FileConflict>();
                        foreach (FileConflictToPromote fileConflictToPromote in filesCopiedToPromote)
                            promotedFileConflicts.Add(PromoteCopiedToFileConflict(
                                wkInfo, fileConflictToPromote.WorkspacePath,
                                fileConflictToPromote.Conflict, notifyMergeMsg, treeHandler, timers));

                        // Promoted conflicts join the result's FileConflicts, so
                        // ProcessFileConflicts.ForMerge resolves them later in this same Run.
                        if (promotedFileConflicts.Count > 0)
                            effectiveMerge.ResultConflicts.FileConflicts.AddRange(promotedFileConflicts);
                    }

                    DownloadFilesModifiedOnSource(
                        wkInfo, mount, copiedEntries, processedFileConflicts,
                        copiedXlinks, operationsApplier, mergeChangesStorer,
                        pathsInUse, updateProgress, wkOps, operationsApplierPath,
                        mergeSource.mergeOptions, fileCheckoutMode, errors, timers);
                    // Copied xlinks are appended after the download, so
                    // RemoveFailedCopiesFromFileConflicts never removes them and they are saved as
                    // processed.
                    processedFileConflicts.AddRange(copiedXlinks);

                    storeMergeProgress.SaveFileConflicts(mount.Mount, processedFileConflicts);
                }

                Log.Perf("Merge - ProcessModifiedOnSource: {0}ms", ref ini);

                if (progressNotifier.Canceled)
                {
                    Log.CancelProcessMergeOperations(mount.Mount, mergeLink);
                    return false;
                }

                // Clears the current file shown by the progress before file conflict processing
                // starts.
                updateProgress.SetCurrentFile(string.Empty);

                // With incoming changes, file conflicts are left for DoProcessIncomingChanges,
                // which resolves them per mount after Run.
                if (mergeMode == MergeMode.Merge)
                {
                    ProcessFileConflicts.ForMerge(
                        wkInfo, mount, mergeSource, effectiveMerge, resolutionOptions,
                        fileCheckoutMode, operationsApplierPath, solvedFiles,
                        xMergeLauncher, storeMergeProgress, mergeChangesStorer,
                        progressNotifier, notifyMergeMsg, treeHandler, opHandler,
                        updateProgress, errors);

                    Log.Perf("Merge - ProcessFileConflicts: {0}ms", ref ini);
                }

                if (progressNotifier.Canceled)
                {
                    Log.CancelProcessMergeOperations(mount.Mount, mergeLink);
                    return false;
                }

                ProcessFsProtections(
                    wkInfo, mount, effectiveMerge.ResultConflicts.FSProtectionsToApply,
                    mergeMode, storeMergeProgress, mergeChangesStorer, notifyMergeMsg,
                    wkOps, operationsApplierPath, timers);

                Log.Perf("Merge - ProcessFsProtections: {0}ms", ref ini);

                if (progressNotifier.Canceled)
                {
                    Log.CancelProcessMergeOperations(mount.Mount, mergeLink);
                    return false;
                }

                Log.Info("End process merge operations for merge: {0}",
                    mount.Mount, mergeLink);

                // The working branch is looked up only when writable xlink conflicts exist.
                // TryGetWorkingBranch may still return null.
                BranchInfo workingBrInfo = effectiveMerge.ResultConflicts.WritableXlinkConflicts.Count == 0 ?
                    null : treeHandler.TryGetWorkingBranch(wkInfo, mount);

                List<DirectoryConflict> processedXlinkConflicts = new List<DirectoryConflict>();
                // Each resolved writable xlink conflict with its own merge source gets its
                // expansion rules and protection updated, then a recursive Run on the xlinked
                // mount with the same stores, notifiers, progress and involvedMounts. Only
                // conflicts whose nested Run returns true count as processed.
                foreach (ClientWritableXlinkConflict wConflict in effectiveMerge.ResultConflicts.WritableXlinkConflicts)
                {
                    if (!wConflict.IsResolved())
                        continue;

                    if (wConflict.XlinkMergeSource == null)
                        continue;

                    MountPointWithPath xlinkMount = XlinkMountPointBuilder.BuildXlinkMountPointWithClientPath(
                        wConflict, mount.Mount, mergePathResolver);

                    UpdateWritableXlink(
                        wkInfo, mount, xlinkMount, wConflict, workingBrInfo, wkOps,
                        mergeChangesStorer, operationsApplierPath);

                    if (!Run(wkInfo, wConflict.XlinkMergeSource, wConflict.XlinkMergeSubSetResult,
                        wConflict.XlinkMergeResult, xlinkMount, mergeMode, solvedFiles,
                        xMergeLauncher, new ArrayList(wConflict.ResolvedConflicts),
                        resolutionOptions, fileCheckoutMode, storeMergeProgress,
                        mergeChangesStorer, progressNotifier, treeHandler, opHandler,
                        notifyMergeMsg, involvedMounts, updateProgress, errors))
                        continue;

                    processedXlinkConflicts.Add(wConflict);
                }

                Log.Perf("Merge - ProcessXlinkConflicts: {0}ms", ref ini);

                // Only the xlink conflicts whose nested merge completed are saved. The others stay
                // pending, so the completion check below reports false for this mount.
                storeMergeProgress.SaveDirectoryConflicts(mount.Mount, processedXlinkConflicts);
                
                // Runs after all nested merges, so temporary names given during any phase of this
                // mount can be moved back.
                CleanUnneededPathInUseProtections(wkInfo,
                    pathsInUse.GetPaths(),
                    operationsApplierPath, wkNodeFinder, moveAndDelete, checkPathInUse);

                Log.Timers(timers);

                // Merge mode needs every conflict processed. Incoming changes accept pending file
                // conflicts, because they are resolved afterwards.
                bool bIsCompleted = mergeMode == MergeMode.Merge ?
                    storeMergeProgress.IsCompleted(mount.Mount, allMerges) :
                    storeMergeProgress.IsCompletedExceptForFileConflicts(mount.Mount, allMerges);
                if (bIsCompleted)
                {
                    Log.CompletedMerge(mount.Mount, mergeLink);
                    storeMergeProgress.CompleteMerge(mount.Mount, mergeLink);
                    return true;
                }

                // The merge stays started but not completed, so StoreMergeProgress reports it as
                // in progress on the next call.
                return false;
            }

            /// <summary>
            /// Applies only to a merge that is starting fresh on this mount. Files that still carry
            /// conflict markers from an earlier merge block it with an exception that gives their
            /// count and formatted paths. An empty list lets the merge proceed.
            /// </summary>
            static void CheckNoPendingConflictMarkers(
                WorkspaceInfo wkInfo,
                MountPointWithPath mount,
                MergeSource mergeSource,
                StoreMergeProgress storeMergeProgress)
            {
                if (storeMergeProgress.IsMergeInProgress(mount.Mount))
                    return;

                if (storeMergeProgress.IsCurrentMergeCompleted(mount.Mount, mergeSource))
                    return;

                List<string> pendingConflictMarkersPaths = GetPendingConflictMarkersFiles.ForMount(wkInfo, mount);

                // There are no pending conflict markers
                if (pendingConflictMarkersPaths.Count == 0)
                    return;

                throw new CmClientException(
                    "CANNOT_MERGE_CONFLICT_MARKERS_PENDING",
                    new object[] {
                        pendingConflictMarkersPaths.Count,
                        GetPendingConflictMarkersFiles.FormatForMessage(pendingConflictMarkersPaths)
                    });
            }

            /// <summary>
            /// In incoming-changes mode, every protection diff is saved as processed without
            /// touching the disk. In merge mode, protections are set on disk, the diffs discarded
            /// for unloaded items are reported and logged, and the list returned by
            /// FSProtections.Process is what gets saved.
            /// </summary>
            static void ProcessFsProtections(
                WorkspaceInfo wkInfo,
                MountPointWithPath mount,
                List<DiffChanged> allFsProtectionDiffs,
                ApplyMerge.MergeMode mergeMode,
                StoreMergeProgress storeMergeProgress,
                StoreMergedChanges mergeChangesStorer,
                INotifyMessage notifyMergeMsg,
                MergeWorkspaceOperations wkOps,
                OperationsApplierPath operationsApplierPath,
                Timers timers)
            {
                if (mergeMode == MergeMode.ApplyIncomingChanges)
                {
                    storeMergeProgress.SaveDifferences<DiffChanged>(
                        mount.Mount, allFsProtectionDiffs);
                    return;
                }

                List<DiffChanged> discardedFsProtectionDiffs;
                List<DiffChanged> fsProtectionDiffsToSave = FSProtections.Process(
                    wkInfo, allFsProtectionDiffs, operationsApplierPath, mergeChangesStorer,
                    wkOps, timers, notifyMergeMsg, out discardedFsProtectionDiffs);

                Log.SetItemFSProtections(fsProtectionDiffsToSave);

                NotifyDiscardedFSProtections(discardedFsProtectionDiffs, mount.RepSpec, notifyMergeMsg);
                Log.DiscardedFSProtections(discardedFsProtectionDiffs);

                storeMergeProgress.SaveDifferences<DiffChanged>(
                    mount.Mount, fsProtectionDiffsToSave);
            }

            /// <summary>
            /// A null result and the InvalidInterval, AncestorNotFound and NotConnected statuses
            /// are rejected. Any other status is accepted.
            /// </summary>
            static bool IsValidMerge(MergeResult merges)
            {
                if (merges == null)
                    return false;

                return merges.ResultStatus != MergeResultStatus.InvalidInterval &&
                       merges.ResultStatus != MergeResultStatus.AncestorNotFound &&
                       merges.ResultStatus != MergeResultStatus.NotConnected;
            }

            /// <summary>
            /// Iterates backwards so RemoveAt never shifts an index not yet visited. For example,
            /// with [A, X, B] where X is a writable xlink conflict: i=2 keeps B, i=1 removes X to
            /// leave [A, B], and i=0 keeps A.
            /// </summary>
            static void FilterWritableXlinkConflicts(
                IList solvedConflicts)
            {
                for (int i = solvedConflicts.Count - 1; i >= 0; i--)
                {
                    if (!(solvedConflicts[i] is ClientWritableXlinkConflict))
                        continue;

                    solvedConflicts.RemoveAt(i);
                }
            }

            /// <summary>
            /// Collects the destination item ids of the conflicts whose files kept conflict
            /// markers. Two conflicts on the same destination item give one id.
            /// </summary>
            static HashSet<long> GetConflictMarkersItemIds(
                List<FileConflict> conflicts)
            {
                HashSet<long> fileConflictsIds = new HashSet<long>();

                foreach (FileConflict conflict in conflicts)
                    fileConflictsIds.Add((long)conflict.GetDstItemId());

                return fileConflictsIds;
            }

            /// <summary>
            /// Downloads the plain copied entries and applies the copied xlinks inside one main
            /// workspace transaction. Overwriting is allowed and a failing copy does not stop the
            /// rest. Cherrypick, interval and subtractive merges also force a lock, and the
            /// checkout mode adds its own flag. The finally block commits both the transaction and
            /// the merge changes even when the copy throws.
            /// </summary>
            static void DownloadFilesModifiedOnSource(
                WorkspaceInfo wkInfo,
                MountPointWithPath mount,
                List<Difference> filesModifiedOnSource,
                List<FileConflict> processedFileConflicts,
                List<FileConflict> copiedXlinks,
                MergeOperationsApplier operationsApplier,
                StoreMergedChanges mergeChangesStorer,
                PathsInUse pathsInUse,
                UpdateProgress updateProgress,
                MergeWorkspaceOperations wkOps,
                OperationsApplierPath operationsApplierPath,
                MergeOptions mergeOptions,
                MergeFileCheckoutMode fileCheckoutMode,
                List<ItemError> errors,
                Timers timers)
            {
                // Nothing to download and no xlinks means no transaction is opened.
                if (filesModifiedOnSource.Count == 0 && copiedXlinks.Count == 0)
                    return;

                CopyOperationsApplier.MergeDownloadOptions options =
                    CopyOperationsApplier.MergeDownloadOptions.AllowOverwrite |
                    CopyOperationsApplier.MergeDownloadOptions.ContinueOnException;

                if (MergeOptionsChecker.IsCherrypick(mergeOptions) ||
                    MergeOptionsChecker.IsInterval(mergeOptions) ||
                    MergeOptionsChecker.IsSubstractive(mergeOptions))
                {
                    options |= CopyOperationsApplier.MergeDownloadOptions.ForceLock;
                }

                if (fileCheckoutMode == MergeFileCheckoutMode.DontCheckout)
                    options |= CopyOperationsApplier.MergeDownloadOptions.DontCheckout;
                else if (fileCheckoutMode == MergeFileCheckoutMode.DontCheckoutIfLocked)
                    options |= CopyOperationsApplier.MergeDownloadOptions.DontCheckoutIfLocked;

                TransactionManager.Get().CreateMainWorkspaceTransaction(wkInfo, LockingOperationType.Merge);

                try
                {
                    List<Difference> copiesFailed;
                    operationsApplier.ProcessCopies(
                        filesModifiedOnSource, options, MergeChangeType.Replaced,
                        pathsInUse, updateProgress, errors, out copiesFailed);

                    // Conflicts whose copy failed are taken out of processedFileConflicts, so the
                    // caller does not save them as processed and they remain pending.
                    RemoveFailedCopiesFromFileConflicts(processedFileConflicts, copiesFailed);

                    ProcessCopiedXlinks(
                        copiedXlinks, mount.RepSpec,
                        wkOps, mergeChangesStorer, operationsApplierPath,
                        timers, updateProgress);
                }
                finally
                {
                    TransactionManager.Get().CommitMainWorkspaceTransaction(wkInfo);

                    mergeChangesStorer.CommitMergeChanges();
                }
            }

            /// <summary>
            /// Turns a copied file into a file conflict, so merge mode resolves it like any other
            /// conflict. The destination side is a DiffChanged built from the workspace node's
            /// current revision, with the source item's FS protection, the workspace path and the
            /// parent directory's item id. A missing destination node throws, and the elapsed time
            /// is added to the CheckIfPromoted timer even when it throws.
            /// </summary>
            static FileConflict PromoteCopiedToFileConflict(
                WorkspaceInfo wkInfo,
                string wkPath,
                FileConflict fileConflict,
                INotifyMessage mergeNotifier,
                IWorkspaceTreeHandler treeHandler,
                Timers timers)
            {
                int ini = Environment.TickCount;

                try
                {
                    mergeNotifier.NotifyMsg(string.Format(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CopyMergePromoted),
                        fileConflict.Src.Path));

                    WorkspaceTreeNode dstTreeNode = treeHandler.WkGetWorkspaceTreeNode(wkInfo, wkPath);
                    if (dstTreeNode == null)
                        throw new Exception(
                            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DestinationRevisionNotFound));

                    WorkspaceTreeNode wkTreeNode = treeHandler.WkGetWorkspaceTreeNode(
                        wkInfo, PathHelper.GetParentPath(wkPath));

                    DiffChanged diff = new DiffChanged(
                        dstTreeNode.RevInfo, fileConflict.Src.ItemFSProtection, wkPath,
                        wkTreeNode.RevInfo.ItemId, Difference.DiffNodeStatus.Changed);

                    return new FileConflict(fileConflict.Src, diff);
                }
                finally
                {
                    timers.UpdateTimer(ini, ref timers.CheckIfPromoted);
                }
            }

            /// <summary>
            /// Writes the expansion rules merged from both sides of the writable xlink conflict to
            /// the xlink in the workspace, records the xlink GUID as merged and commits the merge
            /// changes. The source's FS protection is applied on disk and recorded as an operation
            /// only when the source changed it.
            /// </summary>
            static void UpdateWritableXlink(
                WorkspaceInfo wkInfo,
                MountPointWithPath mount,
                MountPointWithPath xlinkMount,
                ClientWritableXlinkConflict wConflict,
                BranchInfo workingBrInfo,
                MergeWorkspaceOperations wkOps,
                StoreMergedChanges changesStorer,
                OperationsApplierPath operationsApplierPath)
            {
                IList<ExpansionRule> mergedExpansionRules =
                    ExpansionRulesMergeResolver.MergeExpansionRulesFromWritableXlinkConflict(
                        mount.RepSpec, xlinkMount.RepSpec, xlinkMount.MountPath,
                        wConflict, workingBrInfo);

                string writableXlinkWkPath = operationsApplierPath.GetWorkspacePath(xlinkMount.MountPath);

                wkOps.UpdateXlinkExpansionRules(writableXlinkWkPath, mergedExpansionRules);

                changesStorer.MergedItem(wConflict.Src.Xlink.GUID, -1);
                changesStorer.CommitMergeChanges();

                if (!wConflict.Src.IsItemFSProtectionChanged)
                    return;

                // The second argument is the directory flag, matching its use in
                // SetItemFsProtectionOnDisk, so the xlink path is treated as a directory.
                BaseServices.SetItemFSProtection(
                    writableXlinkWkPath, true, wConflict.Src.ItemFSProtection, true);

                wkOps.OpSetItemFsProtection(
                    new string[] { writableXlinkWkPath },
                    new int[] { wConflict.Src.ItemFSProtection });
            }

            /// <summary>
            /// For each failed copy, scans the conflicts from the end and removes the first one
            /// whose SrcDiff is that copy. That is at most one conflict per failed copy, the last
            /// matching one in the list. A null or empty failure list leaves the conflicts
            /// unchanged.
            /// </summary>
            static void RemoveFailedCopiesFromFileConflicts(
                List<FileConflict> fileConflicts,
                List<Difference> failedCopies)
            {
                if (failedCopies == null || failedCopies.Count == 0)
                    return;

                foreach (Difference failedCopy in failedCopies)
                {
                    for (int i = fileConflicts.Count - 1; i >= 0; i--)
                    {
                        FileConflict fileConflict = fileConflicts[i];

                        if (fileConflict.SrcDiff != failedCopy)
                            continue;

                        fileConflicts.RemoveAt(i);
                        break;
                    }
                }
            }

            /// <summary>
            /// Each copied xlink's Src must be a DiffXlinkChanged, or the cast throws. Paths,
            /// converted client xlinks and protections are collected into three lists aligned by
            /// index, progress is advanced once per xlink, and all of them are applied in one
            /// batch.
            /// </summary>
            internal static void ProcessCopiedXlinks(
                IList<FileConflict> copiedXlinks,
                RepositorySpec repSpec,
                MergeWorkspaceOperations wkOps,
                StoreMergedChanges changesStorer,
                OperationsApplierPath operationsApplierPath,
                Timers timers,
                UpdateProgress updateProgress)
            {
                List<string> paths = new List<string>();
                List<ClientXlink> clientXlinks = new List<ClientXlink>();
                List<int> itemFsProtections = new List<int>();

                foreach (FileConflict copiedXlink in copiedXlinks)
                {
                    Xlink xlink = ((DiffXlinkChanged)copiedXlink.Src).Xlink;

                    ClientXlink clientXlink = XlinkResolver.Get().ConvertXlinkToClientXlink(
                        xlink, repSpec);

                    clientXlinks.Add(clientXlink);

                    string path = operationsApplierPath.GetDiffWkPath(copiedXlink.Src);
                    paths.Add(path);
                    itemFsProtections.Add(copiedXlink.Src.ItemFSProtection);

                    updateProgress.AddChangedPath(path, true);
                    updateProgress.AddAppliedOperation();
                }

                CopyOperationsApplier.ProcessChangedXlinks(
                    paths, clientXlinks, itemFsProtections,
                    wkOps, changesStorer, timers);

                Log.CopiedXlinks(paths, clientXlinks, itemFsProtections);
            }

            /// <summary>
            /// Copies the untyped conflict array into a typed list. The foreach casts every element
            /// to FileConflict, so any other element type throws.
            /// </summary>
            static List<FileConflict> Cast(MergeConflictArray array)
            {
                List<FileConflict> result = new List<FileConflict>();

                foreach (FileConflict fileConflict in array)
                    result.Add(fileConflict);

                return result;
            }

            /// <summary>
            /// Reports each discarded protection with the item path, or the item id when the path
            /// is empty, and with the changeset GetDiffChangeset gives for it.
            /// </summary>
            static void NotifyDiscardedFSProtections(
                List<DiffChanged> discarded, RepositorySpec repSpec, INotifyMessage mergeNotifier)
            {
                foreach (DiffChanged diffChanged in discarded)
                {
                    string itemName =
                        string.IsNullOrEmpty(diffChanged.Path) ?
                            diffChanged.ItemId.ToString() :
                            diffChanged.Path;

                    string changesetId = GetDiffChangeset.Get(diffChanged, repSpec);

                    mergeNotifier.NotifyMsg(string.Format(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DiscardedFsProtectionFormat),
                        itemName,
                        changesetId,
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DiscardedMergeNotloaded)));
                }
            }

            /// <summary>
            /// Renames items back toward their original name once the name clash that forced a
            /// temporary name is gone. An item is skipped when it is not found in the workspace, or
            /// when its current name no longer matches the temporary name, because it was renamed
            /// since. It is moved only when IsSmallerPathInUse accepts the free name derived from
            /// the original name over the temporary one.
            /// </summary>
            static void CleanUnneededPathInUseProtections(
                WorkspaceInfo wkInfo,
                List<PathsInUse.Path> pathsInUse,
                OperationsApplierPath operationsApplierPath,
                WorkspaceNodeFinder wkNodeFinder,
                MergeMoveAndDelete moveAndDelete,
                Codice.CM.Common.Merge.ConflictPath.ICheckPathInUse checkPathInUse)
            {
                foreach (PathsInUse.Path pathInUse in pathsInUse)
                {
                    string wkPath = operationsApplierPath.GetWorkspacePath(
                        wkNodeFinder.GetItemPath(pathInUse.ItemId));

                    if (wkPath == null)
                        continue;

                    string wkItemName = Path.GetFileName(wkPath);
                    string pathInUseItemName = Path.GetFileName(pathInUse.NewPath);

                    if (wkItemName != pathInUseItemName)
                        continue;

                    string notUsedPath = Path.Combine(Path.GetDirectoryName(wkPath), Path.GetFileName(pathInUse.OriginalPath));

                    notUsedPath = Codice.CM.Common.Merge.ConflictPath.GetNotUsedPath(notUsedPath, checkPathInUse);

                    if (!Codice.CM.Common.Merge.ConflictPath.IsSmallerPathInUse(pathInUseItemName, Path.GetFileName(notUsedPath)))
                        continue;

                    moveAndDelete.Move(wkInfo, wkPath, notUsedPath);
                }
            }

            internal class ProcessFileConflicts
            {
                /// <summary>
                /// Used for incoming changes. When a conflict's destination file is checked out in
                /// the workspace, the conflict's destination revision is replaced with a clone of
                /// the checked-out revision with Id set to -1. Conflicts without a workspace path,
                /// without a changed node, with a node that is not checked out, or without a Dst
                /// are left as they are.
                /// </summary>
                internal class UpdateFileConflictCheckedOutDestinationRevisions
                {
                    internal static void Update(
                        WorkspaceInfo wkInfo,
                        IWorkspaceTreeHandler treeHandler,
                        List<FileConflict> fileConflicts,
                        OperationsApplierPath operationsApplierPath)
                    {
                        foreach (FileConflict fileConflict in fileConflicts)
                        {
                            string path = operationsApplierPath.GetDiffWkPath(fileConflict.Src);
                            if (string.IsNullOrEmpty(path))
                                continue;

                            UpdateFileConflictRevision(
                                wkInfo, treeHandler, fileConflict, path);
                        }
                    }

                    static void UpdateFileConflictRevision(
                        WorkspaceInfo wkInfo,
                        IWorkspaceTreeHandler treeHandler,
                        FileConflict fileConflict,
                        string path)
                    {
                        TreeChangedNode changedNode = treeHandler.GetChangedNodeForPath(wkInfo, path);
                        if (changedNode == null || !changedNode.CheckedOut)
                            return;

                        if (fileConflict.Dst == null)
                            return;

                        // The clone keeps the tree node's own RevInfo untouched when Id is
                        // overwritten.
                        RevisionInfo checkedOutRevision = RevisionInfoCloner.CloneRevision(changedNode.RevInfo);
                        checkedOutRevision.Id = -1;

                        fileConflict.SetDestinationRevisionInfo(checkedOutRevision);
                    }
                }

                /// <summary>
                /// Checks out the conflicted files, updates each checked-out conflict with its new
                /// destination revision and applies the conflicts, all in one main workspace
                /// transaction. Nothing happens when there are no file conflicts or no item handler
                /// for the mount's server. An exception from ApplyFileConflicts is rethrown only
                /// after the finally block has committed the transaction and merge changes and
                /// saved the processed conflicts and conflict-marker item ids.
                /// </summary>
                internal static void ForMerge(
                    WorkspaceInfo wkInfo,
                    MountPointWithPath mount,
                    MergeSource mergeSource,
                    MergeResult merges,
                    MergeResolutionOptions resolutionOptions,
                    MergeFileCheckoutMode fileCheckoutMode,
                    OperationsApplierPath operationsApplierPath,
                    MergeSolvedFileConflicts solvedFiles,
                    IToolLauncher xMergeLauncher,
                    StoreMergeProgress storeMergeProgress,
                    StoreMergedChanges changesStorer,
                    NotifyMergeProgress progressNotifier,
                    INotifyMessage notifyMergeMsg,
                    IWorkspaceTreeHandler treeHandler,
                    IOperationsHandler opHandler,
                    UpdateProgress updateProgress,
                    List<ItemError> errors)
                {
                    if (merges.ResultConflicts == null)
                        return;

                    if (merges.ResultConflicts.FileConflicts == null ||
                        merges.ResultConflicts.FileConflicts.Count == 0)
                        return;

                    IItemHandler itemHandler = CmConnection.Get().GetItemHandler(mount.RepSpec.Server);
                    if (itemHandler == null)
                    {
                        Notify.CantLocateItemHandler(notifyMergeMsg);
                        return;
                    }

                    ContributorsMapping contributorsMapping = ContributorsMapping.Create(
                        mergeSource, merges);

                    ApplyFileConflicts.Result filesConflictedResult = null;

                    TransactionManager.Get().CreateMainWorkspaceTransaction(wkInfo, LockingOperationType.Merge);

                    try
                    {
                        List<FileConflict> fileConflicts = Cast(merges.ResultConflicts.FileConflicts);

                        List<FileConflict> checkedOutFileConflicts;
                        CheckoutFileConflicts.Checkout(
                            wkInfo, mount, mergeSource, fileConflicts, resolutionOptions,
                            fileCheckoutMode, errors, operationsApplierPath, opHandler,
                            treeHandler, itemHandler, out checkedOutFileConflicts);

                        // Must run before Apply, so conflict resolution uses the revisions that
                        // the checkout just produced.
                        foreach (FileConflict checkedOutFileConflict in checkedOutFileConflicts)
                            CheckoutFileConflicts.UpdateFileConflictWithCheckedOutRevision(
                                checkedOutFileConflict, checkedOutFileConflict.Dst.RevInfo);

                        filesConflictedResult = ApplyFileConflicts.Apply(
                                mount.Mount.Id, mount.RepSpec,
                                wkInfo, opHandler, itemHandler, changesStorer,
                                progressNotifier, notifyMergeMsg, MergeMode.Merge, fileConflicts,
                                contributorsMapping, resolutionOptions, operationsApplierPath,
                                solvedFiles, xMergeLauncher, updateProgress);

                        if (filesConflictedResult.Exception != null)
                            throw filesConflictedResult.Exception;
                    }
                    finally
                    {
                        TransactionManager.Get().CommitMainWorkspaceTransaction(wkInfo);

                        changesStorer.CommitMergeChanges();

                        // The result is null when the checkout or the cast threw, and then nothing
                        // is saved as processed.
                        if (filesConflictedResult != null)
                        {
                            storeMergeProgress.SaveFileConflicts(mount.Mount, filesConflictedResult.ProcessedFileConflicts);
                            ConflictMarkersDataStore.Save(wkInfo, mount.Mount.Id,
                                GetConflictMarkersItemIds(filesConflictedResult.ConflictMarkersFileConflicts));
                        }
                    }
                }

                /// <summary>
                /// Resolves the conflicts of one mount outside Run, so the mount and the path
                /// resolution chain are rebuilt here from the mount id. It returns null when the
                /// mount is not found or its server has no item handler. Otherwise it returns the
                /// Apply result, including any exception, for the caller to handle.
                /// </summary>
                internal static ApplyFileConflicts.Result ForIncomingChanges(
                    WorkspaceInfo wkInfo,
                    MountPointId mountId,
                    List<FileConflict> fileConflicts,
                    ContributorsMapping contributorsMapping,
                    MergeResolutionOptions resolutionOptions,
                    MergeSolvedFileConflicts solvedFiles,
                    IToolLauncher xMergeLauncher,
                    StoreMergedChanges changesStorer,
                    NotifyMergeProgress progressNotifier,
                    INotifyMessage notifyMergeMsg,
                    IWorkspaceTreeHandler treeHandler,
                    IOperationsHandler opHandler,
                    UpdateProgress updateProgress)
                {
                    MountPointWithPath mount = treeHandler.GetMountPointFromId(wkInfo, mountId, true);
                    if (mount == null)
                    {
                        return null;
                    }

                    IItemHandler itemHandler = CmConnection.Get().GetItemHandler(mount.RepSpec.Server);
                    if (itemHandler == null)
                    {
                        Notify.CantLocateItemHandler(notifyMergeMsg);
                        return null;
                    }

                    WorkspaceNodeFinder wkNodeFinder =
                        MergePathResolverBuilder.BuildWorkspaceNodeFinder(wkInfo, mount, treeHandler);

                    MergePathResolver mergePathResolver =
                        MergePathResolverBuilder.BuildPathResolver(mount, wkNodeFinder);

                    OperationsApplierPath operationsApplierPath =
                        new OperationsApplierPath(wkInfo, mergePathResolver);

                    TransactionManager.Get().CreateMainWorkspaceTransaction(wkInfo, LockingOperationType.IncomingChanges);

                    try
                    {
                        // Runs inside the transaction and before Apply, so conflicts on files
                        // checked out locally compare against the checked-out content.
                        UpdateFileConflictCheckedOutDestinationRevisions.Update(
                            wkInfo, treeHandler, fileConflicts, operationsApplierPath);

                        return ApplyFileConflicts.Apply(mount.Mount.Id, mount.RepSpec, wkInfo, opHandler,
                            itemHandler, changesStorer, progressNotifier, notifyMergeMsg,
                            MergeMode.ApplyIncomingChanges, fileConflicts, contributorsMapping,
                            resolutionOptions, operationsApplierPath, solvedFiles,
                            xMergeLauncher, updateProgress);
                    }
                    finally
                    {
                        TransactionManager.Get().CommitMainWorkspaceTransaction(wkInfo);
                    }
                }
            }

            internal static class FSProtections
            {
                /// <summary>
                /// Diffs for items not loaded in the workspace go to the discarded list and are
                /// still returned, so they are saved as processed. Diffs whose protection fails on
                /// disk are reported and dropped from both lists. The rest are recorded as
                /// replaced, checked out together and then given their protections in one batch
                /// inside a main workspace transaction. A null or empty input returns an empty
                /// list.
                /// </summary>
                internal static List<DiffChanged> Process(
                    WorkspaceInfo wkInfo,
                    List<DiffChanged> fsProtsToApply,
                    OperationsApplierPath operationsApplierPath,
                    StoreMergedChanges mergeChangesStorer,
                    MergeWorkspaceOperations wkOps,
                    Timers timers,
                    INotifyMessage mergeNotifier,
                    out List<DiffChanged> discardedFsProts)
                {
                    discardedFsProts = new List<DiffChanged>();

                    if (fsProtsToApply == null || fsProtsToApply.Count == 0)
                        return new List<DiffChanged>();

                    List<DiffChanged> fsProtEntriesToUse = new List<DiffChanged>();

                    List<string> pathsToSetFsProt = new List<string>();
                    List<int> itemFsProtToSet = new List<int>();

                    foreach (DiffChanged diff in fsProtsToApply)
                    {
                        string wkPath = operationsApplierPath.GetDiffWkPath(diff);

                        if (string.IsNullOrEmpty(wkPath))
                        {
                            discardedFsProts.Add(diff);
                            fsProtEntriesToUse.Add(diff);
                            continue;
                        }

                        if (!ProtectedSetItemFsProtectionOnDisk(
                            wkPath, diff.ItemFSProtection, diff.IsDirectory, mergeNotifier))
                            continue;

                        pathsToSetFsProt.Add(wkPath);
                        itemFsProtToSet.Add(diff.ItemFSProtection);
                        fsProtEntriesToUse.Add(diff);

                        mergeChangesStorer.ReplacedItem(
                            diff.ItemId, -1);
                    }

                    // When only discarded diffs are left, there is nothing to set on disk, and
                    // those diffs are returned so they are saved as processed.
                    if (pathsToSetFsProt.Count == 0)
                        return fsProtEntriesToUse;

                    string[] setItemFsProtections = pathsToSetFsProt.ToArray();

                    TransactionManager.Get().CreateMainWorkspaceTransaction(wkInfo, LockingOperationType.Merge);

                    try
                    {
                        wkOps.OpCheckout(setItemFsProtections, OpCheckoutOptions.None);

                        CopyOperationsApplier.SetItemFSProtections(
                            pathsToSetFsProt, itemFsProtToSet, wkOps, timers);
                    }
                    finally
                    {
                        TransactionManager.Get().CommitMainWorkspaceTransaction(wkInfo);
                    }

                    return fsProtEntriesToUse;
                }

                /// <summary>
                /// On Windows, directories are left alone and files only lose their read-only
                /// attribute. On other platforms, the protection value is applied to the path.
                /// </summary>
                internal static void SetItemFsProtectionOnDisk(
                    string path, 
                    int itemFSProtection, 
                    bool bIsdirectory)
                {
                    if (PlatformIdentifier.IsWindows())
                    {
                        if (bIsdirectory)
                            return;

                        BaseServices.SetNonReadOnlyAttributes(path);
                        return;
                    }

                    BaseServices.SetItemFSProtection(path, bIsdirectory, itemFSProtection, true);
                }

                /// <summary>
                /// Turns any exception from setting the protection into a user message with the
                /// path and the error text, and returns false so the diff is skipped.
                /// </summary>
                static bool ProtectedSetItemFsProtectionOnDisk(
                    string path,
                    int itemFSProtection,
                    bool bIsdirectory,
                    INotifyMessage mergeNotifier)
                {
                    try
                    {
                        SetItemFsProtectionOnDisk(path, itemFSProtection, bIsdirectory);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        mergeNotifier.NotifyMsg(string.Format(
                            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.FsProtectionCannotBeApplied),
                            path, ex.Message));

                        return false;
                    }
                }
            }
        }

        static class Log
        {
            /// <summary>
            /// Logs the milliseconds since tickCount and resets it to now, so consecutive calls
            /// time consecutive phases. For example, tickCount 5000 and a current count of 5120
            /// logs 120ms and leaves tickCount at 5120.
            /// </summary>
            internal static void Perf(string msg, ref int tickCount)
            {
                int currCount = Environment.TickCount;

                mPerfLog.InfoFormat(msg, (currCount - tickCount));
                tickCount = currCount;
            }

            internal static void CancelProcessMergeOperations(
                MountPoint mount, PendingMergeLink pendingMergeLink)
            {
                if (!mLog.IsInfoEnabled())
                    return;

                mLog.InfoFormat("Cancel process merge operations for merge: {0}",
                    MergeLinkLog.Get(mount, pendingMergeLink));
            }

            internal static void CompletedMerge(
                MountPoint mount, PendingMergeLink pendingMergeLink)
            {
                if (!mLog.IsInfoEnabled())
                    return;

                mLog.InfoFormat("Completed merge: {0}",
                    MergeLinkLog.Get(mount, pendingMergeLink));
            }

            internal static void Info(string msg, MountPoint mount, PendingMergeLink mergeLink)
            {
                mLog.InfoFormat(msg, MergeLinkLog.Get(mount, mergeLink));
            }

            /// <summary>
            /// The three lists are read by the same index, so they must have equal length.
            /// Protections are printed in octal, for example 420 as 644, and -1 is printed as "-".
            /// </summary>
            internal static void CopiedXlinks(
                List<string> paths,
                List<ClientXlink> clientXlinks,
                List<int> itemFsProtections)
            {
                if (!mLog.IsInfoEnabled())
                    return;

                for (int i = 0; i < paths.Count; i++)
                {
                    ClientXlink clientXlink = clientXlinks[i];
                    int itemFsProtection = itemFsProtections[i];

                    mLog.InfoFormat("Copied xlink '{0}' ({1}) target {2} with FS protection {3}",
                       paths[i],
                       clientXlink.GUID,
                       clientXlink.GetReadableSpec(),
                       itemFsProtection == -1 ? "-" : Convert.ToString(itemFsProtection, 8));
                }
            }

            /// <summary>
            /// Writes the totals accumulated in Timers, only when the Merge logger has info
            /// enabled.
            /// </summary>
            internal static void Timers(ApplyMerge.Timers timers)
            {
                if (!mLog.IsInfoEnabled())
                    return;

                mLog.InfoFormat("ProcessDirectoryConflicts: {0}ms", timers.ProcessDirectoryConflicts);
                mLog.InfoFormat("ProcessDirectoryConflictsDependencies: {0}ms",
                    timers.ProcessDirectoryConflictsDependencies);
                mLog.InfoFormat("GetSortedOperations: {0}ms", timers.GetSortedOperations);
                mLog.InfoFormat("ProcessDirectoryOperations: {0}ms", timers.ProcessDirectoryOperations);
                mLog.InfoFormat("CheckIfPromoted: {0}ms", timers.CheckIfPromoted);
                mLog.InfoFormat("LoadNewRevisions: {0}ms", timers.LoadNewRevisions);
                mLog.InfoFormat("DownloadNewRevisions: {0}ms", timers.DownloadNewRevisions);
                mLog.InfoFormat("SetItemFSProtections: {0}ms", timers.SetItemFSProtections);
            }

            internal static void SetItemFSProtections(List<DiffChanged> fsProtectionProcessed)
            {
                if (!mLog.IsInfoEnabled())
                    return;

                foreach (DiffChanged diffChanged in fsProtectionProcessed)
                {
                    mLog.InfoFormat("Set FS protection {0} for item '{1}' ({2})",
                        diffChanged.ItemFSProtection == -1 ? "-" : Convert.ToString(diffChanged.ItemFSProtection, 8),
                        diffChanged.Path,
                        diffChanged.ItemId);
                }
            }

            internal static void DiscardedFSProtections(List<DiffChanged> discarded)
            {
                // List item FS protection discarded
                foreach (DiffChanged diffChanged in discarded)
                    mLog.InfoFormat("Discarded FS protection {0} to apply because the item '{1}' ({2}) is not loaded on the workspace",
                        diffChanged.ItemFSProtection == -1 ? "-" : Convert.ToString(diffChanged.ItemFSProtection, 8),
                        diffChanged.Path,
                        diffChanged.ItemId);
            }

            static readonly ILog mLog = LogManager.GetLogger("Merge");
            static ILog mPerfLog = LogManager.GetLogger("Performance");
        }

        /// <summary>
        /// Forwards messages to the command notifier given at construction. With a null notifier,
        /// every message is dropped. The members are explicit interface implementations, so they
        /// are reachable only through INotifyMessage.
        /// </summary>
        class NotifyMergeMessages : INotifyMessage
        {
             internal NotifyMergeMessages(ICmdNotifier notifier)
             {
                 mCmdNotifier = notifier;
             }

             void INotifyMessage.NotifyMerge(string msg,object [] rawFields)
             {
                 if (mCmdNotifier == null)
                     return;

                 mCmdNotifier.NotifyRawMessage(msg,rawFields);
             }

             void INotifyMessage.NotifyMsg(string msg)
             {
                 if (mCmdNotifier == null)
                     return;

                 mCmdNotifier.NotifyMessage(msg);
             }

             void INotifyMessage.NotifyRawError(string msg,object [] rawFields)
             {
                 if (mCmdNotifier == null)
                     return;

                 mCmdNotifier.NotifyRawError(msg,rawFields);
             }

             ICmdNotifier mCmdNotifier;
        }

        /// <summary>
        /// Set by ProcessMerges and DoProcessIncomingChanges each time they get past their null
        /// check. It is shared with Run, which passes it on as updateProgress.
        /// </summary>
        UpdateProgress mProgress;
        IWorkspaceTreeHandler mWorkspaceTreeHandler;
        WorkspaceInfo mWkInfo;
        StoreMergeProgress mStoreMergeProgress;
        StoreMergedChanges mStoreMergedChanges;
        readonly NotifyMergeProgress mNotifyMergeProgress;
        readonly IOperationsHandler mOpHandler;
        readonly ICmdNotifier mCmdNotifier;
    }
}
