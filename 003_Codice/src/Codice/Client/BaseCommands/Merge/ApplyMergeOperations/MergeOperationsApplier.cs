/*
 * Applies a computed merge to the workspace. Directory operations are sorted, then run inside one
 * main workspace transaction; copies, deletes and undo operations can also be driven one at a time
 * by callers. Each operation touches the disk through MergeMoveAndDelete or CopyOperationsApplier.
 * It then records the change in StoreMergedChanges, reports through the notifiers and
 * UpdateProgress, and logs to the shared "Merge" logger. Paths already taken are renamed through
 * PathsInUse, which keeps the original and new path per item. Revision ids stored for deletes and
 * moves come from GetRevId and GetSourceRevIdForMoved, and the -2 sentinel means no delete is
 * stored.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.Client.Common.Xlinks;

using static Codice.Client.BaseCommands.Merge.ApplyMerge;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    internal class MergeOperationsApplier
    {
        /// <summary>
        /// Only stores collaborators; no work happens until one of the Process or Undo methods is
        /// called.
        /// </summary>
        internal MergeOperationsApplier(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            MountPointWithPath mount,
            MergePathResolver pathResolver,
            WritableXlinkConflictsFinder writableConflictFinder,
            WorkspaceNodeFinder wkNodeFinder,
            StoreMergedChanges changesStorer,
            Timers timers,
            StoreMergeProgress storeMergeProgress,
            NotifyMergeProgress progressNotifier,
            INotifyMessage mergeNotifier,
            MergeMoveAndDelete moveAndDelete,
            MergeWorkspaceOperations wkOps,
            IWorkspaceTreeHandler treeHandler,
            OperationsApplierPath operationsApplierPath,
            ConflictPath.ICheckPathInUse checkPathInUse)
        {
            mMoveAndDeleteOnDisk = moveAndDelete;
            mWkOps = wkOps;
            mTreeHandler = treeHandler;
            mStoreMergedChanges = changesStorer;
            mStoreMergeProgress = storeMergeProgress;
            mNotifyMergeMsg = mergeNotifier;
            mNotifyMergeProgress = progressNotifier;
            mWkInfo = wkInfo;
            mMergeSource = mergeSource;
            mMount = mount;
            mWkNodeFinder = wkNodeFinder;
            mPathResolver = pathResolver;
            mWritableConflictFinder = writableConflictFinder;
            mOperationsApplierPath = operationsApplierPath;
            mTimers = timers;
            mCheckPathInUse = checkPathInUse;
        }

        /// <summary>
        /// Deletes and non-xlink adds are buffered and flushed in batches, deletes before adds.
        /// Every move flushes the pending batch first, so operations sorted before a move reach the
        /// disk before it. Added xlinks wait until the end.
        /// </summary>
        internal void ProcessDirectoryOperations(
            MergeResult merges,
            PathsInUse pathsInUse,
            MergeMode mergeMode,
            UpdateProgress updateProgress,
            List<ItemError> errors)
        {
            List<Difference> ops = GetSortedDirectoryOperations(merges);

            // This returns before the transaction is opened, so an empty merge creates and commits
            // nothing.
            if (ops == null || ops.Count == 0)
                return;

            int tick = Environment.TickCount;
            TransactionManager.Get().CreateMainWorkspaceTransaction(
                mWkInfo, LockingOperationType.Merge);

            try
            {
                List<Difference> currentAdds = new List<Difference>();
                List<Difference> currentDeletes = new List<Difference>();
                List<DiffXlinkChanged> addedXlinks = new List<DiffXlinkChanged>();

                foreach (Difference diff in ops)
                {
                    // Statuses other than deleted, added and moved are not handled by this loop.
                    switch (diff.Status)
                    {
                        case Difference.DiffNodeStatus.Deleted:
                            currentDeletes.Add(diff);
                            break;
                        case Difference.DiffNodeStatus.Added:
                            if (diff is DiffXlinkChanged)
                            {
                                addedXlinks.Add((DiffXlinkChanged)(diff));
                            }
                            else
                            {
                                currentAdds.Add(diff);
                            }
                            break;
                        case Difference.DiffNodeStatus.Moved:
                            // Flushing deletes before adds frees paths that the pending adds may
                            // target, so fewer adds need renaming.
                            FlushDeleteOperations(currentDeletes, updateProgress);
                            FlushAddOperations(
                                currentAdds, pathsInUse,
                                mergeMode, updateProgress,
                                errors);

                            ProcessMove(diff as DiffMoved, pathsInUse, updateProgress);
                            // Moves are counted here, while deletes are counted inside
                            // ProcessDeletes.
                            updateProgress.AddAppliedOperation();
                            break;
                    }
                }

                FlushDeleteOperations(currentDeletes, updateProgress);
                FlushAddOperations(
                    currentAdds, pathsInUse, mergeMode,
                    updateProgress, errors);

                foreach (DiffXlinkChanged xlinkDiff in addedXlinks)
                {
                    // xlinks are processed last, so the parent dirs where
                    // their controlled wkNodes are created already exist
                    ProcessAddedXlink(xlinkDiff, updateProgress);
                    updateProgress.AddAppliedOperation();
                }
            }
            finally
            {
                // Runs on failure too: the transaction and the stored merge changes are committed,
                // and the timer is updated.
                TransactionManager.Get().CommitMainWorkspaceTransaction(mWkInfo);

                mStoreMergedChanges.CommitMergeChanges();

                mTimers.UpdateTimer(tick, ref mTimers.ProcessDirectoryOperations);
            }

            // This is reached only if the loop completed without throwing. It stores the whole
            // sorted list, including moves and xlinks.
            mStoreMergeProgress.SaveDifferences(mMount.Mount, ops);
        }

        /// <summary>
        /// The timer is updated even if sorting throws.
        /// </summary>
        List<Difference> GetSortedDirectoryOperations(MergeResult merges)
        {
            int tick = Environment.TickCount;

            try
            {
                return SortMergeOperations.Sort(
                    mWkInfo, mMount, mPathResolver, mTreeHandler, merges);
            }
            finally
            {
                mTimers.UpdateTimer(tick, ref mTimers.GetSortedOperations);
            }
        }

        /// <summary>
        /// Builds workspace nodes with DiffsToApplyAdapter, downloads them through
        /// CopyOperationsApplier, and maps the failed revisions back to their differences.
        /// failedCopies stays null when nothing was given or nothing failed.
        /// </summary>
        internal void ProcessCopies(
            List<Difference> diffs,
            CopyOperationsApplier.MergeDownloadOptions options,
            MergeChangeType type,
            PathsInUse pathsInUse,
            UpdateProgress updateProgress,
            List<ItemError> errors,
            out List<Difference> failedCopies)
        {
            failedCopies = null;

            if (diffs == null || diffs.Count == 0)
                return;

            int tick = Environment.TickCount;

            DiffsToApplyAdapter diffsAdapter = new DiffsToApplyAdapter(
                mWkInfo,
                mMount,
                mWkNodeFinder,
                mCheckPathInUse);

            // Passing false leaves each difference's own path untouched. Renamed targets are
            // recorded in pathsInUse instead.
            diffsAdapter.Adapt(diffs, false);
            pathsInUse.AddPathInUseInfo(diffsAdapter.PathsInUse);

            // For a shelve source, the node revisions are marked before the copy so it is applied
            // from the shelve.
            if (IsShelveSource(mMergeSource))
                PromoteCopiedToShelveRevisions(diffsAdapter.WkNodes);

            List<RevisionInfo> failedRevs;

            CopyOperationsApplier.ProcessCopies(
                mWkInfo,
                mMount.RepSpec,
                diffsAdapter.WkNodes,
                options,
                type,
                mNotifyMergeProgress,
                mWkOps,
                mStoreMergedChanges,
                mNotifyMergeMsg,
                mTimers,
                updateProgress,
                errors,
                out failedRevs);

            failedCopies = GetFailedCopies(diffs, failedRevs);

            mTimers.UpdateTimer(tick, ref mTimers.ProcessModifiedOnSource);
        }

        /// <summary>
        /// paths and deletes must line up by index, with a null path for an item that is not in the
        /// workspace tree. Both lists are shortened in place when such entries are dropped.
        /// </summary>
        internal void ProcessDeletes(
            List<string> paths,
            List<Difference> deletes,
            UpdateProgress updateProgress)
        {
            if (deletes == null || deletes.Count == 0)
                return;

            FilterPathsNotResolved(paths, deletes);

            if (deletes.Count == 0)
                return;

            // Changes are preserved on these deletes. The loop below reads deletedNodes[i] for the
            // revision id, so it relies on the returned nodes following the order of paths.
            List<WorkspaceTreeNode> deletedNodes = mMoveAndDeleteOnDisk.Delete(
                mWkInfo, paths, true);

            for (int i = 0; i < deletes.Count; i++)
            {
                mLog.InfoFormat("Delete item '{0}' ({1})",
                    paths[i], deletes[i].ItemId);

                NotifyDelete(paths[i]);

                StoreDeleteChange(deletes[i].ItemId, GetRevId(deletedNodes[i]));

                updateProgress.AddAppliedOperation();
                // Progress gets the workspace form of the difference's own path, not the resolved
                // path in paths[i].
                updateProgress.AddDeletedPath(
                    mOperationsApplierPath.GetWorkspacePath(deletes[i].Path),
                    deletes[i].IsDirectory);
            }
        }

        /// <summary>
        /// The xlink is created at the difference's workspace path, with no check for a path
        /// already in use.
        /// </summary>
        internal void ProcessAddedXlink(
            DiffXlinkChanged add,
            UpdateProgress updateProgress)
        {
            string wkPath = mOperationsApplierPath.GetDiffWkPath(add);

            CopyOperationsApplier.ProcessAddedXlink(
                wkPath,
                XlinkResolver.Get().ConvertXlinkToClientXlink(add.Xlink, mMount.RepSpec),
                add.ItemFSProtection,
                mWkOps,
                mStoreMergedChanges);

            updateProgress.AddAddedPath(wkPath, add.IsDirectory);

            LogAddedXlink(add);
        }

        /// <summary>
        /// The check skips building the arguments when info logging is off. FS protection is
        /// printed in octal, so 493 shows as 755, and -1 shows as "-".
        /// </summary>
        void LogAddedXlink(DiffXlinkChanged add)
        {
            if (!mLog.IsInfoEnabled())
                return;

            mLog.InfoFormat(
                "Added xlink '{0}' ({1}) target {2}{3}@{4}@{5} with FS protection {6}",
                add.Path, add.ItemId, add.Xlink.ChangesetGuid,
                add.Xlink.Writable
                    ? XlinkConstants.WRITABLE_XLINK : XlinkConstants.READONLY_XLINK,
                add.Xlink.RelativeRepository
                    ? "[relative]" : add.Xlink.RepSpec.Name,
                add.Xlink.RelativeServer
                    ? "[relative]" : add.Xlink.RepSpec.Server,
                add.ItemFSProtection == -1
                    ? "-" : Convert.ToString(add.ItemFSProtection, 8));
        }

        /// <summary>
        /// Sends the buffered adds as one copy batch, then clears the buffer so the next batch
        /// starts empty.
        /// </summary>
        void FlushAddOperations(
            List<Difference> adds,
            PathsInUse pathsInUse,
            MergeMode mergeMode,
            UpdateProgress updateProgress,
            List<ItemError> errors)
        {
            if (adds.Count == 0)
                return;

            List<Difference> failedCopies;

            // In ApplyIncomingChanges mode the download forces the merge tool; otherwise no option
            // is set.
            CopyOperationsApplier.MergeDownloadOptions addOptions =
                mergeMode == MergeMode.ApplyIncomingChanges ?
                CopyOperationsApplier.MergeDownloadOptions.ForceMergeGui :
                CopyOperationsApplier.MergeDownloadOptions.None;

            ProcessCopies(
                adds,
                addOptions,
                MergeChangeType.Copied,
                pathsInUse,
                updateProgress,
                errors,
                out failedCopies);

            adds.Clear();
        }

        void FlushDeleteOperations(List<Difference> deletes, UpdateProgress updateProgress)
        {
            if (deletes.Count == 0)
                return;

            // Resolved paths keep the order of deletes, which ProcessDeletes depends on.
            List<string> paths = mOperationsApplierPath.GetExistingDiffWkPaths(deletes);

            ProcessDeletes(paths, deletes, updateProgress);
            deletes.Clear();
        }

        /// <summary>
        /// Moves the item from its merged location back to its original one. The restored path is
        /// renamed if it is already taken, and the change is stored as a move.
        /// </summary>
        internal void UndoMove(
            DiffMoved moveToUndo,
            PathsInUse pathsInUse,
            UpdateProgress updateProgress)
        {
            string src = mOperationsApplierPath.GetMoveSrcWkPathToUndo(moveToUndo);
            string dst = mOperationsApplierPath.GetMoveDstWkPathToUndo(moveToUndo);

            if (src == dst)
                return;

            // Only the restored path is fixed, since the item currently sits at dst.
            src = pathsInUse.TryFixUsedPath(src, moveToUndo.ItemId, mCheckPathInUse);

            mNotifyMergeMsg.NotifyMsg(string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.UndoneMoveOperation),
                        src,
                        dst));

            // The arguments are reversed relative to ProcessMove: the item goes from dst back to
            // src.
            mMoveAndDeleteOnDisk.Move(mWkInfo, dst, src);

            mStoreMergedChanges.MovedItem(
                moveToUndo.ItemId,
                GetSourceRevIdForMoved(moveToUndo.RevInfo));

            updateProgress.AddMovedPath(dst, src, moveToUndo.IsDirectory);

            mLog.InfoFormat(
                "Undo move for item {0} from '{1}' to '{2}'",
                moveToUndo.ItemId, src, dst);
        }

        /// <summary>
        /// Notifies with the difference's path, then restores the item at a free workspace path
        /// through RestoreTree.
        /// </summary>
        internal void UndoDelete(
            Difference deleteToUndo,
            PathsInUse pathsInUse,
            UpdateProgress updateProgress)
        {
            mNotifyMergeMsg.NotifyMsg(string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.UndoneDeleteOperation),
                        deleteToUndo.Path));

            string path = pathsInUse.TryFixUsedPath(
                mOperationsApplierPath.GetDiffWkPathToUndo(deleteToUndo),
                deleteToUndo.ItemId,
                mCheckPathInUse);

            RestoreTree.UndoDelete(
                mWkInfo,
                path,
                deleteToUndo,
                mMergeSource,
                mMount,
                mStoreMergedChanges,
                mWritableConflictFinder,
                mWkOps,
                mTreeHandler,
                mNotifyMergeProgress,
                mNotifyMergeMsg,
                mTimers,
                updateProgress);
        }

        /// <summary>
        /// Deletes an item that the merge added, without preserving changes, and stores it as a
        /// delete.
        /// </summary>
        internal void UndoAdd(
            Difference addToUndo,
            UpdateProgress updateProgress)
        {
            string path = mOperationsApplierPath.GetDiffWkPathToUndo(addToUndo);

            mNotifyMergeMsg.NotifyMsg(string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.UndoneAddOperation),
                        addToUndo.Path));

            // The revision id must be read before the delete, because it comes from the workspace
            // tree node at path. A difference with no revision info gives -1, which is still
            // stored.
            long revId = GetRevIdForDeleted(mWkInfo, path, addToUndo.RevInfo);

            mMoveAndDeleteOnDisk.Delete(mWkInfo,
                new List<string> { path }, false);

            StoreDeleteChange(addToUndo.ItemId, revId);

            updateProgress.AddDeletedPath(path, addToUndo.IsDirectory);

            mLog.InfoFormat(
                "Undo add for item '{0}' ({1})",
                addToUndo.Path, addToUndo.ItemId);
        }

        /// <summary>
        /// An added item gets a free path, Copied type and no download options. An existing item
        /// keeps its path and is downloaded writable as Replaced.
        /// </summary>
        internal void ProcessConflictCopy(
            Difference op,
            bool bIsAdded,
            PathsInUse pathsInUse,
            UpdateProgress updateProgress,
            List<ItemError> errors)
        {
            string path = mOperationsApplierPath.GetDiffWkPath(op);

            if (bIsAdded)
            {
                path = pathsInUse.TryFixUsedPath(path, op.ItemId, mCheckPathInUse);
                updateProgress.AddAddedPath(path, op.IsDirectory);
            }
            else
            {
                updateProgress.AddChangedPath(path, op.IsDirectory);
            }

            List<WorkspaceTreeNode> wkNodes = new List<WorkspaceTreeNode>
            {
                WorkspaceNodeBuilder.CreateStandardNode(mMount.RepSpec, op.RevInfo,
                    null, path, op.ItemFSProtection),
            };

            List<RevisionInfo> failedRevs;

            CopyOperationsApplier.MergeDownloadOptions options =
                bIsAdded ?
                CopyOperationsApplier.MergeDownloadOptions.None :
                CopyOperationsApplier.MergeDownloadOptions.Writable;

            if (IsShelveSource(mMergeSource))
                PromoteCopiedToShelveRevisions(wkNodes);

            CopyOperationsApplier.ProcessCopies(mWkInfo, mMount.RepSpec,
                wkNodes,
                options,
                bIsAdded ? MergeChangeType.Copied : MergeChangeType.Replaced,
                mNotifyMergeProgress,
                mWkOps,
                mStoreMergedChanges,
                mNotifyMergeMsg,
                mTimers,
                updateProgress,
                errors,
                out failedRevs);
        }

        internal void ProcessMove(
            DiffMoved move,
            PathsInUse pathsInUse,
            UpdateProgress updateProgress)
        {
            string src = mOperationsApplierPath.GetMoveSrcWkPath(move);
            string dst = mOperationsApplierPath.GetMoveDstWkPath(move);

            // Both paths are the same
            if (src == dst)
                return;

            // A move that only changes case (abc to aBc) must not get a new
            // name, since on case insensitive filesystems abc is already in use
            if (!PathHelper.IsCaseInsensitiveFsSameName(src, dst))
            {
                dst = pathsInUse.TryFixUsedPath(dst, move.ItemId, mCheckPathInUse);
            }

            DoProcessMove(src, dst);

            // A move is stored against the moved revision, or its parent when the revision id is
            // negative.
            mStoreMergedChanges.MovedItem(
                move.ItemId,
                GetSourceRevIdForMoved(move.RevInfo));

            updateProgress.AddMovedPath(src, dst, move.IsDirectory);

            mLog.InfoFormat(
                "Moved item {0} from '{1}' to '{2}'",
                move.ItemId, src, dst);
        }

        /// <summary>
        /// Sets BranchId to -1 on every node that has revision info. Nodes without one are skipped.
        /// The revision objects are changed in place.
        /// </summary>
        internal static void PromoteCopiedToShelveRevisions(
            List<WorkspaceTreeNode> wkNodes)
        {
            foreach (WorkspaceTreeNode wkNode in wkNodes)
            {
                if (wkNode.RevInfo == null)
                    continue;

                wkNode.RevInfo.BranchId = -1L;
            }
        }

        /// <summary>
        /// A "DO_MOVED" merge notification goes out before the disk move, and the plain moved
        /// message goes out only after the move returns.
        /// </summary>
        void DoProcessMove(string src, string dst)
        {
            mNotifyMergeMsg.NotifyMerge(string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.CmdMsgMergeGoingtomerge),
                        dst),
                    new object[] { "DO_MOVED", src, dst });

            mMoveAndDeleteOnDisk.Move(mWkInfo, src, dst);

            mNotifyMergeMsg.NotifyMsg(string.Format(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CmdMoved),
                        src, dst));
        }

        /// <summary>
        /// Same two-step notification as DoProcessMove, tagged "DO_DELETED", sent before the delete
        /// is stored.
        /// </summary>
        void NotifyDelete(string path)
        {
            mNotifyMergeMsg.NotifyMerge(string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.CmdMsgMergeGoingtomerge),
                        path),
                    new object[] { "DO_DELETED", path });

            mNotifyMergeMsg.NotifyMsg(string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.CmdMessageRemoveItem),
                        path));
        }

        /// <summary>
        /// A difference is added once for each failed revision sharing its revision id. Differences
        /// without revision info never match, and null means no failures.
        /// </summary>
        List<Difference> GetFailedCopies(
            List<Difference> diffs, List<RevisionInfo> failedRevs)
        {
            if (failedRevs == null || failedRevs.Count == 0)
                return null;

            List<Difference> result = new List<Difference>();
            foreach (RevisionInfo revInfo in failedRevs)
            {
                foreach (Difference diff in diffs)
                {
                    if (diff.RevInfo == null || diff.RevInfo.Id != revInfo.Id)
                        continue;

                    result.Add(diff);
                }
            }
            return result;
        }

        static void FilterPathsNotResolved(List<string> paths, List<Difference> deletes)
        {
            // Walking backwards lets RemoveAt drop entries without shifting indexes that are still
            // to be visited. paths must have at least as many entries as deletes.
            int elemsCount = deletes.Count - 1;

            for (int i = elemsCount; i >= 0; i--)
            {
                if (paths[i] != null)
                    continue;

                mLog.WarnFormat(
                    "The delete ({0}) cannot be applied because the item ({1}) is not in the wktree",
                    deletes[i].Path, deletes[i].ItemId);

                deletes.RemoveAt(i);
                paths.RemoveAt(i);
            }
        }

        /// <summary>
        /// The id is used when it is 0 or more; otherwise the parent is used, so Id -1 with
        /// ParentId 17 gives 17. movedRevInfo must not be null.
        /// </summary>
        static long GetSourceRevIdForMoved(RevisionInfo movedRevInfo)
        {
            if (movedRevInfo.Id > -1L)
                return movedRevInfo.Id;

            return movedRevInfo.ParentId;
        }

        long GetRevIdForDeleted(WorkspaceInfo wkInfo, string path, RevisionInfo revisionInfo)
        {
            if (revisionInfo == null)
                return -1L;

            return GetRevId(mTreeHandler.WkGetWorkspaceTreeNode(wkInfo, path));
        }

        /// <summary>
        /// An xlink node gives -1. Otherwise the first positive value of Id, then ParentId, is
        /// returned, else -2. Example: Id -5 and ParentId 42 give 42, while Id 0 and ParentId 0
        /// give -2.
        /// </summary>
        static long GetRevId(WorkspaceTreeNode wkNode)
        {
            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(wkNode))
                return -1L;

            if (wkNode == null || wkNode.RevInfo == null)
                return WRONG_OR_LOCAL_REVISION_ID;

            if (IsServerRevision(wkNode.RevInfo.Id))
                return wkNode.RevInfo.Id;

            if (IsServerRevision(wkNode.RevInfo.ParentId))
                return wkNode.RevInfo.ParentId;

            return WRONG_OR_LOCAL_REVISION_ID;
        }

        /// <summary>
        /// Only -2 suppresses the store, so the -1 returned for xlinks and for adds without
        /// revision info is still recorded.
        /// </summary>
        void StoreDeleteChange(object itemId, long revId)
        {
            if (revId == WRONG_OR_LOCAL_REVISION_ID)
                return;

            mStoreMergedChanges.DeletedItem(itemId, revId);
        }

        static bool IsServerRevision(long revId)
        {
            return revId > 0L;
        }

        /// <summary>
        /// Any source changeset id below -1 counts as a shelve, for example -3.
        /// </summary>
        static bool IsShelveSource(MergeSource mMergeSource)
        {
            return mMergeSource.srcCsetId < -1L;
        }

        WorkspaceInfo mWkInfo;

        MergePathResolver mPathResolver;
        WorkspaceNodeFinder mWkNodeFinder;

        MergeMoveAndDelete mMoveAndDeleteOnDisk;

        StoreMergedChanges mStoreMergedChanges;

        NotifyMergeProgress mNotifyMergeProgress;
        INotifyMessage mNotifyMergeMsg;

        MergeWorkspaceOperations mWkOps;
        IWorkspaceTreeHandler mTreeHandler;

        WritableXlinkConflictsFinder mWritableConflictFinder;

        MergeSource mMergeSource;
        StoreMergeProgress mStoreMergeProgress;

        OperationsApplierPath mOperationsApplierPath;

        MountPointWithPath mMount;

        Timers mTimers;

        ConflictPath.ICheckPathInUse mCheckPathInUse;

        /// <summary>
        /// Kept apart from -1 so StoreDeleteChange can tell "nothing to store" from the xlink or
        /// no-revision cases.
        /// </summary>
        const long WRONG_OR_LOCAL_REVISION_ID = -2L;

        static readonly ILog mLog = LogManager.GetLogger("Merge");
    }
}
