/*
 * Applies a workspace's locally detected changes (such as private, changed, locally deleted or
 * locally moved items) inside a main workspace transaction, and reports which paths end up as
 * pending changes. ApplyLocalChanges filters the incoming ChangeInfo items and has
 * ConvertToDifferencesToApply group them into per-mount differences. It then runs those
 * differences in batches through the four appliers built in the constructor. Along the way it
 * records the touched item ids, xlink GUIDs and checked-out files for each mount in a
 * MountItemIds. Afterwards the workspace changes tree is walked breadth-first to turn the recorded
 * ids into paths. On failure the same walk finds checked-out items to unlock, except in
 * TmChangesToUndo mode, and any transaction this class opened is rolled back.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands.ApplyLocalChanges;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class LocalChangesApplier
    {
        /// <summary>
        /// The added, deleted and moved appliers only learn whether the mode is TmChangesToUndo,
        /// while the changed applier receives the mode itself.
        /// </summary>
        public LocalChangesApplier(
            WorkspaceInfo wkInfo, LocalChangesApplierMode mode)
        {
            mWkInfo = wkInfo;
            mMode = mode;

            mLocalAddedApplier = new LocalAddedChangesApplier(
                mode == LocalChangesApplierMode.TmChangesToUndo);

            mLocalChangedApplier = new LocalChangedChangesApplier(mode);

            mLocalDeletedApplier = new LocalDeletedChangesApplier(
                mode == LocalChangesApplierMode.TmChangesToUndo);

            mLocalMovedApplier = new LocalMovedChangesApplier(
                mode == LocalChangesApplierMode.TmChangesToUndo);
        }

        /// <summary>
        /// Returns null for null or empty input and a result object otherwise. When
        /// bIncludeControlledChangesPaths is set, the paths of changes that needed nothing applied
        /// are also reported.
        /// </summary>
        public LocalChangesApplierResult ApplyLocalChanges(
            IList<ChangeInfo> changes, ChangeTypes typesToApply,
            bool bIncludeControlledChangesPaths)
        {
            if (changes == null || changes.Count == 0)
                return null;

            int tStart = System.Environment.TickCount;

            LocalChangesApplierResult result = new LocalChangesApplierResult();

            List<ChangeInfo> controlledChanges;
            List<ChangeInfo> localChangesToApply = GetLocalChangesToApply(
                changes, typesToApply, out controlledChanges);

            // Nothing local to apply means no transaction is opened, and the controlled paths are
            // taken straight from ChangeInfo.Path rather than from the tree walk.
            if (localChangesToApply.Count == 0)
            {
                if (bIncludeControlledChangesPaths)
                {
                    result.PendingChangesPaths.AddRange(
                        GetPendingChangesPathsFromControlledChanges(controlledChanges));
                }

                return result;
            }

            // Shared by the per-mount loop, the lock revert in catch and the final path
            // collection, so every stage sees the ids recorded so far.
            Dictionary<MountPointId, MountItemIds> itemIdsByMount =
                new Dictionary<MountPointId, MountItemIds>();

            ITransactionManager tm = Codice.CM.WorkspaceServer.TransactionManager.Get();

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            // When a main transaction already exists for this workspace, the work joins it, and
            // commit or rollback is left to whoever opened it.
            bool isExternalTransaction = tm.ExistsMainWorkspaceTransaction(mWkInfo);

            // In TmChangesToUndo mode a WorkingWithoutBranchResolver is installed for the whole
            // operation. The returned value is kept so finally can restore it.
            IWorkingBranchIdResolver previousTmpBranchResolver = mMode == LocalChangesApplierMode.TmChangesToUndo ?
                SetWorkingWithoutBranchResolver() : null;

            try
            {
                if (!isExternalTransaction)
                    tm.CreateMainWorkspaceTransaction(
                        mWkInfo, LockingOperationType.ApplyLocalChanges);

                // Sorting by mounts is turned off whenever typesToApply includes Private.
                bool bSortByMounts = !ChangeTypesOperator.ContainsAny(
                    typesToApply, ChangeTypes.Private);

                int tStartSort = System.Environment.TickCount;

                List<ConvertToDifferencesToApply.MountDifferences> mountDiffsToApply =
                    ConvertToDifferencesToApply.GetSortedToApply(
                        mWkInfo, localChangesToApply, bSortByMounts, wkTreeHandler);

                mLog.InfoFormat("Get sorted operations to apply in {0} ms", System.Environment.TickCount - tStartSort);

                foreach (ConvertToDifferencesToApply.MountDifferences mountDiffs in mountDiffsToApply)
                {
                    MountItemIds mountItemIds;

                    // Each mount id gets one MountItemIds, created on first use and reused if the
                    // same mount comes up again.
                    if (!itemIdsByMount.TryGetValue(mountDiffs.Mount.Id, out mountItemIds))
                    {
                        mountItemIds = new MountItemIds();
                        itemIdsByMount[mountDiffs.Mount.Id] = mountItemIds;
                    }

                    int tStartMount = System.Environment.TickCount;

                    ApplyLocalChanges(
                        mWkInfo,
                        mountDiffs.Mount, mountDiffs.Diffs,
                        mountItemIds,
                        result.IgnoredErrors,
                        wkTreeHandler,
                        mLocalAddedApplier, mLocalChangedApplier,
                        mLocalDeletedApplier, mLocalMovedApplier);

                    mLog.InfoFormat(
                        "Local changes for mount '{0}' applied in {1} ms",
                        mountDiffs.Mount.MountPath, System.Environment.TickCount - tStartMount);
                }

                if (!isExternalTransaction)
                    tm.CommitMainWorkspaceTransaction(mWkInfo);
            }
            catch
            {
                // Any failure unlocks recorded checkouts first (except in undo mode), then rolls
                // back an owned transaction, and then rethrows the original exception unchanged.
                if (mMode != LocalChangesApplierMode.TmChangesToUndo)
                {
                    RevertLocks(mWkInfo, itemIdsByMount, wkTreeHandler, CmConnection.Get().GetOperationsHandler());
                }

                if (!isExternalTransaction)
                    tm.RollbackMainWorkspaceTransaction(mWkInfo);

                throw;
            }
            finally
            {
                // Runs on success and on failure, so the custom resolver never outlives the call
                // and the item finder is invalidated after the tree was touched.
                if (mMode == LocalChangesApplierMode.TmChangesToUndo)
                    CleanWorkingWithoutBranchResolver(previousTmpBranchResolver);

                wkTreeHandler.InvalidateItemFinder(mWkInfo);
            }

            // Controlled items are recorded only after the apply loop, so their paths come from
            // the same tree walk as the applied ones.
            if (bIncludeControlledChangesPaths)
                AddControlledChangesItems(controlledChanges, itemIdsByMount);

            // Skipped checkouts are collected only in TmChangesToUndo mode.
            FillPathsForItems(mWkInfo, itemIdsByMount, result.PendingChangesPaths, result.SkippedLocks,
                mMode == LocalChangesApplierMode.TmChangesToUndo, wkTreeHandler);

            mLog.InfoFormat("Apply local changes completed in {0} ms", System.Environment.TickCount - tStart);
            return result;
        }

        /// <summary>
        /// A checked-out change first loses its Changed flag. For example, CheckedOut|Changed
        /// becomes CheckedOut, which has none of the local flags, so it lands in controlledChanges.
        /// A change with a local flag is kept only if it shares a flag with typesToApply. A Private
        /// change with typesToApply=Changed is therefore dropped from both lists.
        /// </summary>
        static List<ChangeInfo> GetLocalChangesToApply(
            IList<ChangeInfo> changes, ChangeTypes typesToApply, out List<ChangeInfo> controlledChanges)
        {
            controlledChanges = new List<ChangeInfo>();
            List<ChangeInfo> result = new List<ChangeInfo>();

            foreach (ChangeInfo change in changes)
            {
                ChangeTypes sanitizedChangeTypes = ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.CheckedOut)
                    ? ChangeTypesOperator.RemoveTypes(change.ChangeTypes, ChangeTypes.Changed)
                    : change.ChangeTypes;

                if (!ChangeTypesOperator.ContainsAny(
                        sanitizedChangeTypes, ChangeTypes.Private | ChangeTypes.LocallyDeleted | ChangeTypes.Changed | ChangeTypes.LocallyMoved | ChangeTypes.Ignored))
                {
                    controlledChanges.Add(change);
                    continue;
                }

                if (!ChangeTypesOperator.ContainsAny(sanitizedChangeTypes, typesToApply))
                    continue;

                result.Add(change);
            }

            return result;
        }

        /// <summary>
        /// Processes diffs in the given order, buffering deletions, additions and changes and
        /// flushing them in batches. An Added diff flushes pending deletions first. A Moved diff
        /// flushes deletions, then additions, then changes, and only then applies the move itself.
        /// Leftovers are flushed at the end in the order deleted, added, changed. For example, D1
        /// D2 A1 C1 M1 A2 runs as [D1 D2], [A1], [C1], M1, [A2].
        /// </summary>
        static void ApplyLocalChanges(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            List<Difference> diffsToApply,
            MountItemIds mountItemIds,
            List<ItemError> ignoredErrors,
            IWorkspaceTreeHandler treeHandler,
            LocalAddedChangesApplier localAddedApplier,
            LocalChangedChangesApplier localChangedApplier,
            LocalDeletedChangesApplier localDeletedApplier,
            LocalMovedChangesApplier localMovedApplier)
        {
            MergePathResolver pathResolver = MergePathResolverBuilder.BuildPathResolver(
                wkInfo, mount, treeHandler);

            List<Difference> diffsToApplyCreated = new List<Difference>();
            List<Difference> diffsToApplyChanged = new List<Difference>();
            List<Difference> diffsToApplyDeleted = new List<Difference>();
            Dictionary<long, object> unprocessedChangedIds = new Dictionary<long, object>();

            foreach (Difference diffToApply in diffsToApply)
            {
                DiffXlinkChanged diffXlinkChanged = diffToApply as DiffXlinkChanged;
                if (diffXlinkChanged != null)
                {
                    // For xlinks, only a local deletion is supported. It is recorded by GUID and
                    // queued with the other deletions.
                    if (diffXlinkChanged.Status != Difference.DiffNodeStatus.Deleted)
                        throw new NotSupportedException("Locally " + diffXlinkChanged.Status.ToString() + " Xlink is not supported");

                    mountItemIds.XlinkIds[diffXlinkChanged.Xlink.GUID] = null;
                    diffsToApplyDeleted.Add(diffToApply);
                    continue;
                }

                // Every non-xlink item is recorded before it is applied. At the end, ids that
                // ApplyChanged leaves in unprocessedChangedIds are removed again, so they are not
                // reported as pending.
                mountItemIds.ItemIds[diffToApply.RevInfo.ItemId] = null;

                switch (diffToApply.Status)
                {
                    case Difference.DiffNodeStatus.Added:
                        localDeletedApplier.ApplyDeleted(
                            wkInfo, diffsToApplyDeleted, pathResolver);

                        diffsToApplyDeleted.Clear();
                        diffsToApplyCreated.Add(diffToApply);
                        break;
                    case Difference.DiffNodeStatus.Changed:
                        diffsToApplyChanged.Add(diffToApply);
                        break;
                    case Difference.DiffNodeStatus.Deleted:
                        diffsToApplyDeleted.Add(diffToApply);
                        break;
                    case Difference.DiffNodeStatus.Moved:
                        localDeletedApplier.ApplyDeleted(
                            wkInfo, diffsToApplyDeleted, pathResolver);

                        diffsToApplyDeleted.Clear();

                        localAddedApplier.ApplyAdded(
                            wkInfo, diffsToApplyCreated, pathResolver);

                        diffsToApplyCreated.Clear();

                        localChangedApplier.ApplyChanged(
                            wkInfo, diffsToApplyChanged, ignoredErrors,
                            unprocessedChangedIds, mountItemIds.CheckedoutFiles, pathResolver);

                        diffsToApplyChanged.Clear();

                        localMovedApplier.ApplyMoved(
                            wkInfo, (DiffMoved)diffToApply, pathResolver);

                        break;
                }
            }

            localDeletedApplier.ApplyDeleted(
                wkInfo, diffsToApplyDeleted, pathResolver);

            localAddedApplier.ApplyAdded(
                wkInfo, diffsToApplyCreated, pathResolver);

            localChangedApplier.ApplyChanged(
                wkInfo, diffsToApplyChanged, ignoredErrors,
                unprocessedChangedIds, mountItemIds.CheckedoutFiles, pathResolver);

            foreach (long unprocessedChangedId in unprocessedChangedIds.Keys)
                mountItemIds.ItemIds.Remove(unprocessedChangedId);
        }

        /// <summary>
        /// The value returned by SetCustomWorkingBranchResolver is what
        /// CleanWorkingWithoutBranchResolver later hands back to
        /// RestoreCustomWorkingBranchResolver.
        /// </summary>
        IWorkingBranchIdResolver SetWorkingWithoutBranchResolver()
        {
            return WorkingBranchResolverProvider.SetCustomWorkingBranchResolver(
                mWkInfo, new WorkingWithoutBranchResolver());
        }

        void CleanWorkingWithoutBranchResolver(
            IWorkingBranchIdResolver previousTmpBranchResolver)
        {
            WorkingBranchResolverProvider.RestoreCustomWorkingBranchResolver(
                mWkInfo, previousTmpBranchResolver);
        }

        static List<string> GetPendingChangesPathsFromControlledChanges(
            List<ChangeInfo> controlledChanges)
        {
            List<string> paths = new List<string>(controlledChanges.Count);
            foreach (ChangeInfo change in controlledChanges)
                paths.Add(change.Path);

            return paths;
        }

        /// <summary>
        /// Xlink changes are recorded by GUID under their parent mount. All other changes are
        /// recorded by item id under their own mount.
        /// </summary>
        static void AddControlledChangesItems(
            List<ChangeInfo> controlledChanges,
            Dictionary<MountPointId, MountItemIds> itemIdsByMount)
        {
            foreach (ChangeInfo change in controlledChanges)
            {
                MountPointWithPath mount = change.IsXlink ? change.XlinkParentMount : change.Mount;

                MountItemIds mountItemIds;
                if (!itemIdsByMount.TryGetValue(mount.Id, out mountItemIds))
                {
                    mountItemIds = new MountItemIds();
                    itemIdsByMount[mount.Id] = mountItemIds;
                }

                if (change.IsXlink)
                {
                    mountItemIds.XlinkIds[change.ClientXLink.GUID] = null;
                    continue;
                }

                mountItemIds.ItemIds[change.RevInfo.ItemId] = null;
            }
        }

        /// <summary>
        /// Walks the changes tree breadth-first under the tree reader lock, building each path from
        /// its parent's path plus the node name. Moved-source nodes are skipped. A node's path is
        /// recorded when its id (or, for an xlink, its GUID) is in that mount's recorded set. The
        /// walk descends only into nodes with children. Below an xlink it switches to the ids of
        /// the xlink's own mount, which may be absent and then records nothing at that level.
        /// </summary>
        static void FillPathsForItems(
            WorkspaceInfo wkInfo,
            Dictionary<MountPointId, MountItemIds> itemIdsByMount,
            List<string> pendingChangesPaths,
            List<string> skippedCheckouts,
            bool bFillSkippedCheckouts,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            // Keyed by the platform path comparer, so a path reached twice is reported once.
            // skippedCheckouts is a plain list without that deduplication.
            Dictionary<string, object> paths = new Dictionary<string, object>(
                PathHelper.GetPathComparer());

            wkTreeHandler.AcquireReaderLock(wkInfo);

            try
            {
                TreeChangedNode tree = wkTreeHandler.UnsafeGetInternalChangesTree(wkInfo);
                // An empty tree returns before AddRange, leaving pendingChangesPaths as it was.
                // The finally block still releases the lock.
                if (tree == null || !tree.HasChildren)
                    return;

                MountItemIds mountItemIds = null;
                itemIdsByMount.TryGetValue(MountPointId.WORKSPACE_ROOT, out mountItemIds);

                // For example, "/home/wk/" becomes "/home/wk", so a child named "src" gets
                // "/home/wk/src".
                string wkPath = GetWorkspacePathWithoutLastSeparator(wkInfo.ClientPath);

                Queue<PendingDir> dirsPending = new Queue<PendingDir>();
                dirsPending.Enqueue(new PendingDir(
                    MountPointId.WORKSPACE_ROOT, tree, wkPath, mountItemIds));

                while (dirsPending.Count > 0)
                {
                    PendingDir pendingDir = dirsPending.Dequeue();

                    foreach (TreeChangedNode node in pendingDir.Dir.Children)
                    {
                        if (node.MovedSrc)
                            continue;

                        if (!node.Xlinked)
                        {
                            bool isChanged = pendingDir.ItemIds != null &&
                                pendingDir.ItemIds.ItemIds.ContainsKey(node.RevInfo.ItemId);

                            bool isCheckout = bFillSkippedCheckouts &&
                                pendingDir.ItemIds != null &&
                                pendingDir.ItemIds.CheckedoutFiles.ContainsKey(node.RevInfo.ItemId);

                            if (!isChanged && !isCheckout && !node.HasChildren)
                                continue;

                            string nodePath = string.Concat(pendingDir.Path, Path.DirectorySeparatorChar, node.Name);

                            if (isChanged)
                                paths[nodePath] = null;

                            if (isCheckout)
                                skippedCheckouts.Add(nodePath);

                            if (!node.HasChildren)
                                continue;

                            dirsPending.Enqueue(new PendingDir(
                                pendingDir.MountId, node, nodePath, pendingDir.ItemIds));

                            continue;
                        }

                        string xlinkPath = string.Concat(pendingDir.Path, Path.DirectorySeparatorChar, node.Name);
                        if (pendingDir.ItemIds != null && pendingDir.ItemIds.XlinkIds.ContainsKey(node.Xlink.GUID))
                        {
                            paths[xlinkPath] = null;
                        }

                        if (!node.HasChildren)
                            continue;

                        MountPointId xlinkMountId = MountPointId.BuildForXlink(node.Xlink.GUID, pendingDir.MountId);

                        // Reuses the local variable. TryGetValue sets it to null when the xlink
                        // mount recorded nothing.
                        itemIdsByMount.TryGetValue(xlinkMountId, out mountItemIds);

                        dirsPending.Enqueue(new PendingDir(xlinkMountId, node, xlinkPath, mountItemIds));
                    }
                }
            }
            finally
            {
                wkTreeHandler.ReleaseReaderLock(wkInfo);
            }

            pendingChangesPaths.AddRange(paths.Keys);
        }

        /// <summary>
        /// Runs only if some mount recorded checked-out files. It walks the tree like
        /// FillPathsForItems but also skips deleted nodes and does not descend below a checked-out
        /// node. The collected paths and revisions are unlocked only after the reader lock is
        /// released.
        /// </summary>
        static void RevertLocks(
            WorkspaceInfo wkInfo, Dictionary<MountPointId, MountItemIds> itemIdsByMount,
            IWorkspaceTreeHandler wkTreeHandler, IOperationsHandler opHandler)
        {
            if (!ContainsCheckedoutFiles(itemIdsByMount))
                return;

            List<string> out_pathsToLocksToRevert = new List<string>();
            List<RevisionInfo> out_revisionsToLocksToRevert = new List<RevisionInfo>();

            wkTreeHandler.AcquireReaderLock(wkInfo);

            try
            {
                TreeChangedNode tree = wkTreeHandler.UnsafeGetInternalChangesTree(wkInfo);
                if (tree == null || !tree.HasChildren)
                    return;

                MountItemIds mountItemIds = null;
                itemIdsByMount.TryGetValue(MountPointId.WORKSPACE_ROOT, out mountItemIds);

                string wkPath = GetWorkspacePathWithoutLastSeparator(wkInfo.ClientPath);

                Queue<PendingDir> dirsPending = new Queue<PendingDir>();
                dirsPending.Enqueue(new PendingDir(
                    MountPointId.WORKSPACE_ROOT, tree, wkPath, mountItemIds));

                while (dirsPending.Count > 0)
                {
                    PendingDir pendingDir = dirsPending.Dequeue();

                    foreach (TreeChangedNode node in pendingDir.Dir.Children)
                    {
                        if (node.MovedSrc || node.Deleted)
                            continue;

                        if (node.Xlinked)
                        {
                            if (!node.HasChildren)
                                continue;

                            string xlinkPath = string.Concat(pendingDir.Path, Path.DirectorySeparatorChar, node.Name);

                            MountPointId xlinkMountId = MountPointId.BuildForXlink(node.Xlink.GUID, pendingDir.MountId);

                            itemIdsByMount.TryGetValue(xlinkMountId, out mountItemIds);

                            dirsPending.Enqueue(new PendingDir(xlinkMountId, node, xlinkPath, mountItemIds));

                            continue;
                        }

                        bool isCheckout = pendingDir.ItemIds != null &&
                            pendingDir.ItemIds.CheckedoutFiles.ContainsKey(node.RevInfo.ItemId);

                        if (!isCheckout && !node.HasChildren)
                            continue;

                        string nodePath = string.Concat(pendingDir.Path, Path.DirectorySeparatorChar, node.Name);

                        if (isCheckout)
                        {
                            out_pathsToLocksToRevert.Add(nodePath);
                            out_revisionsToLocksToRevert.Add(node.RevInfo);
                            continue;
                        }

                        if (!node.HasChildren)
                            continue;

                        dirsPending.Enqueue(new PendingDir(
                            pendingDir.MountId, node, nodePath, pendingDir.ItemIds));
                    }
                }
            }
            finally
            {
                wkTreeHandler.ReleaseReaderLock(wkInfo);
            }

            opHandler.UnLockItems(wkInfo, out_pathsToLocksToRevert, out_revisionsToLocksToRevert);
        }

        static bool ContainsCheckedoutFiles(Dictionary<MountPointId, MountItemIds> itemIdsByMount)
        {
            foreach (MountItemIds mountItemIds in itemIdsByMount.Values)
                if (mountItemIds.CheckedoutFiles.Count > 0)
                    return true;

            return false;
        }

        /// <summary>
        /// Expects a non-empty path and removes at most one trailing separator.
        /// </summary>
        static string GetWorkspacePathWithoutLastSeparator(string wkPath)
        {
            return wkPath[wkPath.Length - 1] == Path.DirectorySeparatorChar ?
                wkPath.Substring(0, wkPath.Length - 1) : wkPath;
        }

        /// <summary>
        /// One queued directory of the tree walk: the node, its full path, the mount it belongs to,
        /// and that mount's recorded ids, which may be null.
        /// </summary>
        struct PendingDir
        {
            internal readonly MountPointId MountId;
            internal readonly TreeChangedNode Dir;
            internal readonly string Path;
            internal readonly MountItemIds ItemIds;

            internal PendingDir(MountPointId mountId,
                TreeChangedNode dir, string path, MountItemIds itemIds)
            {
                MountId = mountId;
                Dir = dir;
                Path = path;
                ItemIds = itemIds;
            }
        }

        /// <summary>
        /// Each dictionary is used as a set, with every value null. CheckedoutFiles is filled by
        /// the changed applier during ApplyChanged.
        /// </summary>
        class MountItemIds
        {
            public readonly Dictionary<long, object> ItemIds = new Dictionary<long, object>();
            public readonly Dictionary<Guid, object> XlinkIds = new Dictionary<Guid, object>();
            public readonly Dictionary<long, object> CheckedoutFiles = new Dictionary<long, object>();
        }

        static readonly ILog mLog = LogManager.GetLogger("LocalChangesApplier");

        /// <summary>
        /// Created once in the constructor and reused for every mount and every call on this
        /// instance.
        /// </summary>
        LocalAddedChangesApplier mLocalAddedApplier;
        LocalChangedChangesApplier mLocalChangedApplier;
        LocalDeletedChangesApplier mLocalDeletedApplier;
        LocalMovedChangesApplier mLocalMovedApplier;
        WorkspaceInfo mWkInfo;
        LocalChangesApplierMode mMode;
    }
}
