/*
 * Applies an already computed merge result to the workspace as a fast update, inside one main
 * workspace transaction. ApplyChanges runs four steps in order: switch to a new repository if
 * needed, apply the changes, override the loaded directory revisions, then record the loaded
 * changeset. Changes go through FastUpdateDiskOperationsApplier for disk deletes, moves and
 * protections, FastUpdateLoader for batched downloads that must be flushed, and IOperationsHandler
 * for workspace tree metadata. Xlinked repositories are handled by recursing into DoApplyChanges
 * with their own mount and a child FastUpdateApplierResult. A false step rolls the transaction
 * back and returns null; an exception rolls it back and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common.FsNodeReaders;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Update;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer;
using Codice.Utils;
using Codice.Client.Common;
using Codice.Client.Commands.Merge;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Holds no per-call state beyond the shared loader batch and the injected collaborators, so
    /// one ApplyChanges call drives every helper below.
    /// </summary>
    internal class FastUpdateChangesApplier
    {
        internal FastUpdateChangesApplier(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler wkTreeHandler,
            IOperationsHandler opHandler,
            ITransactionManager trManager,
            FastUpdateCmdImpl.ITreeProvider treeProvider,
            FastUpdateCmdImpl.IConnectionProvider connProvider,
            FastUpdateCmdImpl.IWorkingBranchProvider workingBranchProvider,
            ICancellableOperation cancellableOp,
            FastUpdateApplierProgress progress,
            FastUpdateStats stats,
            bool bCheckDisk)
        {
            // The cancellable operation and progress may be null; IsCancelled and
            // NotifyProcessedDifference treat null as "not cancelled" and "no reporting".
            CmAssert.CheckForNullParams(wkInfo, wkTreeHandler, opHandler, treeProvider, connProvider);

            mWkInfo = wkInfo;
            mWkTreeHandler = wkTreeHandler;
            mOpHandler = opHandler;
            mTrManager = trManager;
            mTreeProvider = treeProvider;
            mConnProvider = connProvider;
            mCancellableOp = cancellableOp;
            mProgress = progress;
            mStats = stats;
            mPathInUseChecker = new CheckPathUsedInWorkspace(wkInfo, wkTreeHandler);
            // The same ReadOnlySetter instance is handed to both the disk applier and the loader,
            // so deletes, protections and new content follow one read-only policy.
            ReadOnlySetter readOnlySetter = ReadOnlySetter.CreateForWorkspace(wkInfo);

            mDiskOpApplier = new FastUpdateDiskOperationsApplier(
                mWkInfo, wkTreeHandler, readOnlySetter, bCheckDisk);
            mWorkingBranchProvider = workingBranchProvider;

            // The loader queues item downloads and writes them only on Flush, so callers below
            // flush before any step that depends on loaded content being on disk.
            mLoader = new FastUpdateLoader(
                mWkInfo, wkTreeHandler, opHandler,
                treeProvider, readOnlySetter, progress, bCheckDisk);
        }

        /// <summary>
        /// Returns the filled result tree on commit, or null when cancelled. Every false returned
        /// by the steps below comes only from an IsCancelled check, so null here always means
        /// cancellation.
        /// </summary>
        internal FastUpdateApplierResult ApplyChanges(
            MergeSource mergeSource, MergeResult mergeResult, bool bRepositoryChanged)
        {
            // Progress totals are filled before the transaction opens, so a cancellation here
            // needs no rollback.
            if (!FillApplierProgressTotals(mergeResult))
                return null;

            MountPointWithPath mount = MountPointWithPath.
                BuildWorkspaceRootMountPoint(mergeSource.repInfo);

            FastUpdateApplierResult updResult = new FastUpdateApplierResult(
                mergeSource.srcCsetId, mount);

            mTrManager.CreateMainWorkspaceTransaction(mWkInfo, LockingOperationType.Update);

            try
            {
                if (!SetupTargetRepository(mergeSource, bRepositoryChanged, updResult))
                {
                    mTrManager.RollbackMainWorkspaceTransaction(mWkInfo);
                    return null;
                }

                if (!DoApplyChanges(mergeSource, mount, mergeResult, updResult))
                {
                    mTrManager.RollbackMainWorkspaceTransaction(mWkInfo);
                    return null;
                }

                // Runs after all changes so that updResult already holds every xlink child result,
                // which this step walks to collect mounts.
                if (!OverrideLoadedDirectoryRevisions(updResult))
                {
                    mTrManager.RollbackMainWorkspaceTransaction(mWkInfo);
                    return null;
                }

                // Only the root source changeset is recorded here, and only after all tree and
                // disk changes have succeeded.
                if (!SetLoadedChangeset(mergeSource.srcCsetId))
                {
                    mTrManager.RollbackMainWorkspaceTransaction(mWkInfo);
                    return null;
                }

                mTrManager.CommitMainWorkspaceTransaction(mWkInfo);
                return updResult;
            }
            catch (Exception ex)
            {
                mLog.Error("The changes cannot be applied. Error: " + ex.Message);
                mLog.Debug(ex.StackTrace);
                mTrManager.RollbackMainWorkspaceTransaction(mWkInfo);
                throw new CmClientException("FAST_UPDATE_APPLY_CHANGES_ERROR", ex.Message);
            }
        }

        /// <summary>
        /// When the workspace switches repository, the whole client path is unloaded from disk as a
        /// directory and the workspace tree is rebuilt from the root tree of the new repository.
        /// Locally changed files are not deleted; they are left in place with warnings on
        /// updResult.
        /// </summary>
        bool SetupTargetRepository(
            MergeSource mergeSource, bool bRepositoryChanged,
            FastUpdateApplierResult updResult)
        {
            mStats.StartTimer(FastUpdateStats.Timer.SetupTargetRepository);
            try
            {
                if (IsCancelled())
                    return false;

                if (!bRepositoryChanged)
                    return true;

                mDiskOpApplier.UnloadPath(
                    mWkInfo.ClientPath, true, updResult);

                if (IsCancelled())
                    return false;

                // Fetches the root tree for changeset id 0 at path "/" in the new repository,
                // which CleanWorkspaceForNewRepository then uses as the fresh workspace tree.
                TreeNode rootNode = mTreeProvider.GetChangesetTree(
                    mergeSource.repInfo.Server, mergeSource.repInfo.Id,
                    0, "/",
                    TreeOptions.None);

                if (IsCancelled())
                    return false;

                // A missing root tree throws, and ApplyChanges turns that into a rollback and a
                // CmClientException.
                if (rootNode == null)
                    throw new Exception(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.RevisionNotFound));

                mWkTreeHandler.CleanWorkspaceForNewRepository(
                    mWkInfo, mergeSource.repInfo, rootNode);
                return true;
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.SetupTargetRepository);
            }
        }

        /// <summary>
        /// Applies one merge result under one mount; it is called for the workspace root and
        /// recursively for each xlink. Phases run in a fixed order: directory adds, moves and
        /// deletes come first, so later file changes resolve against the post-move tree. Then come
        /// modified files, protection changes, same-change warnings, and finally xlinks, which
        /// recurse. A null result or null conflicts set means nothing to apply.
        /// </summary>
        bool DoApplyChanges(
            MergeSource mergeSource, MountPointWithPath mount,
            MergeResult mergeResult, FastUpdateApplierResult updResult)
        {
            mStats.StartTimer(FastUpdateStats.Timer.DoApplyChanges);
            try
            {
                if (IsCancelled())
                    return false;

                if (mergeResult == null || mergeResult.ResultConflicts == null)
                    return true;

                // The node finder reads the current workspace tree under this mount; the resolver
                // uses it to map merge differences to current paths.
                WorkspaceNodeFinder nodeFinder = MergePathResolverBuilder.
                    BuildWorkspaceNodeFinder(mWkInfo, mount, mWkTreeHandler);

                MergePathResolver pathResolver = MergePathResolverBuilder.
                    BuildPathResolver(mount, nodeFinder);

                // One item handler per server is reused for every download in this mount,
                // including the xlink nodes it contains.
                IItemHandler itemHandler = mConnProvider.GetItemHandler(
                    mount.RepSpec.Server);

                if (!ProcessDirectoryOperations(
                        itemHandler, pathResolver, nodeFinder,
                        mount, mergeResult, updResult))
                    return false;

                if (!ProcessModifiedOnSource(
                        itemHandler, pathResolver, mount.RepSpec,
                        mergeResult, updResult))
                    return false;

                if (!ProcessItemFsProtections(
                        pathResolver, mount.RepSpec, mergeResult, updResult))
                    return false;

                if (!ProcessSameContentChanges(
                        pathResolver, mount.RepSpec, mergeResult, updResult))
                    return false;

                if (!ProcessSameFsProtectionChanges(
                        pathResolver, mount.RepSpec, mergeResult, updResult))
                    return false;

                if (!ProcessReadonlyXlinksChanges(
                    itemHandler, pathResolver, mount, mergeResult, updResult))
                    return false;

                if (!ProcessWritableXlinks(
                    itemHandler, pathResolver, mount, mergeResult, updResult))
                    return false;

                return true;
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.DoApplyChanges);
            }
        }

        /// <summary>
        /// Sorts the directory operations into an order that can be applied one by one. It then
        /// swaps the plain finder for a caching GroupNodeFinder, so repeated lookups during a run
        /// of additions do not requery the workspace tree.
        /// </summary>
        bool ProcessDirectoryOperations(
            IItemHandler itemHandler,
            MergePathResolver pathResolver,
            MergePathResolver.IPathFinder finder,
            MountPointWithPath mount,
            MergeResult mergeResult,
            FastUpdateApplierResult updResult)
        {
            if (IsCancelled())
                return false;

            List<Difference> sortedDirOperations = SortMergeOperations.
                Sort(mWkInfo, mount, pathResolver, mWkTreeHandler, mergeResult);

            if (IsCancelled())
                return false;

            // A null or empty sort result means no directory operations, which is not a failure.
            if (sortedDirOperations == null || sortedDirOperations.Count == 0)
                return true;

            GroupNodeFinder groupNodeFinder = new GroupNodeFinder(finder);
            // The resolver is rebuilt over the caching finder; the one passed in would bypass the
            // cache.
            pathResolver = MergePathResolverBuilder.BuildPathResolver(mount, groupNodeFinder);

            foreach (Difference op in sortedDirOperations)
            {
                ProcessDirectoryOperation(
                    itemHandler, pathResolver, groupNodeFinder,
                    mount.RepSpec, op, updResult);

                if (IsCancelled())
                    return false;
            }

            // Pending additions are written before file changes start, since those may target
            // items inside newly added directories.
            mLoader.Flush();

            return true;
        }

        /// <summary>
        /// Loads the source side of every file modified only on the source, then flushes so the
        /// content is on disk before protection changes are applied to it.
        /// </summary>
        bool ProcessModifiedOnSource(
            IItemHandler itemHandler,
            MergePathResolver pathResolver,
            RepositorySpec repSpec,
            MergeResult mergeResult,
            FastUpdateApplierResult updResult)
        {
            if (IsCancelled())
                return false;

            foreach (FileConflict fileConflict in mergeResult.ResultConflicts.FilesModifiedOnSource)
            {
                ProcessChanged(
                    itemHandler, pathResolver, repSpec,
                    fileConflict.Src, updResult);

                if (IsCancelled())
                    return false;
            }

            mLoader.Flush();

            return true;
        }

        /// <summary>
        /// Applies protection bits after content loads and their flush, so the protections land on
        /// the files just written.
        /// </summary>
        bool ProcessItemFsProtections(
            MergePathResolver pathResolver,
            RepositorySpec repSpec,
            MergeResult mergeResult,
            FastUpdateApplierResult updResult)
        {
            if (IsCancelled())
                return false;

            foreach (Difference diff in mergeResult.ResultConflicts.FSProtectionsToApply)
            {
                ProcessFsProtectionChanged(
                    pathResolver, repSpec,
                    diff, updResult);

                if (IsCancelled())
                    return false;
            }

            mLoader.Flush();

            return true;
        }

        /// <summary>
        /// Handles warnings for changes both sides already made. ProcessSameChange only refreshes
        /// workspace metadata for them, so no flush follows.
        /// </summary>
        bool ProcessSameContentChanges(
            MergePathResolver pathResolver,
            RepositorySpec repSpec,
            MergeResult mergeResult,
            FastUpdateApplierResult updResult)
        {
            if (IsCancelled())
                return false;

            foreach (Difference warning in mergeResult.ResultConflicts.DiscardedChangedsWarnings)
            {
                ProcessSameChange(
                    pathResolver, repSpec,
                    warning, updResult);

                if (IsCancelled())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Same handling as ProcessSameContentChanges, but for protection changes made on both
        /// sides.
        /// </summary>
        bool ProcessSameFsProtectionChanges(
            MergePathResolver pathResolver,
            RepositorySpec repSpec,
            MergeResult mergeResult,
            FastUpdateApplierResult updResult)
        {
            if (IsCancelled())
                return false;

            foreach (Difference warning in mergeResult.ResultConflicts.DiscardedFSProtectionsWarnings)
            {
                ProcessSameChange(
                    pathResolver, repSpec,
                    warning, updResult);

                if (IsCancelled())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Only resolved conflicts of the exploded read-only kind carry a nested merge result to
        /// apply; others are skipped. When the xlink points to a different repository, its subtree
        /// is first replaced by the new repository's content, then the nested changes are applied
        /// recursively.
        /// </summary>
        bool ProcessReadonlyXlinksChanges(
            IItemHandler itemHandler,
            MergePathResolver pathResolver,
            MountPointWithPath mount,
            MergeResult mergeResult,
            FastUpdateApplierResult updResult)
        {
            if (IsCancelled())
                return false;

            foreach (ReadonlyXlinkConflict conflict in mergeResult.ResultConflicts.ReadonlyXlinkConflicts)
            {
                if (!conflict.IsResolved())
                    continue;

                ExplodedReadonlyXlinkChange eXlinkChange = conflict as ExplodedReadonlyXlinkChange;
                if (eXlinkChange == null)
                    continue;

                // Builds the mount for the xlinked repository at the xlink's current client path,
                // which the recursive DoApplyChanges uses for its own resolver and item handler.
                MountPointWithPath xlinkMount =
                    XlinkMountPointBuilder.BuildXlinkMountPointWithClientPath(
                        eXlinkChange, mount.Mount, pathResolver);

                if (eXlinkChange.IsRepositoryChanged)
                    SetupReadonlyTargetRepository(
                        xlinkMount, eXlinkChange.Src, itemHandler,
                        pathResolver, updResult);

                if (!ProcessExplodedXlinkChanges(updResult, xlinkMount, eXlinkChange))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves the xlink path, deletes its subtree on disk and unloads it from the workspace
        /// tree, then loads the xlink again as a new item of the xlinked repository. The flush
        /// ensures the new content exists before the nested changes run against it. This step does
        /// not check for cancellation.
        /// </summary>
        void SetupReadonlyTargetRepository(
            MountPointWithPath xlinkMount,
            DiffXlinkChanged xlinkDiff,
            IItemHandler itemHandler,
            MergePathResolver pathResolver,
            FastUpdateApplierResult updResult)
        {
            UpdateDifferencePath(pathResolver, xlinkDiff);
            string wkPath = GetWkPath(xlinkDiff.Path);

            mDiskOpApplier.UnloadPath(
                wkPath, true, updResult);

            mOpHandler.OpUnloadItem(mWkInfo, wkPath);

            mLoader.LoadNewItem(
                itemHandler, xlinkMount.RepSpec, wkPath, xlinkDiff, updResult);
        
            mLoader.Flush();
        }

        /// <summary>
        /// The working branch is looked up once per call and shared by every conflict's expansion
        /// rule merge. Each resolved writable xlink with a nested merge source first gets its xlink
        /// node loaded, then its expansion rules merged and written, and then its nested changes
        /// applied.
        /// </summary>
        bool ProcessWritableXlinks(
            IItemHandler itemHandler,
            MergePathResolver pathResolver,
            MountPointWithPath mount,
            MergeResult mergeResult,
            FastUpdateApplierResult updResult)
        {
            if (IsCancelled())
                return false;

            // Returning early on no conflicts avoids the working branch lookup.
            if (mergeResult.ResultConflicts.WritableXlinkConflicts.Count == 0)
                return true;

            BranchInfo workingBranch = mWorkingBranchProvider.TryGetWorkingBranch(
                mWkInfo, mount);

            foreach (Client.Commands.Merge.ClientWritableXlinkConflict wConflict in mergeResult.ResultConflicts.WritableXlinkConflicts)
            {
                if (!wConflict.IsResolved())
                    continue;

                if (wConflict.XlinkMergeSource == null)
                    continue;

                MountPointWithPath xlinkMount =
                    XlinkMountPointBuilder.BuildXlinkMountPointWithClientPath(
                        wConflict, mount.Mount, pathResolver);

                // A copy merge whose source side added the xlink is only counted for progress
                // here; its xlink node is not loaded in this step.
                if (wConflict.IsCopyMerge &&
                    wConflict.Src.Status == Difference.DiffNodeStatus.Added)
                {
                    NotifyProcessedDifference();
                }
                else
                {
                    ProcessChanged(
                        itemHandler, pathResolver, mount.RepSpec,
                        wConflict.Src, updResult);
                }

                UpdateExpansionRules(mount, xlinkMount, wConflict, workingBranch);

                if (!ProcessExplodedXlinkChanges(updResult, xlinkMount, wConflict))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The child result is attached to the parent before the recursion fills it, so
        /// OverrideLoadedDirectoryRevisions finds it later. The child records the xlink's own
        /// source changeset rather than the parent's.
        /// </summary>
        bool ProcessExplodedXlinkChanges(
            FastUpdateApplierResult updResult,
            MountPointWithPath xlinkMount,
            IExplodedXlinkConflict eXlinkConflict)
        {
            FastUpdateApplierResult xlinkUpdResult = new FastUpdateApplierResult(
                eXlinkConflict.XlinkMergeSource.srcCsetId, xlinkMount);

            updResult.AddXlinkFastUpdateResult(xlinkUpdResult);

            return DoApplyChanges(
                eXlinkConflict.XlinkMergeSource, xlinkMount, eXlinkConflict.XlinkMergeResult,
                xlinkUpdResult);
        }

        /// <summary>
        /// Walks the result tree breadth first, building parallel lists where mounts[i] pairs with
        /// changesetIds[i]. For a root with xlink children A and B, where A has child C, the lists
        /// come out as root, A, B, C. The directory trees for all of them are loaded and written
        /// into the workspace tree in one call.
        /// </summary>
        bool OverrideLoadedDirectoryRevisions(FastUpdateApplierResult updResult)
        {
            mStats.StartTimer(FastUpdateStats.Timer.SetDirectoriesRevisions);

            try
            {
                if (IsCancelled())
                    return false;

                List<MountPoint> mounts = new List<MountPoint>();
                List<long> changesetIds = new List<long>();

                Queue<FastUpdateApplierResult> updResults = new Queue<FastUpdateApplierResult>();
                updResults.Enqueue(updResult);

                while (updResults.Count > 0)
                {
                    FastUpdateApplierResult currentUpdResult = updResults.Dequeue();
                    mounts.Add(currentUpdResult.Mount.Mount);
                    changesetIds.Add(currentUpdResult.LoadedChangeset);

                    if (!currentUpdResult.HasChildren)
                        continue;

                    foreach (FastUpdateApplierResult child in currentUpdResult.Children)
                        updResults.Enqueue(child);
                }

                if (IsCancelled())
                    return false;

                // The two lists must stay the same length and order, since Load reads them by
                // position.
                List<TreeNode> tree = LoadDirectoryTrees.Load(mounts, changesetIds);

                mWkTreeHandler.OverrideLoadedDirectoryRevisions(
                    mWkInfo, mounts, tree, true);

                return true;
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.SetDirectoriesRevisions);
            }
        }

        bool SetLoadedChangeset(long csetId)
        {
            mStats.StartTimer(FastUpdateStats.Timer.SetLoadedChangeset);

            try
            {
                if (IsCancelled())
                    return false;

                mWkTreeHandler.UpdateLoadedChangeset(mWkInfo, csetId);

                return true;
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.SetLoadedChangeset);
            }
        }

        /// <summary>
        /// Dispatches one sorted directory operation. An addition is registered in the cache so
        /// later operations under the new path resolve. A move or delete changes paths, so the
        /// cache is cleared and queued loads are flushed first, while their resolved paths are
        /// still valid on disk. Any other status throws NotSupportedException.
        /// </summary>
        void ProcessDirectoryOperation(
            IItemHandler itemHandler,
            MergePathResolver pathResolver,
            GroupNodeFinder cachedFinder,
            RepositorySpec repSpec,
            Difference op,
            FastUpdateApplierResult updResult)
        {
            switch (op.Status)
            {
            case Difference.DiffNodeStatus.Added:
                ProcessAdded(itemHandler, pathResolver, repSpec, op, updResult);
                // Registered after the load is queued, so later operations in the sorted list can
                // find the item by id at its new path.
                cachedFinder.AddItemPath(op.ItemId, op.Path);
                break;
            case Difference.DiffNodeStatus.Moved:
                cachedFinder.Invalidate();
                mLoader.Flush();
                ProcessMoved(mWkInfo, pathResolver, (DiffMoved)op, updResult);
                break;
            case Difference.DiffNodeStatus.Deleted:
                cachedFinder.Invalidate();
                mLoader.Flush();
                ProcessDeleted(pathResolver, op, updResult);
                break;
            default:
                throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// Resolves the addition's current path (throwing ITEM_NOT_FOUND if it cannot), queues it
        /// in the loader, then records it and counts one progress unit.
        /// </summary>
        void ProcessAdded(
            IItemHandler itemHandler,
            MergePathResolver pathResolver,
            RepositorySpec repSpec,
            Difference added,
            FastUpdateApplierResult updResult)
        {
            mStats.StartTimer(FastUpdateStats.Timer.Added);

            try
            {
                UpdateDifferencePath(pathResolver, added);
                string wkPath = GetWkPath(added.Path);

                mLoader.LoadNewItem(
                    itemHandler, repSpec, wkPath, added, updResult);

                MarkDifferenceAsProcessed(added, updResult);
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.Added);
            }
        }

        /// <summary>
        /// Resolves both the destination path and the source path to current locations, then moves
        /// on disk and in the workspace tree without creating a pending change. If the disk move
        /// fails, a warning is recorded and the tree move still runs with the destination that
        /// MoveItem returns.
        /// </summary>
        void ProcessMoved(
            WorkspaceInfo wkInfo,
            MergePathResolver pathResolver,
            DiffMoved moved,
            FastUpdateApplierResult updResult)
        {
            mStats.StartTimer(FastUpdateStats.Timer.Moved);

            try
            {
                UpdateDifferencePath(pathResolver, moved);
                UpdateDifferenceSrcPath(pathResolver, moved);

                string wkMovedPath = GetWkPath(moved.SrcPath);
                string wkDestinationPath = GetWkPath(moved.DstPath);

                // MoveItem may return a different destination from the one passed in, and the tree
                // move must use that returned path.
                wkDestinationPath = mDiskOpApplier.MoveItem(
                    wkMovedPath, wkDestinationPath, updResult);

                mOpHandler.OpMoveWithoutCreatingChanges(
                    wkInfo, wkMovedPath, wkDestinationPath);

                MarkDifferenceAsProcessed(moved, updResult);
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.Moved);
            }
        }

        /// <summary>
        /// Deletes on disk first and unloads from the workspace tree afterwards. The tree unload
        /// runs even when the disk delete was skipped with a warning, for example because the file
        /// was locally changed.
        /// </summary>
        void ProcessDeleted(
            MergePathResolver pathResolver,
            Difference deleted,
            FastUpdateApplierResult updResult)
        {
            mStats.StartTimer(FastUpdateStats.Timer.Deleted);

            try
            {
                UpdateDifferencePath(pathResolver, deleted);
                string wkPath = GetWkPath(deleted.Path);

                mDiskOpApplier.UnloadPath(wkPath, deleted.IsDirectory, updResult);
                mOpHandler.OpUnloadItem(mWkInfo, wkPath);

                MarkDifferenceAsProcessed(deleted, updResult);
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.Deleted);
            }
        }

        /// <summary>
        /// Same flow as ProcessAdded, but through LoadChangedItem for an item that already exists
        /// in the workspace.
        /// </summary>
        void ProcessChanged(
            IItemHandler itemHandler,
            MergePathResolver pathResolver,
            RepositorySpec repSpec,
            Difference changed,
            FastUpdateApplierResult updResult)
        {
            mStats.StartTimer(FastUpdateStats.Timer.Changed);

            try
            {
                UpdateDifferencePath(pathResolver, changed);
                string wkPath = GetWkPath(changed.Path);

                mLoader.LoadChangedItem(
                    itemHandler, repSpec, wkPath, changed, updResult);

                MarkDifferenceAsProcessed(changed, updResult);
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.Changed);
            }
        }

        /// <summary>
        /// Flushes first so the xlink node loaded just before is in place. It then merges expansion
        /// rules from the parent and xlink repositories, the conflict and the working branch, and
        /// stores them on the xlink path without creating a pending change.
        /// </summary>
        void UpdateExpansionRules(
            MountPointWithPath mount,
            MountPointWithPath xlinkMountPoint,
            Codice.Client.Commands.Merge.ClientWritableXlinkConflict wConflict,
            BranchInfo workingBranch)
        {
            mLoader.Flush();

            string wkXlinkPath = GetWkPath(xlinkMountPoint.MountPath);

            IList<ExpansionRule> expansionRules = ExpansionRulesMergeResolver.
                MergeExpansionRulesFromWritableXlinkConflict(
                    mount.RepSpec, xlinkMountPoint.RepSpec, xlinkMountPoint.MountPath,
                    wConflict, workingBranch);

            mOpHandler.UpdateExpansionRulesWithoutCreatingChange(
                mWkInfo, wkXlinkPath, expansionRules);
        }

        /// <summary>
        /// Disk errors become warnings inside the disk applier. The difference is recorded and
        /// counted even on Windows, where the disk step does nothing.
        /// </summary>
        void ProcessFsProtectionChanged(
            MergePathResolver pathResolver,
            RepositorySpec repSpec,
            Difference changed,
            FastUpdateApplierResult updResult)
        {
            mStats.StartTimer(FastUpdateStats.Timer.FSProtections);

            try
            {
                UpdateDifferencePath(pathResolver, changed);

                string wkPath = GetWkPath(changed.Path);
                mDiskOpApplier.ApplyFsProtectionChanged(wkPath, changed, updResult);

                MarkDifferenceAsProcessed(changed, updResult);
            }
            finally
            {
                mStats.StopTimer(FastUpdateStats.Timer.FSProtections);
            }
        }

        /// <summary>
        /// Refreshes workspace metadata for a file that both sides changed the same way. Every skip
        /// path still counts one progress unit, so completed progress advances once per warning.
        /// The cases skipped are: no revision info or a directory, an unresolvable path, and a
        /// workspace node that is missing, lacks revision info or is already at the warning's
        /// revision id.
        /// </summary>
        void ProcessSameChange(
            MergePathResolver pathResolver,
            RepositorySpec repSpec,
            Difference warning,
            FastUpdateApplierResult updResult)
        {
            if (warning.RevInfo == null || warning.RevInfo.Type == EnumRevisionType.enDirectory)
            {
                NotifyProcessedDifference();
                return;
            }

            // Resolved directly rather than through UpdateDifferencePath, so an unresolved path is
            // skipped instead of throwing ITEM_NOT_FOUND.
            string srcPath = pathResolver.GetDifferencePath(warning);
            if (srcPath == null || srcPath == string.Empty)
            {
                NotifyProcessedDifference();
                return;
            }

            string wkPath = GetWkPath(srcPath);

            WorkspaceTreeNode wkNode = mWkTreeHandler.GetWorkspaceTree(
                mWkInfo, wkPath, false);

            if (wkNode == null || wkNode.RevInfo == null ||
                wkNode.RevInfo.Id == warning.RevInfo.Id)
            {
                NotifyProcessedDifference();
                return;
            }

            UpdateDifferencePath(warning, srcPath);

            // The workspace node's local info is passed through FileLocalInfoCloner.Clone rather
            // than handing over the node's own LocalInfo.
            mLoader.UpdateLoadedItem(
                repSpec, wkPath, warning, FileLocalInfoCloner.Clone(wkNode.LocalInfo));

            MarkDifferenceAsProcessed(warning, updResult);
        }

        /// <summary>
        /// Null or empty paths are returned unchanged; any other path is converted into a path
        /// under the workspace client path using the platform separator.
        /// </summary>
        string GetWkPath(string cmPath)
        {
            if (cmPath == null || cmPath == string.Empty)
                return cmPath;

            return WorkspacePath.GetWorkspacePathFromCmPath(
                mWkInfo.ClientPath, cmPath, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Throws ITEM_NOT_FOUND with the difference's old path when the resolver finds nothing,
        /// which aborts ApplyChanges with a rollback.
        /// </summary>
        void UpdateDifferencePath(MergePathResolver pathResolver, Difference diff)
        {
            string diffPath = pathResolver.GetDifferencePath(diff);
            if (diffPath == null || diffPath == string.Empty)
            {
                throw new Codice.CM.Common.CmException("ITEM_NOT_FOUND", diff.Path);
            }

            UpdateDifferencePath(diff, diffPath);
        }

        /// <summary>
        /// Same rule as UpdateDifferencePath, but for the source path of a move, which is written
        /// back only when it differs.
        /// </summary>
        void UpdateDifferenceSrcPath(MergePathResolver pathResolver, DiffMoved diff)
        {
            string diffPath = pathResolver.GetMovedSrcPath(diff);
            if (diffPath == null || diffPath == string.Empty)
            {
                throw new Codice.CM.Common.CmException("ITEM_NOT_FOUND", diff.Path);
            }

            if (diffPath.Equals(diff.SrcPath))
                return;

            diff.SetSourcePath(diffPath);
        }

        /// <summary>
        /// Skips UpdatePath when the resolved path already matches.
        /// </summary>
        void UpdateDifferencePath(Difference diff, string newPath)
        {
            if (newPath.Equals(diff.Path))
                return;

            diff.UpdatePath(newPath);
        }

        bool IsCancelled()
        {
            if (mCancellableOp == null)
                return false;

            return mCancellableOp.IsCancelled();
        }

        /// <summary>
        /// Every difference applied to the workspace goes into the result and counts exactly one
        /// progress unit.
        /// </summary>
        void MarkDifferenceAsProcessed(Difference diff, FastUpdateApplierResult result)
        {
            result.AddDifference(diff);
            NotifyProcessedDifference();
        }

        void NotifyProcessedDifference()
        {
            if (mProgress == null)
                return;

            mProgress.AddToCompleted(1);
        }

        /// <summary>
        /// Returns false only on cancellation, either checked here or inside the filler, which
        /// receives the same cancellable operation. With no progress object there is nothing to
        /// fill, so it returns true.
        /// </summary>
        bool FillApplierProgressTotals(MergeResult mergeResult)
        {
            if (IsCancelled())
                return false;

            if (mProgress == null)
                return true;

            FastUpdateProgressFiller progressFiller = new FastUpdateProgressFiller(mProgress, mCancellableOp);
            return progressFiller.FillTotals(mergeResult);
        }

        WorkspaceInfo mWkInfo;

        IWorkspaceTreeHandler mWkTreeHandler;

        IOperationsHandler mOpHandler;
        ITransactionManager mTrManager;

        FastUpdateCmdImpl.ITreeProvider mTreeProvider;
        FastUpdateCmdImpl.IConnectionProvider mConnProvider;

        FastUpdateLoader mLoader;
        FastUpdateDiskOperationsApplier mDiskOpApplier;

        ICancellableOperation mCancellableOp;

        Codice.CM.Common.Merge.ConflictPath.ICheckPathInUse mPathInUseChecker;

        FastUpdateApplierProgress mProgress;

        FastUpdateCmdImpl.IWorkingBranchProvider mWorkingBranchProvider;

        FastUpdateStats mStats;

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("Update");
    }
}
