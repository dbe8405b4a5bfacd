/*
 * Supports merges into a workspace with five jobs: progress reporting with a cancel flag, mapping
 * difference paths to workspace paths, ordering merge operations, resolving xlinks in xlink
 * conflicts, and buffering merge changes for storage. SortMergeOperations hands the result
 * conflicts to a WorkspaceDependenciesChecker. That checker overrides DependenciesChecker hooks so
 * each operation is tried against a workspace tree operations checker and placed in the output
 * order only once it applies. ReadonlyXlinkConflictResolver and ResolveWritableXlinkMergeSource
 * rework xlink conflicts, the second building the MergeSource for the xlinked repository.
 * StoreMergedChanges collects change records until CommitMergeChanges writes them for the current
 * mount and pending merge link and then empties its buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Merge
{
    /// <summary>
    /// Wraps an optional progress notifier and remembers whether the last progress event it
    /// forwarded asked to cancel.
    /// </summary>
    internal class NotifyMergeProgress
    {
        internal NotifyMergeProgress(IProgressNotifier progressNotifier)
        {
            mProgressNotifier = progressNotifier;
        }

        internal bool Canceled { get { return mCanceled; } }

        /// <summary>
        /// With no notifier the event is dropped and Canceled keeps its value; otherwise the
        /// notifier sees the event first, so a cancel it sets on e is read back right after.
        /// </summary>
        internal void SetProgress(ProgressEventArgs e)
        {
            if (mProgressNotifier == null)
                return;

            mProgressNotifier.SetProgressElement(e);

            // Overwritten on every forwarded event, so a later event with Cancel false clears an
            // earlier cancel.
            mCanceled = e.Cancel;
        }

        readonly IProgressNotifier mProgressNotifier;
        /// <summary>
        /// Marked volatile so a thread polling Canceled sees the latest write without a lock.
        /// </summary>
        volatile bool mCanceled = false;
    }

    /// <summary>
    /// Turns difference paths into workspace paths under the workspace client path; when a resolver
    /// is given it supplies the CM path, otherwise the difference's own path is used.
    /// </summary>
    public class OperationsApplierPath
    {
        public OperationsApplierPath(
            WorkspaceInfo wkInfo,
            MergePathResolver pathResolver)
        {
            mWkInfo = wkInfo;
            mPathResolver = pathResolver;
        }

        /// <summary>
        /// A null or empty path, from the resolver or the difference, is returned unchanged rather
        /// than converted.
        /// </summary>
        public string GetDiffWkPath(Difference diff)
        {
            string wkPath = mPathResolver == null ?
                diff.Path : mPathResolver.GetDifferencePath(diff);

            return GetWorkspacePath(wkPath);
        }

        /// <summary>
        /// Without a resolver a new list of the raw paths is built; with one, the list it returns
        /// is rewritten in place, entry by entry, keeping null or empty entries as they are.
        /// </summary>
        public List<string> GetExistingDiffWkPaths(List<Difference> diffs)
        {
            List<string> paths = mPathResolver == null ?
                diffs.Select(d => d.Path).ToList() : mPathResolver.GetExistingDifferencePaths(diffs);

            for (int i = 0; i < paths.Count; i++)
                paths[i] = GetWorkspacePath(paths[i]);

            return paths;
        }

        public string GetMoveSrcWkPath(DiffMoved diff)
        {
            string wkPath = mPathResolver == null ?
                diff.SrcPath : mPathResolver.GetMovedSrcPath(diff);

            return GetWorkspacePath(wkPath);
        }

        public string GetMoveDstWkPath(DiffMoved diff)
        {
            string wkPath = mPathResolver == null ?
                diff.DstPath : mPathResolver.GetMovedDstPath(diff);

            return GetWorkspacePath(wkPath);
        }

        /// <summary>
        /// Opposite direction of GetWorkspacePath; null and empty pass through without reading
        /// mWkInfo.
        /// </summary>
        internal string GetCmPath(string wkPath)
        {
            if (wkPath == null || wkPath == string.Empty)
                return wkPath;

            return WorkspacePath.ClientToCM(wkPath, mWkInfo.ClientPath);
        }

        /// <summary>
        /// Same as GetDiffWkPath, but the resolver is asked for the path used to undo the
        /// difference.
        /// </summary>
        internal string GetDiffWkPathToUndo(Difference diff)
        {
            string wkPath = mPathResolver == null ?
                diff.Path : mPathResolver.GetDifferencePathToUndo(diff);

            return GetWorkspacePath(wkPath);
        }

        internal string GetMoveSrcWkPathToUndo(DiffMoved diff)
        {
            string wkPath = mPathResolver == null ?
                diff.SrcPath : mPathResolver.GetMovedSrcPathToUndo(diff);

            return GetWorkspacePath(wkPath);
        }

        internal string GetMoveDstWkPathToUndo(DiffMoved diff)
        {
            string wkPath = mPathResolver == null ?
                diff.DstPath : mPathResolver.GetMovedDstPathToUndo(diff);

            return GetWorkspacePath(wkPath);
        }

        /// <summary>
        /// Null or empty input is returned as is; otherwise the CM path is placed under the client
        /// path using the platform directory separator.
        /// </summary>
        internal string GetWorkspacePath(string cmPath)
        {
            if (cmPath == null || cmPath == string.Empty)
                return cmPath;

            return WorkspacePath.GetWorkspacePathFromCmPath(
                mWkInfo.ClientPath, cmPath, Path.DirectorySeparatorChar);
        }

        WorkspaceInfo mWkInfo;
        MergePathResolver mPathResolver;
    }

    internal static class SortMergeOperations
    {
        /// <summary>
        /// Returns the merge's result conflicts in the order the dependencies checker produces;
        /// merges must not be null.
        /// </summary>
        internal static List<Difference> Sort(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergePathResolver pathResolver,
            IWorkspaceTreeHandler treeHandler,
            MergeResult merges)
        {
            WorkspaceDependenciesChecker dependenciesChecker =
                new WorkspaceDependenciesChecker(wkInfo, mount, pathResolver, treeHandler);

            List<Difference> operations = dependenciesChecker.GetSortedOperations(merges.ResultConflicts);

            return operations;
        }
    }

    /// <summary>
    /// Orders merge operations by applying them to a workspace tree operations checker, finding
    /// each item's current path with a resolver built over that checker.
    /// </summary>
    public class WorkspaceDependenciesChecker : DependenciesChecker
    {
        public WorkspaceDependenciesChecker(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergePathResolver pathResolver,
            IWorkspaceTreeHandler treeHandler)
        {
            mWkInfo = wkInfo;
            mMount = mount;
            // Kept apart from mPathResolver: IsSourceUnderDeleted uses this one, while
            // mPathResolver is rebuilt over the operations checker in InitializeApplication.
            mOriginalPathResolver = pathResolver;
            mTreeHandler = treeHandler;
        }

        /// <summary>
        /// When the resolver cannot place an item it returns null, and the raw difference path is
        /// used instead, so the containment check still gets two paths.
        /// </summary>
        public override bool IsSourceUnderDeleted(DiffMoved move, Difference deleted)
        {
            string path = mOriginalPathResolver.GetDifferencePath(deleted);

            if (path == null)
                path = deleted.Path;

            string srcPath = mOriginalPathResolver.GetMovedSrcPath(move);

            if (srcPath == null)
                srcPath = move.SrcPath;

            return MergePathOperations.IsInsidePath(srcPath, path);
        }

        //APPLYER
        protected override void InitializeApplication()
        {
            // The resolver is built over the newly created checker, so the two are always created
            // and dropped together.
            mOpChecker = mTreeHandler.GetWorkspaceTreeOperationsChecker(mWkInfo, mMount);

            mPathResolver = MergePathResolverBuilder.BuildPathResolver(
                mMount, mOpChecker);
        }

        /// <summary>
        /// The null check lets this run even when no checker was created.
        /// </summary>
        protected override void FinalizeApplication()
        {
            if (mOpChecker != null)
                mOpChecker.Close();

            mOpChecker = null;
            mPathResolver = null;
        }

        /// <summary>
        /// A null path means the resolver could not place the item, reported as a missing parent;
        /// the operation fails and nothing is added to the tree.
        /// </summary>
        protected override bool TryApplyAdd(Difference op, out string error)
        {
            string path = mPathResolver.GetDifferencePath(op);

            if (path == null)
            {
                LogApplyOperationError(
                    "The add operation for the item {0} cannot be applied." +
                    "Because the parent is missing", op.Path, null);

                error = "Item cannot be added because its parent cannot be found.";

                return false;
            }

            mOpChecker.Add(path, op.RevInfo, GetDifferenceXlink(op), op.ItemFSProtection);

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// A null path means the item is not in the tree; the operation fails and nothing is
        /// deleted.
        /// </summary>
        protected override bool TryApplyDelete(Difference op, out string error)
        {
            string path = mPathResolver.GetDifferencePath(op);

            if (path == null)
            {
                LogApplyOperationError(
                    "The delete operation for the item {0} cannot be applied." +
                    "Because the item is missing in the tree", op.Path, null);

                error = "Item cannot be deleted because it cannot be found.";

                return false;
            }

            mOpChecker.Delete(path);

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Three checks in order: source found, destination parent found, destination not inside
        /// the source; the first to fail sets the error and the tree is left unchanged.
        /// </summary>
        protected override bool TryApplyMove(DiffMoved op, out string error)
        {
            string srcPath = mPathResolver.GetMovedSrcPath(op);
            if (srcPath == null)
            {
                LogApplyMoveOperationError(
                    "The move operation  {0} -> {1} cannot be applied. Because the item is missing",
                    op.SrcPath, op.DstPath, null);

                error = "Item cannot be moved because it cannot be found.";
                return false;
            }

            string dstPath = mPathResolver.GetMovedDstPath(op);
            if (dstPath == null)
            {
                LogApplyMoveOperationError(
                    "The move operation  {0} -> {1} cannot be applied. Because the dst parent is missing",
                    srcPath, op.DstPath, null);

                error = "Item cannot be moved because its destination cannot be found.";
                return false;
            }

            // Moving a folder into its own subtree cannot be done, so such a move is refused here
            // rather than passed to the checker.
            if (PathHelper.IsParentOf(srcPath, dstPath))
            {
                LogApplyMoveOperationError(
                    "The move operation  {0} -> {1} cannot be applied. Because destination is contained on source", srcPath, dstPath, null);

                error = "Item cannot be moved because the destination folder is a subfolder of the source folder.";
                return false;
            }

            mOpChecker.Move(srcPath, dstPath);

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Log paths are relative to the mount, so they are first made full CM paths and then
        /// mapped under the workspace client path.
        /// </summary>
        protected override string GetLogPath(string cmPath)
        {
            if (string.IsNullOrEmpty(cmPath))
                return cmPath;

            cmPath = mMount.GetFullCmPath(cmPath);

            return WorkspacePath.GetWorkspacePathFromCmPath(
                mWkInfo.ClientPath,
                cmPath,
                Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Operations the base pass could not apply get a second pass in which colliding adds and
        /// moves may be renamed.
        /// </summary>
        protected override void TryToApplyAndSortOperations(
            Queue<Difference> operations,
            List<Difference> result,
            Dictionary<Difference, string> errors)
        {
            base.TryToApplyAndSortOperations(operations, result, errors);

            if (operations.Count == 0)
                return;

            TryToProtectAndSortOperations(operations, result, errors);
        }

        /// <summary>
        /// Round-robin over the queue: a failure goes to the back and raises count, a success
        /// resets count to zero. The loop ends when the queue is empty or count reaches the queue
        /// length, a full round with no success. Example: three queued operations that all fail
        /// push count to 1, 2, 3 and the loop stops with all three queued and their errors
        /// recorded.
        /// </summary>
        void TryToProtectAndSortOperations(
            Queue<Difference> operations,
            List<Difference> result,
            Dictionary<Difference, string> errors)
        {
            int count = 0;

            while (operations.Count > 0 && count < operations.Count)
            {
                string error;
                Difference operation = operations.Dequeue();
                // Only the possibly renamed copy is applied; the original operation is what goes
                // into result and errors, or back into the queue.
                Difference opToApply = operation;

                if (operation.Status == Difference.DiffNodeStatus.Added ||
                    operation.Status == Difference.DiffNodeStatus.Moved)
                {
                    opToApply = TryToRenameIfNeeded(opToApply);
                }

                if (ApplyOperation(opToApply, out error))
                {
                    // Drops an error recorded by the base pass or by an earlier round for this
                    // operation.
                    errors.Remove(operation);
                    count = 0;
                    result.Add(operation);
                    continue;
                }

                errors[operation] = error;
                count++;
                operations.Enqueue(operation);
            }
        }

        /// <summary>
        /// Returns diff itself when no new path is needed; otherwise a new difference whose path
        /// (for an add) or destination (for a move) is the free path.
        /// </summary>
        Difference TryToRenameIfNeeded(Difference diff)
        {
            string pathInUse = TryToFixPathInUse(diff);

            if (pathInUse == diff.Path)
                return diff;

            if (diff.Status == Difference.DiffNodeStatus.Added)
            {
                return new DiffChanged(diff.RevInfo,
                    diff.ItemFSProtection,
                    pathInUse,
                    diff.ParentItemId,
                    diff.Status);
            }

            if (diff.Status == Difference.DiffNodeStatus.Moved)
            {
                DiffMoved diffMoved = (DiffMoved)diff;

                return new DiffMoved(
                   diffMoved.SrcRevInfo,
                   diffMoved.DstRevInfo,
                   diffMoved.ItemFSProtection,
                   diffMoved.SrcPath,
                   diffMoved.SrcParentItemId,
                   pathInUse,
                   diffMoved.DstParentItemId);
            }

            return diff;
        }

        /// <summary>
        /// Looks up a free path for the resolved path through ConflictPath and the checker; returns
        /// diff.Path when the item cannot be resolved or its resolved path is already free.
        /// </summary>
        string TryToFixPathInUse(Difference diff)
        {
            string wkPath = mPathResolver.GetDifferencePath(diff);
            if (wkPath == null)
                return diff.Path;

            string pathInUse = ConflictPath.GetNotUsedPath(
                wkPath, mOpChecker);

            if (pathInUse == wkPath)
            {
                return diff.Path;
            }

            return pathInUse;
        }

        WorkspaceInfo mWkInfo;
        MountPointWithPath mMount;
        MergePathResolver mOriginalPathResolver;

        IWorkspaceTreeHandler mTreeHandler;
        IWorkspaceTreeOperationsChecker mOpChecker;
        MergePathResolver mPathResolver;
    }

    /// <summary>
    /// Replaces the xlinks on both sides of a readonly conflict with client xlinks resolved against
    /// the parent repository; with no parent repository spec nothing changes.
    /// </summary>
    public static class ReadonlyXlinkConflictResolver
    {
        public static void ResolveXlinks(
            ReadonlyXlinkConflict conflict, RepositorySpec parentRepSpec)
        {
            if (parentRepSpec == null)
                return;

            Resolve(conflict.Src, parentRepSpec);
            Resolve(conflict.Dst, parentRepSpec);
        }

        /// <summary>
        /// The current and base xlinks are converted separately, so one can be replaced even when
        /// the other fails.
        /// </summary>
        static void Resolve(DiffXlinkChanged diff, RepositorySpec parentRepSpec)
        {
            if (diff == null)
                return;

            ClientXlink clientXlink;
            if (TryResolveClientXlink(diff.Xlink, parentRepSpec, out clientXlink))
                diff.Xlink = clientXlink;

            if (TryResolveClientXlink(diff.BaseXlink, parentRepSpec, out clientXlink))
                diff.BaseXlink = clientXlink;
        }

        /// <summary>
        /// Returns false and leaves the xlink alone when it already is a ClientXlink or conversion
        /// throws; the exception is logged as a warning and not rethrown.
        /// </summary>
        static bool TryResolveClientXlink(Xlink xlink, RepositorySpec parentRepSpec, out ClientXlink clientXlink)
        {
            clientXlink = null;

            if (xlink is ClientXlink)
                return false;

            try
            {
                clientXlink = XlinkResolver.Get().ConvertXlinkToClientXlink(xlink, parentRepSpec);
                return true;
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Xlink in readonly conflict cannot be resolved. Error:{0}{1}{2}",
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
                return false;
            }
        }

        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("Merge");
    }

    /// <summary>
    /// Builds the MergeSource for merging the repository an xlink points to, from the container
    /// merge and a writable xlink conflict.
    /// </summary>
    public class ResolveWritableXlinkMergeSource
    {
        internal static MergeSource GetMergeSource(
            MergeSource containerMergeSource,
            WritableXlinkConflict conflict,
            RepositoryInfo xlinkRepInfo,
            long dstBranchId,
            long manualAncestorCsetId,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            MergeSource result = new MergeSource();

            result.ancestorCsetId = manualAncestorCsetId;
            result.mergeOptions = containerMergeSource.mergeOptions;
            result.repInfo = xlinkRepInfo;
            result.dstBrId = dstBranchId;

            result.srcCsetId = GetSourceChangesetId(
                containerMergeSource, result.repInfo, conflict.Src, xlinkCsetResolver);

            result.dstCsetId = GetDestinationChangesetId(
                result.repInfo, conflict, xlinkCsetResolver);

            // A manual ancestor other than -1 is kept as given and no ancestor is derived.
            if (result.ancestorCsetId != -1)
                return result;

            // A subtractive merge whose source has no base xlink is taken as restoring a deleted
            // xlink and forced to manual, which then makes NeedProvideAncestor true.
            if (IsRestoringDeletedXlink(result.mergeOptions, conflict))
            {
                result.mergeOptions |= MergeOptions.Manual;
            }

            if (NeedProvideAncestor(result.mergeOptions))
            {
                result.ancestorCsetId = GetAncestorChangesetId(
                    containerMergeSource, result.repInfo, conflict.Src, xlinkCsetResolver);
            }

            return result;
        }

        /// <summary>
        /// In a subtractive merge the source is the base xlink's changeset, the one being undone;
        /// otherwise it is the changeset of the source xlink.
        /// </summary>
        static long GetSourceChangesetId(
            MergeSource containerSource,
            RepositoryInfo repInfo,
            DiffXlinkChanged srcDiff,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            if (MergeOptionsChecker.IsSubstractive(containerSource.mergeOptions))
            {
                return GetBaseChangesetId(repInfo, srcDiff, xlinkCsetResolver);
            }

            return xlinkCsetResolver.Resolve(repInfo, srcDiff.Xlink);
        }

        /// <summary>
        /// A copy merge takes the source's base changeset as destination; otherwise the destination
        /// xlink's changeset is used.
        /// </summary>
        static long GetDestinationChangesetId(
            RepositoryInfo repInfo,
            WritableXlinkConflict conflict,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            if (conflict.IsCopyMerge)
            {
                return GetBaseChangesetId(repInfo, conflict.Src, xlinkCsetResolver);
            }

            return xlinkCsetResolver.Resolve(repInfo, conflict.Dst.Xlink);
        }

        /// <summary>
        /// Mirror of GetSourceChangesetId. Example: a source xlink at X with base B gives source X
        /// and ancestor B in a normal merge, but source B and ancestor X in a subtractive one.
        /// </summary>
        static long GetAncestorChangesetId(
            MergeSource containerSource,
            RepositoryInfo repInfo,
            DiffXlinkChanged srcDiff,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            if (MergeOptionsChecker.IsSubstractive(containerSource.mergeOptions))
            {
                return xlinkCsetResolver.Resolve(repInfo, srcDiff.Xlink);
            }

            return GetBaseChangesetId(repInfo, srcDiff, xlinkCsetResolver);
        }

        /// <summary>
        /// An ancestor is derived only for interval or manual merges.
        /// </summary>
        static bool NeedProvideAncestor(MergeOptions options)
        {
            return
                MergeOptionsChecker.IsInterval(options) ||
                MergeOptionsChecker.IsManual(options);
        }

        static bool IsRestoringDeletedXlink(MergeOptions options, WritableXlinkConflict conflict)
        {
            if (!MergeOptionsChecker.IsSubstractive(options))
                return false;

            return conflict.Src.BaseXlink == null;
        }

        /// <summary>
        /// Shared by source, destination and ancestor lookups, so the Added case below affects all
        /// three.
        /// </summary>
        static long GetBaseChangesetId(
            RepositoryInfo repInfo,
            DiffXlinkChanged srcDiff,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            if (srcDiff.Status == Difference.DiffNodeStatus.Added)
            {
                // an xlink of this name in this folder already existed in the
                // merge destination and was different to the source.
                // So the revertedId work for sure, always use 0
                return 0;
            }

            return xlinkCsetResolver.Resolve(repInfo, srcDiff.BaseXlink);
        }

        /// <summary>
        /// Maps an xlink in the given repository to a changeset id.
        /// </summary>
        public interface IResolveXlinkChangeset
        {
            long Resolve(RepositoryInfo repInfo, Xlink xlink);
        }
    }

    /// <summary>
    /// Buffers merge change records and writes them for the current mount and pending merge link
    /// when committed.
    /// </summary>
    public class StoreMergedChanges
    {
        public StoreMergedChanges(WorkspaceInfo wkInfo, IWriteMergeChanges dataStore)
        {
            mWkInfo = wkInfo;
            mDataStore = dataStore;
        }

        internal Codice.CM.Common.Mount.MountPointWithPath CurrentMount { get { return mCurrentMount; } }
        internal PendingMergeLink CurrentMerge { get { return mCurrentMerge; } }

        /// <summary>
        /// Must be called before CommitMergeChanges for the buffered changes to be written.
        /// </summary>
        public void SetCurrentMergeLink(MountPointWithPath mount, PendingMergeLink mergeLink)
        {
            mCurrentMount = mount;
            mCurrentMerge = mergeLink;
        }

        /// <summary>
        /// The buffer is cleared even when no mount or merge link is set, so changes buffered then
        /// are discarded without being written.
        /// </summary>
        public void CommitMergeChanges()
        {
            if (mCurrentMount != null
                && mCurrentMerge != null)
            {
                mDataStore.AddChanges(
                    mWkInfo, mCurrentMount.Id, mCurrentMerge, mMergeChanges);
            }

            mMergeChanges.Clear();
        }

        /// <summary>
        /// The item is an object, such as an xlink GUID from ModifiedXlinks or an item id.
        /// </summary>
        public void ReplacedItem(object item, long revisionId)
        {
            mMergeChanges.Add(new MergeChange(
                item, revisionId, MergeChangeType.Replaced));
        }

        public void MergedItem(object item, long revisionId)
        {
            mMergeChanges.Add(new MergeChange(
                item, revisionId, MergeChangeType.Merged));
        }

        public void MovedItem(object item, long revisionId)
        {
            mMergeChanges.Add(new MergeChange(
                item, revisionId, MergeChangeType.Moved));
        }

        public void DeletedItem(object item, long revisionId)
        {
            mMergeChanges.Add(new MergeChange(
                item, revisionId, MergeChangeType.Deleted));
        }

        /// <summary>
        /// Added items are recorded by GUID only, with no revision id.
        /// </summary>
        public void AddedItem(Guid guid)
        {
            mMergeChanges.Add(new MergeChange(
                guid, MergeChangeType.Added));
        }

        internal void ModifiedXlinks(IList<ClientXlink> clientXlinks)
        {
            if (clientXlinks == null)
                return;

            foreach(var xlink in clientXlinks)
            {
                // Xlinks don't have a revid or an itemId, and
                // Replaced just needs the GUID to be tracked
                ReplacedItem(xlink.GUID, -1);
            }
        }

        /// <summary>
        /// Each node is recorded by its item id and revision id with the given change type; a null
        /// list records nothing.
        /// </summary>
        internal void ModifiedItems(
            IList<WorkspaceTreeNode> wkNodes,
            MergeChangeType type
            )
        {
            if (wkNodes == null)
                return;

            foreach (var wkNode in wkNodes)
            {
                mMergeChanges.Add(new MergeChange(
                    wkNode.RevInfo.ItemId,
                    wkNode.RevInfo.Id,
                    type));
            }
        }

        WorkspaceInfo mWkInfo;
        IWriteMergeChanges mDataStore;

        MountPointWithPath mCurrentMount;
        PendingMergeLink mCurrentMerge;

        List<MergeChange> mMergeChanges = new List<MergeChange>();
    }
}
