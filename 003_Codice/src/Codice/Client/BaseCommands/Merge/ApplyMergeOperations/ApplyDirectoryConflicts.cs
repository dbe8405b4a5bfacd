/*
 * Applies a merge's solved directory conflicts to the workspace, one conflict at a time. For each
 * conflict it works out which operations to apply and which to undo: a restore of a previously
 * deleted item, a single merged operation, or the conflict's own lists. It then takes the add and
 * move dependencies those operations rely on, sorts them, and drops operations that fall under a
 * delete being applied. Dependencies run first, then undos, then applies, all inside one main
 * workspace transaction per conflict. On failure the taken dependencies go back into the shared
 * lists, the transaction is rolled back and the user is notified, and the loop goes on with the
 * next conflict.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Merge.ApplyMergeOperations;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    /// <summary>
    /// Stateless static helper: everything is passed in as parameters, except the shared logger
    /// mLog.
    /// </summary>
    internal class ApplyDirectoryConflicts
    {
        /// <summary>
        /// Returns at once for a null or empty list. The per-conflict result is ignored, because
        /// failures inside a conflict's transaction are already reported through mergeNotifier.
        /// Exceptions raised before that transaction starts still leave this method and stop the
        /// loop.
        /// </summary>
        internal static void Apply(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            ApplyMerge.Timers timers,
            StoreMergeProgress storeMergeProgress,
            MergeOperationsApplier opsApplier,
            OperationsApplierPath operationsApplierPath,
            ApplyMerge.INotifyMessage mergeNotifier,
            IWorkspaceTreeHandler treeHandler,
            ArrayList solvedConflicts,
            List<DiffChanged> addDependencies,
            List<DiffMoved> moveDependencies,
            WorkspaceNodeFinder wkNodeFinder,
            MergePathResolver pathResolver,
            StoreMergedChanges mergeChangesStorer,
            PathsInUse pathsInUse,
            UpdateProgress updateProgress,
            List<ItemError> errors,
            MergeWorkspaceOperations wkOps,
            bool bIsCherrypickMerge)
        {
            // Start tick for the ProcessDirectoryConflicts timer; the finally block charges
            // elapsed time on every exit, including the early return.
            int timer = Environment.TickCount;

            try
            {
                // solvedConflicts is an untyped ArrayList, and the foreach below casts each
                // element to DirectoryConflict, so an element of another type throws
                // InvalidCastException.
                if (solvedConflicts == null || solvedConflicts.Count == 0)
                    return;

                // Built once per call and passed to every conflict. Deletes applied by one
                // conflict are recorded in it through AddAppliedDeletedItem, and restores for
                // later conflicts read from it.
                DeletedTreeRestorer deletedRestorer = DeletedTreeRestorer.Build(
                    wkInfo, mount, treeHandler);

                // One dictionary for all conflicts of this call, handed to the dependency finder
                // each time, so add dependencies it keeps there carry over from one conflict to
                // the next.
                Dictionary<object, Difference> sharedAddDependencies =
                    new Dictionary<object, Difference>();

                DependenciesTreeFinder dependenciesTreeFinder =
                    new DependenciesTreeFinder(wkNodeFinder);

                foreach (DirectoryConflict conflict in solvedConflicts)
                {
                    ApplyDirectoryConflict(
                        wkInfo,
                        mount,
                        timers,
                        storeMergeProgress,
                        opsApplier,
                        operationsApplierPath,
                        mergeNotifier,
                        treeHandler,
                        deletedRestorer,
                        conflict,
                        addDependencies,
                        moveDependencies,
                        sharedAddDependencies,
                        dependenciesTreeFinder,
                        pathResolver,
                        mergeChangesStorer,
                        pathsInUse,
                        updateProgress,
                        errors,
                        wkOps,
                        bIsCherrypickMerge);
                }
            }
            finally
            {
                // Moves the start tick later by the accumulated dependency and sorting totals. An
                // elapsed span measured from this tick therefore leaves out the time already
                // counted in those two timers.
                timer += timers.ProcessDirectoryConflictsDependencies +
                    timers.GetSortedOperations;
                timers.UpdateTimer(timer, ref timers.ProcessDirectoryConflicts);
            }
        }

        /// <summary>
        /// Returns true when the conflict was applied, or had nothing to apply, and was saved as
        /// progress. Returns false when applying it threw inside the transaction. Work done before
        /// the transaction (choosing operations, finding and sorting dependencies) is not inside
        /// the try, so exceptions there propagate to the caller.
        /// </summary>
        static bool ApplyDirectoryConflict(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            ApplyMerge.Timers timers,
            StoreMergeProgress storeMergeProgress,
            MergeOperationsApplier opsApplier,
            OperationsApplierPath operationsApplierPath,
            ApplyMerge.INotifyMessage mergeNotifier,
            IWorkspaceTreeHandler treeHandler,
            DeletedTreeRestorer deletedRestorer,
            DirectoryConflict conflict,
            List<DiffChanged> addDependencies,
            List<DiffMoved> moveDependencies,
            Dictionary<object, Difference> sharedAddDependencies,
            DependenciesTreeFinder dependenciesTreeFinder,
            MergePathResolver pathResolver,
            StoreMergedChanges mergeChangesStorer,
            PathsInUse pathsInUse,
            UpdateProgress updateProgress,
            List<ItemError> errors,
            MergeWorkspaceOperations wkOps,
            bool bIsCherrypickMerge)
        {
            // Both lists start empty and are filled by GetOperationsToApplyAndToUndo; the undo
            // list is reassigned later by the filter.
            List<Difference> operationsToApply = new List<Difference>();
            List<Difference> operationsToUndo = new List<Difference>();

            GetOperationsToApplyAndToUndo(
                deletedRestorer, conflict, operationsToApply, operationsToUndo,
                updateProgress);

            // With nothing to apply or undo, the conflict is still saved as done, with no
            // transaction and no dependency lookup.
            if (!HasOperations(operationsToApply, operationsToUndo))
            {
                storeMergeProgress.SaveDirectoryConflicts(
                    mount.Mount,
                    new List<DirectoryConflict> { conflict });
                return true;
            }

            // If the apply below fails, RestoreDependencies appends dependencies.Added and
            // dependencies.Moved back onto addDependencies and moveDependencies, so later
            // conflicts can still find them.
            DirectoryConflicDependencies dependencies = GetConflictDependencies(
                timers,
                operationsToApply,
                operationsToUndo,
                addDependencies,
                moveDependencies,
                sharedAddDependencies,
                dependenciesTreeFinder);

            // Null when there are no dependencies; the filter below and
            // ProcessConflictOperationsToApply both accept that.
            List<Difference> sortedDependencies = GetSortedDependencies(
                wkInfo,
                mount,
                timers,
                treeHandler,
                dependencies,
                pathResolver);

            // Filters the undo list against the operations to apply, using the same tree finder
            // used for dependencies.
            operationsToUndo = DirectoryConflictOperationsFilter.FilterOpsUnderDeleteToApply(
                operationsToApply,
                operationsToUndo,
                dependenciesTreeFinder,
                updateProgress);

            // The sorted list is filtered only when it has entries, and the filter gets a fresh
            // copy of it.
            if (sortedDependencies != null && sortedDependencies.Count > 0)
            {
                sortedDependencies = DirectoryConflictOperationsFilter.FilterOpsUnderDeleteToApply(
                    operationsToApply,
                    new List<Difference>(sortedDependencies),
                    dependenciesTreeFinder,
                    updateProgress);
            }

            // The transaction is opened only after all planning is done, so a rollback undoes
            // exactly the dependency, undo and apply steps below.
            TransactionManager.Get().CreateMainWorkspaceTransaction(
                wkInfo, LockingOperationType.Merge);

            try
            {
                // Dependencies come first because they are the adds and moves the conflict's own
                // operations rely on. Undos come next and the conflict's applies last.
                ProcessConflictDependencies(
                    mount.RepSpec,
                    opsApplier,
                    operationsApplierPath,
                    deletedRestorer,
                    sortedDependencies,
                    pathsInUse,
                    updateProgress,
                    errors,
                    mergeChangesStorer,
                    wkOps,
                    timers);

                ProcessConflictOperationsToUndo(
                    opsApplier,
                    operationsToUndo,
                    pathsInUse,
                    updateProgress);

                ProcessConflictOperationsToApply(
                    mount.RepSpec,
                    opsApplier,
                    operationsApplierPath,
                    deletedRestorer,
                    operationsToApply,
                    pathsInUse,
                    updateProgress,
                    errors,
                    mergeChangesStorer,
                    timers,
                    wkOps);

                // The workspace transaction is committed first, then the stored merged changes,
                // and only then is the conflict recorded as done. A failure in any of these three
                // steps goes to the catch and reports the conflict as not applied.
                TransactionManager.Get().CommitMainWorkspaceTransaction(wkInfo);

                mergeChangesStorer.CommitMergeChanges();

                storeMergeProgress.SaveDirectoryConflicts(
                    mount.Mount,
                    new List<DirectoryConflict> { conflict });
                return true;
            }
            catch (Exception ex)
            {
                // Put dependencies back before rolling back, so the shared lists match a workspace
                // where none of this conflict's work happened.
                RestoreDependencies(timers, dependencies, addDependencies, moveDependencies);

                TransactionManager.Get().RollbackMainWorkspaceTransaction(wkInfo);

                NotifyNonApplicableConflict(
                    mount, mergeNotifier, conflict, bIsCherrypickMerge, ex);

                return false;
            }
        }

        /// <summary>
        /// Fills the lists in one of three ways, checked in this order. First, a single restore of
        /// a previously deleted item. Second, one operation merged from the conflict. Third, the
        /// conflict's own apply and undo lists, either of which may be null.
        /// </summary>
        static void GetOperationsToApplyAndToUndo(
            DeletedTreeRestorer deletedRestorer,
            DirectoryConflict conflict,
            List<Difference> opsToApply,
            List<Difference> opsToUndo,
            UpdateProgress updateProgress)
        {
            // This path only restores; the conflict's own apply and undo lists are not used.
            if (NeedMoveAPreviouslyDeletedItem(deletedRestorer, conflict))
            {
                // This happens when in the source branches a folder inside another folder
                // is deleted, but in the 2nd branch the parent folder is moved. In this case
                // the conflict is MoveSourceDeleteConflict in MoveDelete state. If the user
                // chooses to solve the conflict using the folder delete as resolution, we
                // need to restore from our cache the deleted folder to "undo" the move.
                opsToApply.Add(GetDeleteToRestore(deletedRestorer, conflict));
                // This check can also throw, when the deleted item had changes inside. That
                // exception is not caught in ApplyDirectoryConflict.
                return;
            }

            // When the conflict's operations can be combined into one Difference, only that
            // operation is applied and nothing is undone.
            Difference operationToApply =
                OperationsMerger.MergeConflictOperations(conflict);

            if (operationToApply != null)
            {
                opsToApply.Add(operationToApply);
                // Counts the merged operation as applied here, before it is actually processed.
                updateProgress.AddAppliedOperation();
                return;
            }

            // Null lists from the conflict are skipped by AddRangeToDifferencesList, leaving the
            // target list empty.
            AddRangeToDifferencesList(opsToApply, conflict.GetOperationsToApply());
            AddRangeToDifferencesList(opsToUndo, conflict.GetOperationsToUndo());
        }

        /// <summary>
        /// True if either list is non-null and has at least one element; two null lists count as no
        /// operations.
        /// </summary>
        static bool HasOperations(List<Difference> opsToApply, List<Difference> opsToUndo)
        {
            if (opsToApply != null && opsToApply.Count > 0)
                return true;

            return opsToUndo != null && opsToUndo.Count > 0;
        }

        /// <summary>
        /// Wraps the dependency finder to charge its time to ProcessDirectoryConflictsDependencies,
        /// even when it throws.
        /// </summary>
        static DirectoryConflicDependencies GetConflictDependencies(
            ApplyMerge.Timers timers,
            List<Difference> opsToApply,
            List<Difference> opsToUndo,
            List<DiffChanged> addDependencies,
            List<DiffMoved> moveDependencies,
            Dictionary<object, Difference> sharedAddDependencies,
            DependenciesTreeFinder dependiesTreeFinder)
        {
            int timer = Environment.TickCount;

            try
            {
                // The same DependenciesTreeFinder is passed twice, once in each of the two checker
                // roles it implements.
                return DirectoryConflictDependenciesFinder.GetConflictDependencies(
                    opsToApply,
                    opsToUndo,
                    addDependencies,
                    moveDependencies,
                    sharedAddDependencies,
                    dependiesTreeFinder,
                    dependiesTreeFinder);
            }
            finally
            {
                timers.UpdateTimer(
                    timer,
                    ref timers.ProcessDirectoryConflictsDependencies);
            }
        }

        /// <summary>
        /// Appends the dependencies taken for a failed conflict back onto the shared lists. A null
        /// or empty result leaves them untouched. The time is charged to the dependencies timer.
        /// </summary>
        static void RestoreDependencies(
            ApplyMerge.Timers timers,
            DirectoryConflicDependencies dependencies,
            List<DiffChanged> addDependencies,
            List<DiffMoved> moveDependencies)
        {
            int timer = Environment.TickCount;

            try
            {
                if (dependencies == null || dependencies.IsEmpty())
                    return;

                if (dependencies.Added.Count > 0)
                    addDependencies.AddRange(dependencies.Added);

                if (dependencies.Moved.Count > 0)
                    moveDependencies.AddRange(dependencies.Moved);
            }
            finally
            {
                timers.UpdateTimer(
                    timer,
                    ref timers.ProcessDirectoryConflictsDependencies);
            }
        }

        /// <summary>
        /// Wraps the dependency adds and moves in a MergeResult whose conflict tree holds only
        /// them, so the general operation sorter can order them. Building that result counts toward
        /// ProcessDirectoryConflictsDependencies and the sort toward GetSortedOperations. Returns
        /// null when there are no dependencies.
        /// </summary>
        static List<Difference> GetSortedDependencies(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            ApplyMerge.Timers timers,
            IWorkspaceTreeHandler treeHandler,
            DirectoryConflicDependencies dependencies,
            MergePathResolver pathResolver)
        {
            if (dependencies == null || dependencies.IsEmpty())
                return null;

            int timer = Environment.TickCount;

            MergeResult compactResult = new MergeResult();
            compactResult.ResultConflicts = new MergeTreeResult();
            if (dependencies.Added.Count > 0)
            {
                compactResult.ResultConflicts.AddsToApply.AddRange(
                    dependencies.Added);
            }

            if (dependencies.Moved.Count > 0)
            {
                compactResult.ResultConflicts.MovesToApply.AddRange(
                    dependencies.Moved);
            }

            timers.UpdateTimer(
                timer,
                ref timers.ProcessDirectoryConflictsDependencies);

            // The timer is reset so sorting time is not also counted in the dependencies timer
            // just updated.
            timer = Environment.TickCount;

            try
            {
                return SortMergeOperations.Sort(
                    wkInfo,
                    mount,
                    pathResolver,
                    treeHandler,
                    compactResult);
            }
            finally
            {
                timers.UpdateTimer(
                    timer,
                    ref timers.GetSortedOperations);
            }
        }

        /// <summary>
        /// Applies the sorted dependencies with the same code path as the conflict's own
        /// operations, but charges the time to ProcessDirectoryConflictsDependencies.
        /// </summary>
        static void ProcessConflictDependencies(
            RepositorySpec repSpec,
            MergeOperationsApplier opsApplier,
            OperationsApplierPath operationsApplierPath,
            DeletedTreeRestorer deletedRestorer,
            List<Difference> sortedDependencies,
            PathsInUse pathsInUse,
            UpdateProgress updateProgress,
            List<ItemError> errors,
            StoreMergedChanges changesStorer,
            MergeWorkspaceOperations wkOps,
            ApplyMerge.Timers timers)
        {
            int timer = Environment.TickCount;

            try
            {
                ProcessConflictOperationsToApply(
                    repSpec,
                    opsApplier,
                    operationsApplierPath,
                    deletedRestorer,
                    sortedDependencies,
                    pathsInUse,
                    updateProgress,
                    errors,
                    changesStorer,
                    timers,
                    wkOps);
            }
            finally
            {
                timers.UpdateTimer(
                    timer,
                    ref timers.ProcessDirectoryConflictsDependencies);
            }
        }

        /// <summary>
        /// Applies each operation in list order, which for dependencies is the order returned by
        /// the sorter. A null or empty list does nothing.
        /// </summary>
        static void ProcessConflictOperationsToApply(
            RepositorySpec repSpec,
            MergeOperationsApplier opsApplier,
            OperationsApplierPath operationsApplierPath,
            DeletedTreeRestorer deletedRestorer,
            List<Difference> ops,
            PathsInUse pathsInUse,
            UpdateProgress updateProgress,
            List<ItemError> errors,
            StoreMergedChanges changesStorer,
            ApplyMerge.Timers timers,
            MergeWorkspaceOperations wkOps)
        {
            if (ops == null || ops.Count == 0)
                return;

            foreach (Difference applyOp in ops)
            {
                ProcessConflictOperationToApply(
                    repSpec,
                    opsApplier,
                    operationsApplierPath,
                    deletedRestorer,
                    applyOp,
                    pathsInUse,
                    updateProgress,
                    errors,
                    changesStorer,
                    timers,
                    wkOps);
            }
        }

        /// <summary>
        /// Dispatches on the operation's status; any status other than Deleted, Added, Moved or
        /// Changed is ignored. Only deletes and moves bump the applied count here.
        /// </summary>
        static void ProcessConflictOperationToApply(
            RepositorySpec repSpec,
            MergeOperationsApplier opsApplier,
            OperationsApplierPath operationsApplierPath,
            DeletedTreeRestorer deletedRestorer,
            Difference applyOp,
            PathsInUse pathsInUse,
            UpdateProgress updateProgress,
            List<ItemError> errors,
            StoreMergedChanges mergeChangesStorer,
            ApplyMerge.Timers timers,
            MergeWorkspaceOperations wkOps)
        {
            switch (applyOp.Status)
            {
                case Difference.DiffNodeStatus.Deleted:
                    // The workspace path is resolved and recorded in the restorer before the
                    // delete. That way the deleted item can later be restored by a conflict that
                    // needs it back.
                    string deletedPath = operationsApplierPath.GetDiffWkPath(applyOp);
                    deletedRestorer.AddAppliedDeletedItem(deletedPath, applyOp.ItemId);
                    opsApplier.ProcessDeletes(
                        new List<string> { deletedPath },
                        new List<Difference> { applyOp },
                        updateProgress);
                    updateProgress.AddAppliedOperation();
                    break;

                case Difference.DiffNodeStatus.Added:
                    // Added xlinks take their own path; any other add is a conflict copy with true
                    // as the second argument, where changed items pass false.
                    if (applyOp is DiffXlinkChanged)
                    {
                        opsApplier.ProcessAddedXlink((DiffXlinkChanged)applyOp, updateProgress);
                        break;
                    }
                    opsApplier.ProcessConflictCopy(
                        applyOp, true, pathsInUse, updateProgress, errors);
                    break;

                case Difference.DiffNodeStatus.Moved:
                    opsApplier.ProcessMove(
                        applyOp as DiffMoved, pathsInUse, updateProgress);
                    updateProgress.AddAppliedOperation();
                    break;

                case Difference.DiffNodeStatus.Changed:
                    // A changed read-only xlink is written through ProcessCopiedXlink. Writable
                    // xlinks are skipped, and other changed items are copied.
                    if (applyOp is DiffXlinkChanged)
                    {
                        DiffXlinkChanged diff = (DiffXlinkChanged)applyOp;
                        if (diff.Xlink.Writable)
                        {
                            //Dont have to copy from the destination
                            //revision, there is another operation to
                            //apply for that writable xlink revision.
                            break;
                        }

                        ProcessCopiedXlink(
                            diff, repSpec, operationsApplierPath, mergeChangesStorer,
                            timers, wkOps, updateProgress);
                        break;
                    }
                    opsApplier.ProcessConflictCopy(
                        applyOp, false, pathsInUse, updateProgress, errors);
                    break;
            }
        }

        /// <summary>
        /// Updates one read-only xlink that changed. The batch API
        /// CopyOperationsApplier.ProcessChangedXlinks takes three index-aligned lists: target path,
        /// client xlink and file-system protection. Here each list holds a single entry at index 0.
        /// The path is also reported as changed for progress before the batch call.
        /// </summary>
        static void ProcessCopiedXlink(
            DiffXlinkChanged diff,
            RepositorySpec repSpec,
            OperationsApplierPath operationsApplierPath,
            StoreMergedChanges changesStorer,
            ApplyMerge.Timers timers,
            MergeWorkspaceOperations wkOps,
            UpdateProgress updateProgress)
        {
            List<string> dstRevPath = new List<string>();
            List<ClientXlink> xlinks = new List<ClientXlink>();
            List<int> itemFsProtection = new List<int>();
            Xlink xlink = diff.Xlink;
            // Converts the repository xlink into its client form, resolved against the mount's
            // repository.
            ClientXlink clientXlink = XlinkResolver.Get().
                ConvertXlinkToClientXlink(xlink, repSpec);
            xlinks.Add(clientXlink);
            string dstPath = operationsApplierPath.GetDiffWkPath(diff);
            dstRevPath.Add(dstPath);
            updateProgress.AddChangedPath(dstPath, diff.IsDirectory);
            itemFsProtection.Add(diff.ItemFSProtection);
            CopyOperationsApplier.ProcessChangedXlinks(
                dstRevPath,
                xlinks,
                itemFsProtection,
                wkOps,
                changesStorer,
                timers);
        }

        /// <summary>
        /// Reverts each listed operation by its status: deletes, adds and moves are undone, and
        /// other statuses are skipped. Only undone adds and moves bump the applied count here.
        /// </summary>
        static void ProcessConflictOperationsToUndo(
            MergeOperationsApplier opsApplier,
            List<Difference> ops,
            PathsInUse pathsInUse,
            UpdateProgress updateProgress)
        {
            if (ops == null || ops.Count == 0)
                return;

            foreach (Difference toUndo in ops)
            {
                switch (toUndo.Status)
                {
                    case Difference.DiffNodeStatus.Deleted:
                        opsApplier.UndoDelete(toUndo, pathsInUse, updateProgress);
                        break;

                    case Difference.DiffNodeStatus.Added:
                        opsApplier.UndoAdd(toUndo, updateProgress);
                        updateProgress.AddAppliedOperation();
                        break;

                    case Difference.DiffNodeStatus.Moved:
                        opsApplier.UndoMove(toUndo as DiffMoved, pathsInUse, updateProgress);
                        updateProgress.AddAppliedOperation();
                        break;

                    default:
                        continue;
                }
            }
        }

        /// <summary>
        /// True only when all of the following hold. The conflict has no destination resolution. It
        /// is a MoveSourceDeleteConflict in move-delete state. Its source item was previously
        /// deleted and is known to the restorer. Throws instead of returning true when that deleted
        /// item had changes inside it.
        /// </summary>
        static bool NeedMoveAPreviouslyDeletedItem(
            DeletedTreeRestorer deletedRestorer,
            DirectoryConflict conflict)
        {
            if (conflict.HasDestinationResolution())
                return false;

            // Any conflict type other than MoveSourceDeleteConflict can never need this restore.
            if (!(conflict is MoveSourceDeleteConflict))
                return false;

            MoveSourceDeleteConflict msd = (MoveSourceDeleteConflict)conflict;

            if (!msd.IsMoveDelete)
                return false;

            object itemId = msd.SrcDiff.ItemId;

            if (!deletedRestorer.IsPreviouslyDeletedItem(itemId))
                return false;

            if (deletedRestorer.HadChangesInside(itemId))
            {
                // We need to restore a deleted item that has changes inside in other
                // branches, so we can't solve this using the client cache because we will
                // need to downlod the whole history
                throw new Exception(string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CannotRestoreDeleteWithChangesInside),
                    conflict.SrcDiff.Path));
            }

            return true;
        }

        /// <summary>
        /// Builds an Added operation that re-creates the previously deleted revision at the move's
        /// destination path and parent, keeping the move's file-system protection. For example, if
        /// a folder was moved to /a/b, the deleted revision is re-added under /a/b.
        /// </summary>
        static Difference GetDeleteToRestore(
            DeletedTreeRestorer deletedRestorer,
            DirectoryConflict conflict)
        {
            DiffMoved moveDiff = (DiffMoved)conflict.SrcDiff;

            RevisionInfo deletedRev = deletedRestorer.GetPreviouslyDeleteRevision(moveDiff.ItemId);

            // restore the deleted item at the path specified in the move diff
            return new DiffChanged(
                deletedRev,
                moveDiff.ItemFSProtection,
                moveDiff.DstPath,
                moveDiff.DstParentItemId,
                Difference.DiffNodeStatus.Added);
        }

        /// <summary>
        /// Shows the user a localized message with the conflict title, the source and destination
        /// operations, and the exception text. The text falls back to a localized unknown-error
        /// string when ex is null. A detailed entry with the types, paths, item ids and stack trace
        /// of both diffs is logged at info level.
        /// </summary>
        static void NotifyNonApplicableConflict(
            MountPointWithPath mount,
            ApplyMerge.INotifyMessage mergeNotifier,
            DirectoryConflict conflict,
            bool bIsCherrypickMerge,
            Exception ex)
        {
            DirectoryConflictUserInfo conflictUserInfo = DirectoryConflictMessages.GetDirectoryConflictUserInfo(
                conflict, mount, bIsCherrypickMerge);

            mergeNotifier.NotifyMsg(string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.DirConflictCannotBeApplied),
                conflictUserInfo.ConflictTitle,
                conflictUserInfo.SourceOperation,
                conflictUserInfo.DestinationOperation,
                ex == null ? BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.UnknownError) : ex.Message));

            mLog.InfoFormat(
                "The conflict {0} with src op {1} on '{2}' ({3}) & dst op {4} on '{5}' ({6}) "
                + "cannot be applied because of: {7} Error:{8}StackTrace: {9}",
                conflict.GetType(),
                conflict.SrcDiff.GetType(),
                conflict.SrcDiff.Path,
                conflict.SrcDiff.ItemId,
                conflict.DstDiff.GetType(),
                conflict.DstDiff.Path,
                conflict.DstDiff.ItemId,
                Environment.NewLine,
                ex == null ? "unknown" : ex.Message,
                ex == null ? string.Empty : ex.StackTrace);
        }

        /// <summary>
        /// itemsToAdd is an untyped IList: null is ignored, and each element is cast to Difference,
        /// so an element of another type throws InvalidCastException.
        /// </summary>
        static void AddRangeToDifferencesList(List<Difference> result, IList itemsToAdd)
        {
            if (itemsToAdd == null)
                return;

            foreach (Difference diff in itemsToAdd)
                result.Add(diff);
        }

        /// <summary>
        /// Shared logger for the "Merge" category, used only for failed conflicts.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Merge");

        /// <summary>
        /// Adapts WorkspaceNodeFinder to the two checker interfaces the dependency finder and the
        /// delete filter expect, without holding any state of its own beyond the finder.
        /// </summary>
        class DependenciesTreeFinder :
            IItemLoadedChecker,
            IItemUnderFolderChecker
        {
            internal DependenciesTreeFinder(WorkspaceNodeFinder wkNodeFinder)
            {
                mWkNodeFinder = wkNodeFinder;
            }

            /// <summary>
            /// Loaded if the given path is a valid path for the item. Failing that, loaded if the
            /// item is found at any path.
            /// </summary>
            bool IItemLoadedChecker.IsItemLoaded(string itemCmPath, object itemId)
            {
                if (mWkNodeFinder.IsValidPathForItem(itemCmPath, itemId))
                    return true;

                // paths tracked in the wkworker and the client cache can't overlap.
                return mWkNodeFinder.GetItemPath(itemId) != null;
            }

            bool IItemUnderFolderChecker.IsItemUnderFolder(
                string itemCmPath, object itemId, object folderItemId)
            {
                // Asks the workspace node finder whether the item at this path lies under the
                // given folder item.
                return mWkNodeFinder.IsItemUnderFolder(
                    itemCmPath, itemId, folderItemId);
            }

            readonly WorkspaceNodeFinder mWkNodeFinder;
        }
    }
}
