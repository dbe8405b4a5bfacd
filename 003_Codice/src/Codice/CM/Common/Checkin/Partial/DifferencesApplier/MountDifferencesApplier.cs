/*
 * Applies one mount's checkin differences to a workspace changed tree and turns the differences it
 * cannot apply into conflicts. ApplyDifferences orders the added, deleted and moved differences
 * through ComplexDependenciesChecker, passing itself as the IDeletedSourceChecker, and queues the
 * changed ones after them. It then retries the queue until a full pass makes no progress, after
 * which the delayed operations join for one more round. Each operation is classified by
 * DifferenceClassifier and sent to a TryApply method, which consults a conflict checker and, only
 * if that checker finds nothing blocking, edits the tree through WorkspaceChangedTreeOperations.
 * Operations still queued at the end become CheckinConflict and GluonFileConflict entries, at most
 * one per item id. The head finder, path resolver and reused-directory registry are shared by
 * every step.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Checkin.Partial.DifferencesApplier
{
    /// <summary>
    /// T must be a WorkspaceTreeChangedNode with a parameterless constructor; the tree operations
    /// hand back T nodes whose Xlink TryApplyChanged may rewrite.
    /// </summary>
    public class MountDifferencesApplier<T> : Merge.ComplexDependenciesChecker.IDeletedSourceChecker
        where T : Tree.WorkspaceTreeChangedNode, new()
    {
        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("Checkin");

        readonly Mount.MountPointWithPath mMount;
        /// <summary>
        /// Receives the head directories that added directories are merged into when an existing
        /// directory already uses their path.
        /// </summary>
        readonly MountAddedDirsLoadedFromHead mReusedDirs;
        readonly HeadNodeCachedFinder mHeadFinder;
        readonly IUpdateCiDataFsProtection mUpdateCiFsProtection;
        readonly TreeOperations.WorkspaceChangedTreeOperations<T> mChgOps;

        readonly Merge.MergePathResolver mPathResolver;
        readonly bool mbSkipWarnings;
        readonly System.StringComparison mNameComparison;

        /// <summary>
        /// Private constructor: instances exist only inside the static ApplyDifferences, and the
        /// path resolver is built over the same head finder that the conflict checks use.
        /// </summary>
        MountDifferencesApplier(
            Mount.MountPointWithPath mount,
            HeadNodeCachedFinder headFinder,
            IUpdateCiDataFsProtection updateCiFsProtection,
            TreeOperations.WorkspaceChangedTreeOperations<T> chgOps,
            MountAddedDirsLoadedFromHead reusedDirs,
            bool bSkipWarnings,
            System.StringComparison nameComparison)
        {
            mMount = mount;
            mHeadFinder = headFinder;
            mUpdateCiFsProtection = updateCiFsProtection;
            mChgOps = chgOps;
            mReusedDirs = reusedDirs;
            mPathResolver = new Merge.MergePathResolver(headFinder);
            mbSkipWarnings = bSkipWarnings;
            mNameComparison = nameComparison;
        }

        public static void ApplyDifferences(
            CheckinDifferencesTree diffs,
            IList<CheckinConflict> conflicts,
            List<Codice.CM.Common.Partial.GluonFileConflict> fileConflicts,
            HeadNodeCachedFinder headFinder,
            IUpdateCiDataFsProtection updateCiFsProtection,
            TreeOperations.WorkspaceChangedTreeOperations<T> chgOps,
            MountAddedDirsLoadedFromHead reusedDirs,
            bool bSkipWarnings,
            System.StringComparison nameComparison)
        {
            // TickCount is used here only to measure the elapsed milliseconds for the debug log
            // line.
            int iLogStartTime = System.Environment.TickCount;
            MountDifferencesApplier<T> applier = new MountDifferencesApplier<T>(
                diffs.Mount, headFinder, updateCiFsProtection, chgOps, reusedDirs, bSkipWarnings, nameComparison);

            applier.ApplyDifferences(diffs, conflicts, fileConflicts);
            mLog.DebugFormat("Partial checkin: ApplyMountDifferences in {0} ms ({1})",
                System.Environment.TickCount - iLogStartTime, diffs.Mount.RepSpec);
        }

        /// <summary>
        /// Lets the dependency checker tell whether a move's source parent lies under a deleted
        /// directory. A non-directory deletion answers false, a source parent that is the deleted
        /// item itself answers true, and any other case asks the head finder whether the source
        /// parent is under that folder.
        /// </summary>
        bool Merge.ComplexDependenciesChecker.IDeletedSourceChecker.IsSourceUnderDeleted(Merge.DiffMoved move, Merge.Difference deleted)
        {
            if (!deleted.IsDirectory)
                return false;

            if (move.SrcParentItemId.Equals(deleted.ItemId))
                return true;

            return mHeadFinder.IsItemUnderFolder(move.SrcParentItemId, deleted.ItemId);
        }

        void ApplyDifferences(
            CheckinDifferencesTree diffs,
            IList<CheckinConflict> conflicts,
            List<Codice.CM.Common.Partial.GluonFileConflict> fileConflicts)
        {
            // Conflicts are gathered only after applying, so whatever remains in the queue is
            // exactly the set of operations that could not be applied.
            Merge.Dependencies.DependenciesOperations operations = GetOperationsToApply(diffs);
            TryToApplyOperations(operations);
            AddConflicts(operations.Operations, conflicts, fileConflicts);
        }

        void TryToApplyOperations(Merge.Dependencies.DependenciesOperations ops)
        {
            // Delayed operations are held back during the first round. After it, they are appended
            // to the leftovers, and both are retried together in a second round.
            TryToApplyOperations(ops.Operations);

            foreach (Merge.Difference delayed in ops.DelayedOperations)
                ops.Operations.Enqueue(delayed);

            TryToApplyOperations(ops.Operations);
        }

        bool TryToApplyOperations(Queue<Merge.Difference> operations)
        {
            int iOpsProcessed = 0;
            // The loop ends when the queue is empty or when every remaining operation has failed
            // once since the last success. A success resets the counter because it may unblock
            // others. For example, with the queue [child add, parent add], the child fails and is
            // requeued (counter 1), the parent succeeds (counter 0), and then the child succeeds,
            // leaving the queue empty.
            while (operations.Count > 0 && iOpsProcessed < operations.Count)
            {
                Merge.Difference operation = operations.Dequeue();

                if (TryApplyOperation(operation))
                {
                    iOpsProcessed = 0;
                    continue;
                }

                iOpsProcessed++;
                operations.Enqueue(operation);
            }

            return operations.Count == 0;
        }

        bool TryApplyOperation(Merge.Difference op)
        {
            // Each retry reclassifies the difference, and a false result from a handler keeps it
            // queued for a later pass.
            OperationType operationType = DifferenceClassifier.GetOperationType(op);
            switch (operationType)
            {
                case OperationType.Added:
                    return TryApplyAdded(op);
                case OperationType.Changed:
                    return TryApplyChanged(op);
                case OperationType.ChangedFsProtection:
                    // This handler is static and receives the mount id, head finder, updater, tree
                    // operations and resolver as arguments.
                    return TryApplyChangedFsProtection(mMount.Id, op, mHeadFinder, mUpdateCiFsProtection, mChgOps, mPathResolver);
                case OperationType.Copied:
                    return TryApplyCopied(op);
                case OperationType.Deleted:
                    return TryApplyDeleted(op);
                case OperationType.Moved:
                    return TryApplyMoved((Merge.DiffMoved)op);
                case OperationType.Replaced:
                    return TryApplyReplaced(op);
                default:
                    throw new System.NotSupportedException(string.Format("The change {0} is not supported", operationType));
            }
        }

        bool TryApplyAdded(Merge.Difference added)
        {
            ConflictCheckers.AddedConflictChecker.ConflictType addedConflict = ConflictCheckers.AddedConflictChecker.GetConflictType(added, mHeadFinder, mNameComparison);

            // A missing parent is not final: the add stays queued and can succeed once another
            // operation has created the parent.
            if (addedConflict == ConflictCheckers.AddedConflictChecker.ConflictType.MissingParent)
                return false;

            if(addedConflict == ConflictCheckers.AddedConflictChecker.ConflictType.None)
            {
                Tree.Xlink xlink = null;
                // Only xlink adds pass an xlink to AddNode; all others pass null.
                if (added is Merge.DiffXlinkChanged)
                    xlink = ((Merge.DiffXlinkChanged)added).Xlink;

                mChgOps.AddNode(
                    mPathResolver.GetDifferencePath(added),
                    added.RevInfo,
                    xlink);

                return true;
            }

            if(addedConflict == ConflictCheckers.AddedConflictChecker.ConflictType.PathInUse)
            {
                if (!added.IsDirectory || added is Merge.DiffXlinkChanged)
                    return false;

                if(!ConflictCheckers.PathChecker.TryGetParent(added.ParentItemId, added.Path, mHeadFinder, out Tree.TreeNode parent))
                    return false;

                Tree.TreeNode child = ConflictCheckers.PathChecker.GetChildByName(parent, added.Path, mNameComparison);
                if (!child.IsDirectory() || Tree.XlinkTreeNode.IsXlinkNode(child))
                    return false;

                mReusedDirs.AddLoadedDirectoryFromHead(added.RevInfo.ItemId, child);

                mChgOps.CreateStructureNode(mPathResolver.GetDifferencePath(added));

                return true;
            }

            // Any other conflict value throws NotSupportedException.
            throw new System.NotSupportedException(string.Format("Conflict type {0} not supported", addedConflict));
        }

        bool TryApplyChanged(Merge.Difference changed)
        {
            // A change that its checker finds in conflict is left in the queue and will be
            // reported later by GetConflict.
            if (ConflictCheckers.ChangedConflictChecker.HasConflicts(changed, mHeadFinder))
                return false;

            if(!(changed is Merge.DiffXlinkChanged))
            {
                mChgOps.ChangeNode(mPathResolver.GetDifferencePath(changed));
                return true;
            }

            Merge.DiffXlinkChanged changedXlink = (Merge.DiffXlinkChanged)changed;

            // For xlinks, the tree node returned by ChangeNode is needed because its Xlink is
            // compared with and possibly replaced by the incoming one.
            T chgNode = mChgOps.ChangeNode(mPathResolver.GetDifferencePath(changed));

            // If the tree already holds the incoming xlink, there is nothing more to do.
            if (!Tree.XlinkChangedChecker.IsChanged(chgNode.Xlink, changedXlink.Xlink))
                return true;

            // If the tree's xlink still equals the base, only the incoming side changed, so the
            // incoming xlink is taken as is.
            if (!Tree.XlinkChangedChecker.IsChanged(changedXlink.BaseXlink, chgNode.Xlink))
            {
                chgNode.Xlink = changedXlink.Xlink;
                return true;
            }

            // Both xlinks changed
            Tree.Xlink newXlink = Tree.XlinkChangedChecker.IsTargetChanged(changedXlink.BaseXlink, changedXlink.Xlink) ?
                changedXlink.Xlink : chgNode.Xlink;

            // The target comes from the incoming xlink when its target moved away from the base,
            // and otherwise from the tree's xlink. The chosen one is cloned before its expansion
            // rules are overwritten.
            newXlink = newXlink.CloneXlink();

            // The expansion rules are merged from the base, incoming and tree xlinks.
            newXlink.ExpansionRules = Merge.ExpansionRulesMergeResolver.MergeExpansionRulesFromGameUiCheckin(
                mMount.RepSpec, newXlink.RepSpec, changed.Path,
                changedXlink.BaseXlink, changedXlink.Xlink, chgNode.Xlink);

            chgNode.Xlink = newXlink;

            return true;
        }

        static bool TryApplyChangedFsProtection(
            Mount.MountPointId mountId,
            Merge.Difference changed,
            HeadNodeCachedFinder headFinder,
            IUpdateCiDataFsProtection updateCiFsProtection,
            TreeOperations.WorkspaceChangedTreeOperations<T> chgTreeOperations,
            Merge.MergePathResolver pathResolver)
        {
            // MissingItem keeps the operation queued, AlreadyChanged counts as applied without
            // touching the tree, and every other result marks the node as changed.
            ConflictCheckers.ChangedFsProtectionConflictChecker.ConflictType changedConflict = ConflictCheckers.ChangedFsProtectionConflictChecker.GetConflictType(changed, headFinder);

            if (changedConflict == ConflictCheckers.ChangedFsProtectionConflictChecker.ConflictType.MissingItem)
                return false;

            if (changedConflict == ConflictCheckers.ChangedFsProtectionConflictChecker.ConflictType.AlreadyChanged)
                return true;

            chgTreeOperations.ChangeNode(pathResolver.GetDifferencePath(changed));

            if (changedConflict != ConflictCheckers.ChangedFsProtectionConflictChecker.ConflictType.FsProtectionConflict)
                return true;

            // Three-way merge of the protection values (base, current head, incoming), computed
            // only for FsProtectionConflict.
            int iChangedFsProt = Merge.MergeFsProtections.Merge(
                changed.BaseItemFSProtection,
                headFinder.GetItemNode(changed.ItemId, changed.Path).ItemFSProtection,
                changed.ItemFSProtection);

            // The checkin data is updated only when the merged value differs from what the
            // difference already carries.
            if (iChangedFsProt != changed.ItemFSProtection)
                updateCiFsProtection.Update(mountId, changed.ItemId, iChangedFsProt);

            return true;
        }

        bool TryApplyCopied(Merge.Difference copied)
        {
            // Copies, deletes, moves and replacements all follow one pattern: a checker veto keeps
            // the operation queued, and otherwise a single tree operation applies it.
            if (ConflictCheckers.CopiedConflictChecker.HasConflicts(copied, mHeadFinder, mNameComparison))
                return false;

            mChgOps.CopyNode(mPathResolver.GetDifferencePath(copied), copied.RevInfo);
            return true;
        }

        bool TryApplyDeleted(Merge.Difference deleted)
        {
            if (ConflictCheckers.DeletedConflictChecker.HasConflicts(deleted, mbSkipWarnings, mHeadFinder, mNameComparison))
                return false;

            mChgOps.DeleteNode(mPathResolver.GetDifferencePath(deleted));
            return true;
        }

        bool TryApplyMoved(Merge.DiffMoved moved)
        {
            // Deletes and moves also pass mbSkipWarnings to their checkers, which the other
            // operation types do not.
            if (ConflictCheckers.MovedConflictChecker.HasConflicts(moved, mbSkipWarnings, mHeadFinder, mNameComparison))
                return false;

            // Moves resolve separate source and destination paths instead of the single difference
            // path used elsewhere.
            mChgOps.MoveNode(mPathResolver.GetMovedSrcPath(moved), mPathResolver.GetMovedDstPath(moved));
            return true;
        }

        bool TryApplyReplaced(Merge.Difference replaced)
        {
            if (ConflictCheckers.ReplacedConflictChecker.HasConflicts(replaced, mHeadFinder))
                return false;

            mChgOps.ReplaceNode(mPathResolver.GetDifferencePath(replaced), replaced.RevInfo);
            return true;
        }

        void AddConflicts(Queue<Merge.Difference> notAppliedOperations, IList<CheckinConflict> conflicts, List<Codice.CM.Common.Partial.GluonFileConflict> fileConflicts)
        {
            // Keyed by item id so that only the first leftover operation on an item produces a
            // conflict.
            HashSet<object> hashItemIdConflicts = new HashSet<object>();

            while (notAppliedOperations.Count > 0)
            {
                Merge.Difference notAppliedOperation = notAppliedOperations.Dequeue();

                if (hashItemIdConflicts.Contains(notAppliedOperation.ItemId))
                    continue; // Skip additional complex dependencies

                Codice.CM.Common.Partial.GluonFileConflict fileConflict;
                CheckinConflict conflict = GetConflict(notAppliedOperation, out fileConflict);
                // Every leftover operation must map to a conflict; if a checker reports none even
                // though applying failed, this throws instead of dropping the item silently.
                if (conflict == null)
                    throw new System.NotSupportedException (string.Format(
                        "A conflict should be found for {0} ({1}", notAppliedOperation.Path, notAppliedOperation.Status));

                hashItemIdConflicts.Add(notAppliedOperation.ItemId);

                if (fileConflict != null)
                    fileConflicts.Add(fileConflict);

                conflicts.Add(conflict);
            }
        }

        CheckinConflict GetConflict(Merge.Difference op, out Codice.CM.Common.Partial.GluonFileConflict fileConflict)
        {
            OperationType operationType = DifferenceClassifier.GetOperationType(op);

            // Only the Changed and Replaced checkers can set fileConflict; every other path leaves
            // it null.
            fileConflict = null;

            switch (operationType)
            {
                case OperationType.Added:
                    return ConflictCheckers.AddedConflictChecker.GetConflict(mMount, op, mHeadFinder, mNameComparison);
                case OperationType.Changed:
                    return ConflictCheckers.ChangedConflictChecker.GetConflict(mMount, op, mHeadFinder, out fileConflict);
                case OperationType.ChangedFsProtection:
                    return ConflictCheckers.ChangedFsProtectionConflictChecker.GetConflict(mMount, op, mHeadFinder);
                case OperationType.Copied:
                    return ConflictCheckers.CopiedConflictChecker.GetConflict(mMount, op, mHeadFinder, mNameComparison);
                case OperationType.Deleted:
                    return ConflictCheckers.DeletedConflictChecker.GetConflict(mMount, op, mHeadFinder, mNameComparison);
                case OperationType.Moved:
                    return ConflictCheckers.MovedConflictChecker.GetConflict(mMount, (Merge.DiffMoved)op, mHeadFinder, mNameComparison);
                case OperationType.Replaced:
                    return ConflictCheckers.ReplacedConflictChecker.GetConflict(mMount, op, mHeadFinder, out fileConflict);
                default:
                    throw new System.NotSupportedException(string.Format("The change {0} is not supported", operationType));
            }
        }

        Merge.Dependencies.DependenciesOperations GetOperationsToApply(CheckinDifferencesTree diffs)
        {
            // Added, deleted and moved differences are ordered by the dependency checker, and the
            // changed ones are appended after them, so they are tried last in each round.
            Merge.Dependencies.DependenciesOperations operations = Merge.ComplexDependenciesChecker.ProcessComplexDependencies(
                diffs.Added, diffs.Deleted, diffs.Moved, this);

            foreach (Merge.Difference chg in diffs.Changed)
                operations.Operations.Enqueue(chg);

            return operations;
        }
    }
}
