/*
 * Reverts pending changes for the given workspace paths, restoring both the disk and the workspace
 * tree. UndoCheckout locks the workspace, reads the changes tree, collects the merges involved and
 * checks dependencies, then UndoChanges walks each path inside a workspace transaction and
 * dispatches every change node by status (deleted, added, checked out, copied or moved), recursing
 * with Recurse. File contents are passed to a downloader and flushed with DownloadPending; tree
 * updates go through IUncoTreeOperations. A move whose original slot is still occupied is parked
 * under a temporary GUID name and retried in SolvePendingMoves; on failure, parked items are moved
 * back before the rollback. WalkInfo carries the flags, the parked moves and the per-mount unlock
 * lists through the recursion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.BaseCommands.Config;
using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Filters;
using Codice.Client.BaseCommands.Unco;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Common.UndoCheckOut;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.DataStore.Merge;
using Codice.CM.WorkspaceServer.Tree;
using Codice.LogWrapper;

using TransactionManager = Codice.CM.WorkspaceServer.TransactionManager;

namespace Codice.Client.BaseCommands
{
    public class UndoCheckoutCmdImpl : CmdImpl
    {
        /// <summary>
        /// Default wiring from the shared connection. The read-only setter is created before the
        /// downloader that receives it, and the deleted-changeset helper before the tree provider
        /// that receives it.
        /// </summary>
        public UndoCheckoutCmdImpl(
            WorkspaceInfo wkInfo,
            ICmdNotifier notifier,
            IProgressNotifier progressNotifier) : base(notifier)
        {
            mWkInfo = wkInfo;
            mProgressNotifier = progressNotifier;

            mTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
            mOpHandler = CmConnection.Get().GetOperationsHandler();
            mTrManager = TransactionManager.Get();
            mItemHandlerProvider = CmConnection.Get();
            mDiskHandler = new DiskHandler();
            mXlinkResolver = XlinkResolver.Get();
            mRepSpecResolver = RepositorySpecResolverProvider.Get();
            mReadOnlySetter = ReadOnlySetter.CreateForWorkspace(mWkInfo);
            mDownloader = BuildUncoFileDownloader.ForWorkspace(
                                mWkInfo, mTreeHandler, mReadOnlySetter);
            mCloakedRulesLoader = new CloakedRulesLoader(
                GlobalConfig.Instance, mWkInfo, true);
            mDeletedChangeset = new UncoDeletedChangeset(
                mItemHandlerProvider, mRepSpecResolver, new UncoDeletedChangeset.GameUiHeadLoader());
            mIncomingChangesFileConflict = new UncoIncomingChangesFileConflict(wkInfo);

            mTreeProvider = new UncoTreeProvider(
                mWkInfo, mTreeHandler, mRepSpecResolver,
                mXlinkResolver, mItemHandlerProvider, mCloakedRulesLoader,
                mDeletedChangeset);

            mGetWorkspaceXlink = new GetWorkspaceXlink(mWkInfo, mTreeHandler);
        }

        /// <summary>
        /// Constructor that takes every collaborator; the progress notifier stays null here, so no
        /// progress events are raised.
        /// </summary>
        public UndoCheckoutCmdImpl(
            WorkspaceInfo wkInfo,
            ICmdNotifier notifier,
            IWorkspaceTreeHandler treeHandler,
            IOperationsHandler opHandler,
            ITransactionManager trManager,
            IItemHandlerProvider itemHandlerProvider,
            IUncoFileDownloader downloader,
            IDiskHandler diskHandler,
            IXlinkResolver xlinkResolver,
            IRepositorySpecResolver repSpecResolver,
            ICloakedRulesLoader cloakedRulesLoader,
            IDeletedChangeset deletedChangeset,
            IIncomingChangesFileConflict incomingChangesFileConflict) : base(notifier)
        {
            mWkInfo = wkInfo;
            mTreeHandler = treeHandler;
            mOpHandler = opHandler;
            mTrManager = trManager;
            mItemHandlerProvider = itemHandlerProvider;
            mDownloader = downloader;
            mDiskHandler = diskHandler;
            mXlinkResolver = xlinkResolver;
            mRepSpecResolver = repSpecResolver;
            mReadOnlySetter = ReadOnlySetter.CreateForWorkspace(mWkInfo);
            mCloakedRulesLoader = cloakedRulesLoader;

            mTreeProvider = new UncoTreeProvider(
                mWkInfo, mTreeHandler, mRepSpecResolver,
                mXlinkResolver, mItemHandlerProvider, cloakedRulesLoader,
                deletedChangeset);

            mGetWorkspaceXlink = new GetWorkspaceXlink(mWkInfo, mTreeHandler);
            mDeletedChangeset = deletedChangeset;
            mIncomingChangesFileConflict = incomingChangesFileConflict;
        }

        /// <summary>
        /// Finds the mount for a deleted node. The resolver only knows live paths, so the method
        /// climbs to the first non-deleted ancestor, resolves that mount, and rebuilds the mount
        /// ids of deleted xlinks from the outermost inward. Example: for a deleted file under
        /// deleted xlinks X2 (inner) and X1 (outer), X2 is pushed then X1; X1 is popped first and
        /// built on the ancestor's mount, then X2 is built on that result.
        /// </summary>
        MountPoint GetMountPointForDeleted(TreeChangedNode deleted)
        {
            Stack<Xlink> xlinkStack = new Stack<Xlink>();

            TreeChangedNode it = deleted;
            while (it.Deleted)
            {
                if (it.Xlinked)
                    xlinkStack.Push(it.Xlink);

                it = it.Parent;
            }

            string cmPath = it.GetCmPath();

            MountPointWithPath mountWithPath = GetMountPoint(cmPath);
            MountPoint result = mountWithPath.Mount;

            while (xlinkStack.Count > 0)
            {
                Xlink xlink = xlinkStack.Pop();

                result = new MountPoint(
                    MountPointId.BuildForXlink(xlink.GUID, result.Id),
                    xlink.RepSpec);
            }

            return result;
        }

        /// <summary>
        /// With null paths, GetUncoCmPaths yields null and no item is undone, but the
        /// structure-change and merge cleanup below still run.
        /// </summary>
        public void UndoCheckout(
            IList<string> paths,
            IList<string> skippedLocks,
            UndoCheckoutModifiers flags)
        {
            mTrManager.LockWorkspace(mWkInfo, LockingOperationType.Undo);

            try
            {
                TreeChangedNode chgRoot = mTreeHandler.GetChangesTree(mWkInfo);

                // Without a changes tree, only the merge links are cleared.
                if (chgRoot == null)
                {
                    // the "changes" tree could not exist at this point 
                    // due to local moves create doesn't create it
                    mOpHandler.OpCleanMergeLinks(mWkInfo);
                    return;
                }

                List<string> uncoCmPaths = GetUncoCmPaths(paths, flags);

                // The involved merges are gathered from the changes tree before any undo alters
                // it.
                Dictionary<MountPointId, List<PendingMergeLink>> mergesDict =
                    UncoInvolvedMergesFinder.GetUncoInvolvedMerges(
                        uncoCmPaths, chgRoot,
                        IsFlagEnabled(flags, UndoCheckoutModifiers.Recurse),
                        MergesChangesDataStore.ReadMergeChangesInfoList(mWkInfo),
                        mGetWorkspaceXlink);

                if (uncoCmPaths != null && uncoCmPaths.Count > 0)
                {
                    CheckUndoCheckOutDependencies.Check(
                        mWkInfo.ClientPath, uncoCmPaths, chgRoot,
                        IsFlagEnabled(flags, UndoCheckoutModifiers.Recurse),
                        PathHelper.GetPathComparison(),
                        mGetWorkspaceXlink);

                    // In game UI workspaces the head tree is loaded first, so that restores can
                    // substitute revisions whose changeset no longer exists.
                    if (mDeletedChangeset != null && mTreeHandler.IsGameUIWorkspace(mWkInfo))
                    {
                        flags |= UndoCheckoutModifiers.HandleDeletedChangesets;
                        mDeletedChangeset.FillGameUiHeadTree(mWkInfo);
                    }

                    UndoChanges(
                        uncoCmPaths,
                        ConverToCmPaths(skippedLocks),
                        flags,
                        UncoTreeOperations.Build(mWkInfo));
                }

                mOpHandler.OpCleanStructureChanges(mWkInfo);

                // When no changes remain at all, every merge link is dropped; otherwise only the
                // merges involved are cleaned, and none when the dictionary is empty.
                if (!mTreeHandler.HasChanges(mWkInfo))
                {
                    mOpHandler.OpCleanMergeLinks(mWkInfo);
                    return;
                }

                if (mergesDict.Count == 0)
                    return;

                mOpHandler.OpCleanMerges(mWkInfo, mergesDict);
            }
            finally
            {
                mTrManager.UnlockWorkspace(mWkInfo);
            }
        }

        /// <summary>
        /// Runs the walk directly, without the workspace lock, dependency check, game UI
        /// preparation or merge cleanup that UndoCheckout performs.
        /// </summary>
        public void UndoCiSameDataPaths(
            List<string> uncoCmPaths, UndoCheckoutModifiers flags)
        {
            UndoChanges(uncoCmPaths, null, flags, UncoTreeOperations.Build(mWkInfo));
        }

        /// <summary>
        /// Same game UI preparation as UndoCheckout, followed by the walk with caller-supplied tree
        /// operations.
        /// </summary>
        public void UndoChangesForTesting(
            List<string> uncoCmPaths,
            IList<string> skippedLocksCmPaths,
            UndoCheckoutModifiers flags,
            IUncoTreeOperations uncoTreeOperations)
        {
            if (mDeletedChangeset != null && mTreeHandler.IsGameUIWorkspace(mWkInfo))
            {
                flags |= UndoCheckoutModifiers.HandleDeletedChangesets;
                mDeletedChangeset.FillGameUiHeadTree(mWkInfo);
            }

            UndoChanges(uncoCmPaths, skippedLocksCmPaths, flags, uncoTreeOperations);
        }

        void UndoChanges(
            List<string> uncoCmPaths,
            IList<string> skippedLocksCmPaths,
            UndoCheckoutModifiers flags,
            IUncoTreeOperations uncoTreeOperations)
        {
            // The caller's list is reordered in place, to the reverse of PathHelper's path-match
            // order, before any path is processed.
            uncoCmPaths.Sort(PathHelper.GetPathMatchSorter());
            uncoCmPaths.Reverse();

            WalkInfo walkInfo = new WalkInfo(flags, skippedLocksCmPaths);

            // One transaction covers the whole walk; the workspace reader lock is taken inside it
            // and released before the commit.
            mTrManager.CreateWorkspaceTransaction(mWkInfo, LockingOperationType.Undo);

            try
            {
                uncoTreeOperations.AcquireWkReaderLock();
                try
                {
                    foreach (string uncoCmPath in uncoCmPaths)
                    {
                        UndoCheckoutCmdImpl.mLog.InfoFormat("Going to unco the item: {0}", uncoCmPath);
                        UndoCheckout(uncoCmPath, walkInfo, uncoTreeOperations);
                    }

                    // The first flush writes the files queued by the walk, before the parked moves
                    // are resolved; the second flush writes whatever SolvePendingMoves and the
                    // unloading queued.
                    mDownloader.DownloadPending();

                    SolvePendingMoves(walkInfo, uncoTreeOperations);
                    // Paths whose revision could not be found in an existing changeset are
                    // unloaded once all moves are settled.
                    UnloadItems(mWkInfo, mMissingRevisionsPathsToUnloadFromWk, mOpHandler);
                    
                    mDownloader.DownloadPending();

                    // Unlocking is the last step, after every file is back in place.
                    UnlockItems(mWkInfo, walkInfo.UnlockInfo.Values, mOpHandler);
                }
                finally
                {
                    uncoTreeOperations.RelaseWkReaderLock();
                }

                mTrManager.CommitWorkspaceTransaction(mWkInfo);
            }
            catch
            {
                // Any failure first moves parked items back to their original paths, then rolls
                // the transaction back and rethrows.
                RevertPendingMoves(walkInfo);
                mTrManager.RollbackWorkspaceTransaction(mWkInfo);
                throw;
            }
        }

        /// <summary>
        /// Moves each parked item from its temporary path back to its original destination path.
        /// Nothing happens with KeepLocalChanges, because the disk was never moved in that mode.
        /// Errors are logged per entry, so one failed move does not stop the rest or the rollback.
        /// </summary>
        void RevertPendingMoves(WalkInfo walkInfo)
        {
            if (walkInfo == null ||
                IsFlagEnabled(walkInfo.Flags, UndoCheckoutModifiers.KeepLocalChanges))
                return;

            foreach (KeyValuePair<string, string> tempAndSrcPath in walkInfo.PendingMoveOriginalPaths)
            {
                string srcWorkspacePath = WorkspacePath.GetWorkspacePathFromCmPath(
                     mWkInfo.ClientPath, tempAndSrcPath.Key, 
                    PathHelper.GetDirectorySeparatorChar(tempAndSrcPath.Key));

                string srcPath = tempAndSrcPath.Value;

                try
                {
                    MoveOnDisk(srcWorkspacePath, srcPath);
                }
                catch (Exception ex)
                {
                    UndoCheckoutCmdImpl.mLog.WarnFormat(
                        "Exception cleaning up temporary file {0}: {1}",
                        srcWorkspacePath, ex.Message);
                }
            }
        }

        /// <summary>
        /// True only when every bit of flag is set. Example: flags Recurse|Silent with flag Recurse
        /// gives true; with Recurse|KeepLocalChanges it gives false.
        /// </summary>
        public static bool IsFlagEnabled(
            UndoCheckoutModifiers flags, UndoCheckoutModifiers flag)
        {
            return (flags & flag) == flag;
        }

        /// <summary>
        /// Computes the workspace configuration and returns false for working-mode codes "SH" and
        /// "LB"; every other code allows the update.
        /// </summary>
        public static bool IsAllowedUpdateOnDeletedObject(
            WorkspaceInfo wkInfo,
            bool bIsMachineReadable)
        {
            var config = new WorkspaceConfigurationCalculator();
            config.Calculate(wkInfo, bIsMachineReadable);

            if (config.GetWorkingModeCode().Equals("SH"))
                return false;

            if (config.GetWorkingModeCode().Equals("LB"))
                return false;

            return true;
        }

        /// <summary>
        /// Unloads each recorded path from the workspace tree; does nothing when the list is empty.
        /// </summary>
        static void UnloadItems(
            WorkspaceInfo wkInfo,
            List<string> missingRevisionsPathsToUnloadFromWk,
            IOperationsHandler opHandler)
        {
            if (missingRevisionsPathsToUnloadFromWk.Count == 0)
                return;

            foreach (string missingRevisionsPath in missingRevisionsPathsToUnloadFromWk)
                opHandler.OpUnloadItem(wkInfo, missingRevisionsPath);
        }

        /// <summary>
        /// Issues one unlock call per mount with its collected paths and revisions; mounts without
        /// paths are skipped.
        /// </summary>
        static void UnlockItems(
            WorkspaceInfo wkInfo,
            ICollection<MountUnlockInfo> unlockInfos,
            IOperationsHandler opHandler)
        {
            foreach (MountUnlockInfo unlockInfo in unlockInfos)
            {
                if (unlockInfo.Paths.Count == 0)
                    continue;

                opHandler.UnLockMountItems(
                    wkInfo, unlockInfo.Mount, unlockInfo.Paths, unlockInfo.RevInfos);
            }
        }

        /// <summary>
        /// Retries the parked moves. A move whose source parent is still moved away or deleted is
        /// sent to the back of the queue, so it is retried after the others have had their chance
        /// to free that parent.
        /// </summary>
        void SolvePendingMoves(WalkInfo walkInfo, IUncoTreeOperations uncoTreeOperations)
        {
            if (walkInfo.PendingMoves.Count == 0)
                return;

            TreeChangedNode chgRoot = uncoTreeOperations.GetInternalChgRoot();
            Queue pendingMoves = GetPendingMovesChg(chgRoot, walkInfo.PendingMoves);

            while (pendingMoves.Count > 0)
            {
                TreeChangedNode mvDst = pendingMoves.Dequeue() as TreeChangedNode;
                if (!IsValidMove(mvDst))
                {
                    pendingMoves.Enqueue(mvDst);
                    continue;
                }

                string mvDstCmPath = GetNodeCmPath(mvDst);

                // Each retry gets a fresh WalkInfo that shares the unlock and parking collections
                // but has KeepLocalChanges cleared, so the disk is moved from the temporary path
                // back to the source.
                WalkInfo newWalkInfo = new WalkInfo(
                    walkInfo.Flags, null);

                newWalkInfo.UnlockInfo = walkInfo.UnlockInfo;
                newWalkInfo.PendingMoves = walkInfo.PendingMoves;
                newWalkInfo.PendingMoveOriginalPaths = walkInfo.PendingMoveOriginalPaths;

                newWalkInfo.Flags = walkInfo.Flags & (~UndoCheckoutModifiers.KeepLocalChanges);

                // The original destination path, when known, is used as the display path, so the
                // message names that path instead of the temporary name.
                string mvSrcPath;
                if (!walkInfo.PendingMoveOriginalPaths.TryGetValue(
                        mvDstCmPath, out mvSrcPath))
                    mvSrcPath = null;

                UndoMoved(mvDstCmPath, mvDst, newWalkInfo, mvSrcPath, uncoTreeOperations);
            } 
        }

        /// <summary>
        /// Maps each temporary cm path to its node in the changes tree, asserting that the root has
        /// children and that every path resolves.
        /// </summary>
        Queue GetPendingMovesChg(
            TreeChangedNode chgRoot,
            IList<string> pendingMoves)
        {
            Queue pendingMovesChg = new Queue();

            CmAssert.AssertTrue(chgRoot.HasChildren);

            foreach (string pendingMvCmPath in pendingMoves)
            {
                TreeChangedNode pendingMoveDstChg = GetPendingMoveDst(
                    chgRoot, pendingMvCmPath);

                CmAssert.AssertIsNotNull(pendingMoveDstChg);

                pendingMovesChg.Enqueue(pendingMoveDstChg);
            }

            return pendingMovesChg;
        }

        TreeChangedNode GetPendingMoveDst(
            TreeChangedNode chgRoot, string pendingMvCmPath)
        {
            return GetChange(pendingMvCmPath, chgRoot);
        }

        /// <summary>
        /// A move can be undone only when the parent of its source is neither a move source nor
        /// deleted.
        /// </summary>
        bool IsValidMove(TreeChangedNode mvDst)
        {
            TreeChangedNode mvSrc = (TreeChangedNode)mvDst.GetMoveReference();

            TreeChangedNode dirNode = mvSrc.Parent;

            if (dirNode.MovedSrc)
                return false;

            if (dirNode.Deleted)
                return false;

            return true;
        }

        /// <summary>
        /// The root path "/" is undone as the root node itself. Any other path is resolved to its
        /// parent node, and every child matching the item name, except move sources, is undone.
        /// Nothing happens when the parent or a match is missing.
        /// </summary>
        void UndoCheckout(
            string cmPath,
            WalkInfo walkInfo,
            IUncoTreeOperations uncoTreeOperations)
        {
            TreeChangedNode chgRoot = uncoTreeOperations.GetInternalChgRoot();

            if (chgRoot == null)
                return;

            if (cmPath == "/")
            {
                UndoChange(cmPath, chgRoot, walkInfo, uncoTreeOperations);
                return;
            }

            TreeChangedNode parent = GetChange(
                WorkspacePath.GetParentDirectory(cmPath), chgRoot);

            string itemName = WorkspacePath.GetItemName(cmPath);

            IList childrenToProcess = GetChildrenToProcess(parent, itemName);

            if (childrenToProcess == null)
                return;

            foreach (TreeChangedNode chg in childrenToProcess)
            {
                UndoChange(cmPath, chg, walkInfo, uncoTreeOperations);
            }
        }

        /// <summary>
        /// Restores a deleted item and everything under it, fetching the tree to restore from the
        /// server, then reports the top path once.
        /// </summary>
        void UndoDeleted(
            string cmPath,
            TreeChangedNode deleted,
            WalkInfo walkInfo,
            IUncoTreeOperations uncoTreeOperations)
        {
            MountPoint mount = GetMountPointForDeleted(deleted);

            // On case-insensitive file systems the item name in the path is replaced by the node's
            // stored name. Example: "/src/readme.TXT" with a deleted node named "README.txt"
            // becomes "/src/README.txt".
            if (PathHelper.IsCaseInsensitiveFs())
                cmPath = FixCmPathCase(cmPath, deleted);

            TreeNode serverTreeNode = mTreeProvider.GetDeletedTree(
                mount.RepSpec,
                deleted,
                cmPath, 
                IsFlagEnabled(walkInfo.Flags, UndoCheckoutModifiers.HandleDeletedChangesets));

            IItemHandler itemHandler = mItemHandlerProvider.GetItemHandler(mount.RepSpec.Server);

            WalkDeleted(cmPath, deleted, serverTreeNode, mount.Id, mount.RepSpec,
                itemHandler, walkInfo.Flags, uncoTreeOperations);

            string wkPath = GetWorkspacePath(mWkInfo.ClientPath, cmPath);

            if (mProgressNotifier != null)
                mProgressNotifier.SetProgressElement(new ProgressEventArgs(wkPath));

            NotifyUndoChange(wkPath, null, walkInfo.Flags);
        }

        static string FixCmPathCase(string cmPath, TreeChangedNode deleted)
        {
            if (WorkspacePath.GetItemName(cmPath) == deleted.Name)
                return cmPath;

            return WorkspacePath.CombineCmPath(
                               WorkspacePath.GetParentDirectory(cmPath), deleted.Name);
        }

        /// <summary>
        /// Restores one node, then recurses over its server children, following xlinks into their
        /// own mounts and skipping children that were moved elsewhere locally. It then recurses
        /// over deleted change children that carry no server node. Server-only children have a null
        /// change node, which skips the tree undo at the end.
        /// </summary>
        void WalkDeleted(
            string cmPath,
            TreeChangedNode deleted,
            TreeNode serverTree,
            MountPointId mountId,
            RepositorySpec repSpec,
            IItemHandler itemHandler,
            UndoCheckoutModifiers flags,
            IUncoTreeOperations uncoTreeOperations)
        {
            RestoreDeletedNode(cmPath, mountId, repSpec, deleted,
                serverTree, itemHandler, flags, uncoTreeOperations);

            if (serverTree != null && serverTree.HasChildren)
            {
                foreach (TreeNode child in serverTree.Children)
                {
                    string childCmPath = WorkspacePath.CombineCmPath(cmPath, child.Name);

                    // Server and change children are matched by item id, not by name.
                    TreeChangedNode childDeleted = GetChildByItemId(deleted, child.ItemId);

                    if (childDeleted != null && childDeleted.MovedSrc)
                        continue;

                    if (!XlinkTreeNode.IsXlinkNode(child))
                    {
                        WalkDeleted(childCmPath,
                            childDeleted, child, mountId, repSpec, itemHandler, flags,
                            uncoTreeOperations);
                        continue;
                    }

                    Xlink xlink = XlinkTreeNode.GetXlink(child);

                    WalkDeleted(childCmPath,
                        childDeleted,
                        child,
                        MountPointId.BuildForXlink(xlink.GUID, mountId),
                        xlink.RepSpec,
                        mItemHandlerProvider.GetItemHandler(xlink.RepSpec.Server),
                        flags,
                        uncoTreeOperations);
                }
            }

            if (deleted == null)
                return;

            if (deleted.HasChildren)
            {
                foreach (TreeChangedNode child in deleted.Children)
                {
                    // Only deleted children are walked here; other changes below a deleted node
                    // are left alone.
                    if (!child.Deleted)
                        continue;

                    string childCmPath = WorkspacePath.CombineCmPath(cmPath, child.Name);

                    // A deleted xlink child starts a new mount built from its xlink, with no
                    // server tree.
                    if (child.Xlinked)
                    {
                        WalkDeleted(
                            childCmPath,
                            child,
                            null,
                            MountPointId.BuildForXlink(child.Xlink.GUID, mountId),
                            child.Xlink.RepSpec,
                            mItemHandlerProvider.GetItemHandler(child.Xlink.RepSpec.Server),
                            flags,
                            uncoTreeOperations);
                        continue;
                    }

                    WalkDeleted(
                        childCmPath,
                        child,
                        null,
                        mountId,
                        repSpec,
                        itemHandler,
                        flags,
                        uncoTreeOperations);
                }
            }

            // Undoing an xlink alters the mount layout, so the cached mount resolver is dropped.
            InvalidateRepositoryResolverIfIsXlink(deleted);

            uncoTreeOperations.UndoChanged(deleted);
        }

        /// <summary>
        /// Restores one node on disk. A node missing from the server tree is rebuilt from the
        /// change node's own revision only when a move source lies below it; otherwise nothing is
        /// restored for it. Directories are created and their tree node is written here, while
        /// files go through RestoreDeletedFile.
        /// </summary>
        void RestoreDeletedNode(
            string cmPath,
            MountPointId mountId,
            RepositorySpec repSpec,
            TreeChangedNode deleted,
            TreeNode serverNode,
            IItemHandler itemHandler,
            UndoCheckoutModifiers flags,
            IUncoTreeOperations uncoTreeOperations)
        {
            if (serverNode == null)
            {
                if (!ContainsMovedSource(deleted))
                    return;

                 serverNode = new TreeNode(
                                    deleted.Name, deleted.RevInfo, deleted.ItemFSProtection);

                 if (deleted.Xlinked)
                     serverNode = new XlinkTreeNode(serverNode,
                                     deleted.ClientXLink);
            }

            // A node already present in the workspace tree is skipped, which stops double restores
            // when a child is reached through both the server and the change children.
            if (IsAlreadyRestored(cmPath, uncoTreeOperations))
                return;

            string wkPath = GetWorkspacePath(mWkInfo.ClientPath, cmPath);

            if (serverNode.RevInfo.Type == EnumRevisionType.enDirectory)
            {
                RestoreDirectory(wkPath, serverNode.ItemFSProtection, flags);
                UpdateDeletedWorkspaceRevision(repSpec, wkPath, deleted, serverNode);
                return;
            }

            RestoreDeletedFile(
                wkPath, itemHandler, mountId, repSpec,
                serverNode.RevInfo, serverNode.ItemFSProtection, flags);
        }

        /// <summary>
        /// Breadth-first search for any move source anywhere under the node; a null or childless
        /// node gives false.
        /// </summary>
        static bool ContainsMovedSource(TreeChangedNode deleted)
        {
            if (deleted == null || !deleted.HasChildren)
                return false;

            Queue<TreeChangedNode> pendingChildren = new Queue<TreeChangedNode>();
            pendingChildren.Enqueue(deleted);

            while (pendingChildren.Count > 0)
            {
                TreeChangedNode chg = pendingChildren.Dequeue();

                foreach (TreeChangedNode child in chg.Children)
                {
                    if (child.MovedSrc)
                        return true;

                    if (!child.HasChildren)
                        continue;

                    pendingChildren.Enqueue(child);
                }
            }

            return false;
        }

        static bool IsAlreadyRestored(
            string cmPath, IUncoTreeOperations uncoTreeOperations)
        {
            return uncoTreeOperations.GetInternalWorkspaceNodeFromCmPath(cmPath) != null;
        }

        /// <summary>
        /// Writes the restored directory's tree node with no local info. The xlink comes from the
        /// server node when it is an xlink, otherwise from the change node when that is xlinked;
        /// everything else becomes a standard node.
        /// </summary>
        void UpdateDeletedWorkspaceRevision(
            RepositorySpec repSpec,
            string wkPath,
            TreeChangedNode deleted,
            TreeNode serverTree)
        {
            if (XlinkTreeNode.IsXlinkNode(serverTree))
            {
                ClientXlink clientXlink = XlinkResolver.Get().ConvertXlinkToClientXlink(
                    ((XlinkTreeNode)serverTree).Xlink, repSpec);

                mTreeHandler.UpdateNode(mWkInfo, WorkspaceNodeBuilder.CreateXlinkNode(
                    repSpec, serverTree.RevInfo, null, wkPath,
                    serverTree.ItemFSProtection, clientXlink));

                return;
            }

            if (deleted != null)
            {
                if (deleted.Xlinked)
                {
                    mTreeHandler.UpdateNode(mWkInfo, WorkspaceNodeBuilder.CreateXlinkNode(
                        repSpec, serverTree.RevInfo, null, wkPath,
                        serverTree.ItemFSProtection, deleted.ClientXLink));
                    return;
                }
            }

            mTreeHandler.UpdateNode(
                mWkInfo, WorkspaceNodeBuilder.CreateStandardNode(
                    repSpec, serverTree.RevInfo, null, wkPath,
                    serverTree.ItemFSProtection));
        }

        /// <summary>
        /// Returns the first direct child with the given item id, or null when there is no node or
        /// no children.
        /// </summary>
        TreeChangedNode GetChildByItemId(TreeChangedNode deleted, object itemId)
        {
            if (deleted == null || !deleted.HasChildren)
                return null;

            foreach (TreeChangedNode child in deleted.Children)
            {
                if (child.ItemId.Equals(itemId))
                    return child;
            }

            return null;
        }

        /// <summary>
        /// Restores one file. A revision from a deleted changeset is swapped for the recorded head
        /// revision, and the restore is dropped when there is none. A head revision from an
        /// incoming-changes conflict then takes precedence. The remaining steps depend on whether a
        /// file is on disk and on KeepLocalChanges.
        /// </summary>
        void RestoreDeletedFile(
            string path,
            IItemHandler itemHandler,
            MountPointId mountId,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            int fsProtection,
            UndoCheckoutModifiers flags)
        {
            if (IsDeletedChangesetRevision(mountId, repSpec, revInfo, flags))
            {
                revInfo = mDeletedChangeset.GetRevisionToDownload(
                    mountId, repSpec, revInfo.ItemId);

                if (revInfo == null)
                    return; 
            }

            RevisionInfo headRevInfo;
            bool gotHeadRevInfo = 
                mIncomingChangesFileConflict.TryGetHeadRevisionForItem(
                    mountId, revInfo.ItemId, out headRevInfo);

            if (gotHeadRevInfo)
                revInfo = headRevInfo;

            if (!mDiskHandler.FileExists(path))
            {
                // KeepLocalChanges leaves the disk alone and only records the revision in the
                // tree, with local info copied from the revision.
                if (IsFlagEnabled(flags, UndoCheckoutModifiers.KeepLocalChanges))
                {
                    mTreeHandler.UpdateNode(mWkInfo, WorkspaceNodeBuilder.CreateNode(
                        repSpec, revInfo, BuildFileLocalInfoFromRevision(revInfo), path, fsProtection));
                    return;
                }

                // A directory occupying the file's path is marked private before the download.
                if (mDiskHandler.DirectoryExists(path))
                    mDiskHandler.MarkAsPrivate(path);

                mDownloader.Download(
                    itemHandler, repSpec, revInfo,
                    mountId, fsProtection, path,
                    false, gotHeadRevInfo);
                return;
            }

            // An existing file whose content can be kept as the revision is preserved, and no
            // download happens.
            if (UncoFilePreserver.TryPreservePrivateFileContent(
                  mWkInfo, repSpec, path, revInfo, fsProtection,
                  mReadOnlySetter, mTreeHandler, mDiskHandler))
            {
                return;
            }

            if (IsFlagEnabled(flags, UndoCheckoutModifiers.KeepLocalChanges))
            {
                mTreeHandler.UpdateNode(mWkInfo, WorkspaceNodeBuilder.CreateNode(
                    repSpec, revInfo, BuildFileLocalInfoFromRevision(revInfo), path, fsProtection));
                return;
            }

            // The existing file is marked private, and the download is queued as if no file were
            // on disk.
            mDiskHandler.MarkAsPrivate(path);
            mDownloader.Download(
                itemHandler, repSpec, revInfo,
                mountId, fsProtection, path,
                false, gotHeadRevInfo);
        }

        /// <summary>
        /// Builds local info from the revision's timestamp, size and hash, so the tree entry
        /// describes the revision itself.
        /// </summary>
        static FileLocalInfo BuildFileLocalInfoFromRevision(RevisionInfo revInfo)
        {
            return new FileLocalInfo (revInfo.UtcTimeStamp, revInfo.Size, revInfo.Hash);
        }

        /// <summary>
        /// All three conditions must hold; the last one may query the server once per changeset
        /// through the cache.
        /// </summary>
        bool IsDeletedChangesetRevision(
            MountPointId mountId, 
            RepositorySpec repSpec, 
            RevisionInfo revInfo,
            UndoCheckoutModifiers flags)
        {
            return mDeletedChangeset != null &&
                   IsFlagEnabled(flags, UndoCheckoutModifiers.HandleDeletedChangesets) && 
                   mDeletedChangeset.IsDeletedChangeset(repSpec, revInfo.Changeset);
        }

        /// <summary>
        /// Recreates a directory and applies its file-system protection. KeepLocalChanges leaves
        /// the disk untouched, and an existing directory only gets its protection reset.
        /// </summary>
        void RestoreDirectory(
            string path,
            int fsProtection,
            UndoCheckoutModifiers flags)
        {
            if (IsFlagEnabled(flags, UndoCheckoutModifiers.KeepLocalChanges))
                return;

            if (mDiskHandler.DirectoryExists(path))
            {
                mDiskHandler.SetItemFsProtection(path, true, fsProtection, true);
                return;
            }

            if (mDiskHandler.FileExists(path))
                mDiskHandler.MarkAsPrivate(path); // Mark the file so watcher doesn't detect changes

            mDiskHandler.CreateDirectory(path);
            mDiskHandler.SetItemFsProtection(path, true, fsProtection, true);
        }

        /// <summary>
        /// Dispatch order matters: deleted and added nodes return before the unlock check, so
        /// neither is unlocked; for the remaining nodes the unlock is recorded before the status
        /// branch runs. A node matching none of the branches only gets the unlock check.
        /// </summary>
        void UndoChange(
            string cmPath,
            TreeChangedNode chg,
            WalkInfo walkInfo,
            IUncoTreeOperations uncoTreeOperations)
        {
            if (chg.Deleted)
            {
                UndoDeleted(cmPath, chg, walkInfo, uncoTreeOperations);
                return;
            }

            if (chg.Added)
            {
                UndoAdded(cmPath, chg, walkInfo, uncoTreeOperations);
                return;
            }

            if (IsUnlockNeeded(cmPath, chg, walkInfo))
            {
                AddChgToUnlock(cmPath, chg, walkInfo);
            }

            if (chg.Normal)
            {
                UndoCheckout(cmPath, chg, walkInfo, uncoTreeOperations);
                return;
            }

            if (chg.Copied)
            {
                UndoCopied(cmPath, chg, walkInfo, uncoTreeOperations);
                return;
            }

            if (chg.MovedDst)
            {
                UndoMoved(cmPath, chg, walkInfo, null, uncoTreeOperations);
            }
        }

        /// <summary>
        /// Groups unlock requests by mount; the path is stored as a workspace path with the
        /// platform separator, alongside the node's revision.
        /// </summary>
        void AddChgToUnlock(
            string cmPath, TreeChangedNode chg, WalkInfo walkInfo)
        {
            MountPointWithPath mount = GetMountPoint(cmPath);

            MountUnlockInfo unlockMngInfo;

            if (!walkInfo.UnlockInfo.TryGetValue(mount, out unlockMngInfo))
            {
                unlockMngInfo = new MountUnlockInfo(mount);
                walkInfo.UnlockInfo.Add(mount, unlockMngInfo);
            }

            unlockMngInfo.Paths.Add(WorkspacePath.GetWorkspacePathFromCmPath(
                mWkInfo.ClientPath, cmPath, System.IO.Path.DirectorySeparatorChar));
            unlockMngInfo.RevInfos.Add(chg.RevInfo);
        }

        /// <summary>
        /// Only checked-out files that are not added and not listed in the skipped locks need an
        /// unlock. Example: a checked-out file whose path was passed as skipped is kept locked.
        /// </summary>
        static bool IsUnlockNeeded(
            string cmPath, TreeChangedNode chg, WalkInfo walkInfo)
        {
            return chg.CheckedOut
                && !chg.Added
                && !chg.IsDirectory()
                && !PathHelper.Contains(walkInfo.SkippedLockCmPaths, cmPath);
        }

        /// <summary>
        /// Children are undone first, and for directories the queued downloads are flushed before
        /// the directory itself moves. When the original slot is not free, the move is parked
        /// instead.
        /// </summary>
        void UndoMoved(
            string cmPath,
            TreeChangedNode chg,
            WalkInfo walkInfo,
            string displayPath,
            IUncoTreeOperations uncoTreeOperations)
        {
            ProcessChildren(chg, cmPath, walkInfo, uncoTreeOperations);

            if (chg.IsDirectory())
                mDownloader.DownloadPending();

            TreeChangedNode chgSrc = (TreeChangedNode)chg.GetMoveReference();
            CmAssert.AssertIsNotNull(chgSrc);

            string dstPath = GetWorkspacePath(mWkInfo.ClientPath, cmPath);

            if (!IsSourceAvailable(chgSrc))
            {
                LeftMoveAsPending(dstPath, chg, walkInfo);
                return;
            }

            string srcPath = GetNodeWorkspacePath(mWkInfo.ClientPath, chgSrc);

            UndoMoveOnDisk(cmPath, chg, dstPath, srcPath, walkInfo.Flags);
            DoUndoChangeWithDisplayPath(
                dstPath, chg, walkInfo.Flags, displayPath, uncoTreeOperations);
        }

        /// <summary>
        /// KeepLocalChanges leaves the disk as it is; otherwise the file or directory variant runs.
        /// </summary>
        void UndoMoveOnDisk(
            string cmPath,
            TreeChangedNode chg,
            string dstPath,
            string srcPath,
            UndoCheckoutModifiers flags)
        {
            if (IsFlagEnabled(flags, UndoCheckoutModifiers.KeepLocalChanges))
                return;

            if (chg.RevInfo.Type == EnumRevisionType.enDirectory)
            {
                UndoDirMoveOnDisk(dstPath, srcPath);
                return;
            }

            UndoFileMoveOnDisk(cmPath, chg, dstPath, srcPath, flags);
        }

        /// <summary>
        /// Moves a file back from its destination to its source and makes sure the source holds the
        /// right revision. A symlink at the destination counts as present.
        /// </summary>
        void UndoFileMoveOnDisk(
            string cmPath,
            TreeChangedNode chg,
            string dstPath,
            string srcPath,
            UndoCheckoutModifiers flags)
        {
            bool isDstOnDisk = mDiskHandler.FileExists(dstPath)
                || Codice.Client.Common.Platform.IsSymlink(dstPath);

            if (!srcPath.Equals(dstPath))
            {
                // Anything already at the source path is marked private before the file is moved
                // onto it.
                if (mDiskHandler.FileExists(srcPath) || mDiskHandler.DirectoryExists(srcPath))
                    mDiskHandler.MarkAsPrivate(srcPath);

                if (isDstOnDisk)
                    MoveOnDisk(dstPath, srcPath);
            }

            RevisionInfo revInfo = GetRevisionToDownloadForMoved(chg);
            int fsProtection = GetItemFsProtectionToRestore(chg);

            // A download is needed unless the destination was on disk, is not replaced and the
            // revision to restore is the node's own. Example: present, not replaced, same revision
            // id → falls through; a file that is not checked out is then finished.
            if (!(isDstOnDisk && !chg.Replaced) || !(revInfo.Id == chg.RevInfo.Id))
            {
                DownloadFileRevision(
                    cmPath, GetMountPoint(cmPath).Mount,
                    revInfo, fsProtection, srcPath, isDstOnDisk, flags);
                return;
            }

            if (!chg.CheckedOut)
                return;

            // A checked-out file keeps its content when it matches the revision; otherwise the
            // revision is downloaded over it.
            if (UncoFilePreserver.TryPreserveCoSameDataContent(
                    mWkInfo, srcPath, revInfo, fsProtection,
                    mReadOnlySetter, mTreeHandler, mDiskHandler))
            {
                return;
            }

            DownloadFileRevision(
                cmPath, GetMountPoint(cmPath).Mount,
                revInfo, fsProtection, srcPath, true, flags);
        }

        /// <summary>
        /// Moves a directory back to its source. Nothing is done when the source already exists at
        /// the same path; otherwise whatever occupies the source is marked private, and the
        /// destination is moved back or, if it is missing, an empty source directory is created.
        /// </summary>
        void UndoDirMoveOnDisk(string dstPath, string srcPath)
        {
            bool isSrcOnDisk = mDiskHandler.DirectoryExists(srcPath);
            if (isSrcOnDisk)
            {
                if (srcPath.Equals(dstPath))
                {
                    //there is nothing todo
                    return;
                }
                mDiskHandler.MarkAsPrivate(srcPath);
            }

            if (!isSrcOnDisk && mDiskHandler.FileExists(srcPath))
            {
                //File and directory may have the same path when case sensitive
                mDiskHandler.MarkAsPrivate(srcPath);
            }

            if (mDiskHandler.DirectoryExists(dstPath))
                MoveOnDisk(dstPath, srcPath);
            else
                mDiskHandler.CreateDirectory(srcPath);
        }

        /// <summary>
        /// A replaced destination restores the replaced revision; otherwise the move source's
        /// revision is restored.
        /// </summary>
        RevisionInfo GetRevisionToDownloadForMoved(TreeChangedNode dstNode)
        {
            if (dstNode.Replaced)
                return dstNode.ReplacedRevInfo;

            return dstNode.GetMoveReference().RevInfo;
        }

        /// <summary>
        /// Parks a move whose source slot is occupied by renaming it in the tree to a GUID name at
        /// its mount root, and records the temporary cm path with its original destination for
        /// retry or revert. The disk item is moved as well, unless KeepLocalChanges is set or
        /// nothing is on disk.
        /// </summary>
        void LeftMoveAsPending(string dstPath, TreeChangedNode chg, WalkInfo walkInfo)
        {
            string tempGuid = Guid.NewGuid().ToString();

            string tempFullPath =
                WorkspacePath.ConcatWorkspacePath(GetRepositoryRootPath(dstPath), tempGuid);

            mOpHandler.OpMove(mWkInfo, dstPath, tempFullPath, OpMoveOptions.SkipUnderModifiableXlinkCheck);

            string tempCmPath = WorkspacePath.ClientToCM(tempFullPath, mWkInfo.ClientPath);

            walkInfo.PendingMoves.Add(tempCmPath);
            walkInfo.PendingMoveOriginalPaths[tempCmPath] = dstPath;

            if (IsFlagEnabled(walkInfo.Flags, UndoCheckoutModifiers.KeepLocalChanges))
                return;

            bool isOnDisk = chg.RevInfo.Type == EnumRevisionType.enDirectory ?
                    mDiskHandler.DirectoryExists(dstPath) :
                    mDiskHandler.FileExists(dstPath);

            if (!isOnDisk)
                return;

            MoveOnDisk(dstPath, tempFullPath);
        }

        string GetRepositoryRootPath(string path)
        {
            return mTreeHandler.GetMountPointRootPathFromPath(mWkInfo, path);
        }

        /// <summary>
        /// The source slot is free only when its parent is not deleted and no other live child has
        /// the same name. Example: a.txt moved away and a new a.txt added in its place makes the
        /// source unavailable.
        /// </summary>
        bool IsSourceAvailable(TreeChangedNode srcChg)
        {
            TreeChangedNode dirNode = srcChg.Parent;

            if (dirNode.Deleted)
                return false;

            foreach (TreeChangedNode child in dirNode.Children)
            {
                if (child.MovedSrc || child.Deleted)
                    continue;

                if (PathHelper.IsSameName(child.Name, srcChg.Name))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Undoes children first, then restores the node on disk. A normal, not checked-out
        /// container whose children were processed gets no tree undo or message of its own.
        /// </summary>
        void UndoCheckout(
            string cmPath, 
            TreeChangedNode chg,
            WalkInfo walkInfo,
            IUncoTreeOperations uncoTreeOperations)
        {
            bool processChildren = ProcessChildren(chg, cmPath, walkInfo, uncoTreeOperations);

            string wkPath = GetWorkspacePath(mWkInfo.ClientPath, cmPath);

            UndoCheckoutOnDisk(cmPath, chg, wkPath, walkInfo.Flags);
            if (processChildren && chg.Normal && !chg.CheckedOut)
                return;

            DoUndoChange(wkPath, chg, walkInfo.Flags, uncoTreeOperations);
        }

        /// <summary>
        /// A leaf, or a subtree that is added throughout, is undone in one call. A mixed subtree
        /// has its children processed first, which happens only with Recurse.
        /// </summary>
        void UndoAdded(
            string cmPath, 
            TreeChangedNode added,
            WalkInfo walkInfo,
            IUncoTreeOperations uncoTreeOperations)
        {
            string wkPath = GetWorkspacePath(mWkInfo.ClientPath, cmPath);

            if (!added.HasChildren || IsAddedStructure(added))
            {
                DoUndoChange(wkPath, added, walkInfo.Flags, uncoTreeOperations);
                return;
            }

            ProcessChildren(added, cmPath, walkInfo, uncoTreeOperations);
            DoUndoChange(wkPath, added, walkInfo.Flags, uncoTreeOperations);
        }

        /// <summary>
        /// True only when the node and every descendant are added.
        /// </summary>
        bool IsAddedStructure(TreeChangedNode chg)
        {
            if (!chg.Added)
                return false;

            if (!chg.HasChildren)
                return true;

            foreach (TreeChangedNode child in chg.Children)
            {
                if (!IsAddedStructure(child))
                    return false;
            }

            return true;
        }

        void UndoCopied(
            string cmPath, 
            TreeChangedNode chg,
            WalkInfo walkInfo,
            IUncoTreeOperations uncoTreeOperations)
        {
            if (chg.IsDirectory())
            {
                UndoCopiedDirectory(cmPath, chg, walkInfo, uncoTreeOperations);
                return;
            }

            UndoCopiedFile(cmPath, chg, walkInfo, uncoTreeOperations);
        }

        /// <summary>
        /// A copy that replaced nothing is deleted from disk (kept with KeepLocalChanges) and
        /// undone. A replacing copy is undone in the tree first; then the replaced revision is
        /// downloaded or, with KeepLocalChanges, preserved or recorded without any disk change.
        /// </summary>
        void UndoCopiedFile(
            string cmPath, 
            TreeChangedNode chg,
            WalkInfo walkInfo,
            IUncoTreeOperations uncoTreeOperations)
        {
            string wkPath = GetWorkspacePath(mWkInfo.ClientPath, cmPath);

            if (!chg.Replaced)
            {
                if (!IsFlagEnabled(walkInfo.Flags, UndoCheckoutModifiers.KeepLocalChanges))
                    mDiskHandler.DeleteFile(wkPath);

                DoUndoChange(wkPath, chg, walkInfo.Flags, uncoTreeOperations);
                return;
            }

            MountPoint mount = GetMountPoint(cmPath).Mount;
            RevisionInfo revInfo = chg.ReplacedRevInfo;
            int fsProtection = GetItemFsProtectionToRestore(chg);

            DoUndoChange(wkPath, chg, walkInfo.Flags, uncoTreeOperations);
            if (!IsFlagEnabled(walkInfo.Flags, UndoCheckoutModifiers.KeepLocalChanges))
            {
                DownloadFileRevision(
                    cmPath, mount, revInfo, fsProtection, wkPath,
                    mDiskHandler.FileExists(wkPath), walkInfo.Flags);
                return;
            }

            if (UncoFilePreserver.TryPreservePrivateFileContent(
                  mWkInfo, mount.RepSpec, wkPath, revInfo, fsProtection,
                  mReadOnlySetter, mTreeHandler, mDiskHandler))
            {
                return;
            }

            mTreeHandler.UpdateNode(mWkInfo, WorkspaceNodeBuilder.CreateNode(
                mount.RepSpec, revInfo, BuildFileLocalInfoFromRevision(revInfo), wkPath, fsProtection));
        }

        /// <summary>
        /// Removes the copied structure and, when the copy replaced a directory, rebuilds that
        /// directory from its server tree.
        /// </summary>
        void UndoCopiedDirectory(
            string cmPath,
            TreeChangedNode chg,
            WalkInfo walkInfo,
            IUncoTreeOperations uncoTreeOperations)
        {
            RevisionInfo replacedRevInfo = chg.ReplacedRevInfo;

            if (replacedRevInfo != null)
            {
                // Downloading pending files must be done prior to undo structure deletion
                // since xlinked nodes are not able to access the original tree structure
                mDownloader.DownloadPending();
            }

            UndoCopiedStructure(cmPath, chg, walkInfo, uncoTreeOperations);

            if (replacedRevInfo == null)
                return;

            RestoreReplacedStructure(cmPath,
                replacedRevInfo, GetItemFsProtectionToRestore(chg), walkInfo, uncoTreeOperations);
        }

        /// <summary>
        /// Restores a checked-out item on disk. Directories only get their protection restored;
        /// files that are not checked out need nothing; missing files are downloaded unless
        /// KeepLocalChanges is set; present files are preserved when their data matches, and
        /// downloaded over otherwise.
        /// </summary>
        void UndoCheckoutOnDisk(
            string cmPath,
            TreeChangedNode chg,
            string path,
            UndoCheckoutModifiers flags)
        {
            int fsProtection = GetItemFsProtectionToRestore(chg);
            if (chg.RevInfo.Type == EnumRevisionType.enDirectory)
            {
                RestoreDirectory(path, fsProtection, flags);
                return;
            }

            if (!chg.CheckedOut)
                return;

            if (!mDiskHandler.FileExists(path))
            {
                if (IsFlagEnabled(flags, UndoCheckoutModifiers.KeepLocalChanges))
                    return;

                DownloadFileRevision(
                    cmPath, GetMountPoint(cmPath).Mount,
                    chg.RevInfo, fsProtection, path, false, flags);
                return;
            }

            if (UncoFilePreserver.TryPreserveCoSameDataContent(
                    mWkInfo, path, chg.RevInfo, fsProtection,
                    mReadOnlySetter, mTreeHandler, mDiskHandler))
            {
                return;
            }

            if (IsFlagEnabled(flags, UndoCheckoutModifiers.KeepLocalChanges))
                return;

            DownloadFileRevision(
                cmPath, GetMountPoint(cmPath).Mount,
                chg.RevInfo, fsProtection, path, true, flags);
        }

        /// <summary>
        /// Queues the download of one file revision, substituting a head revision for one from a
        /// deleted changeset. When no substitute exists, the file is deleted if present and its
        /// path is recorded for unloading at the end of UndoChanges. An incoming-conflict head
        /// revision wins over both.
        /// </summary>
        void DownloadFileRevision(
            string cmPath,
            MountPoint mount,
            RevisionInfo revInfo,
            int fsProtection,
            string path,
            bool bIsOnDisk,
            UndoCheckoutModifiers flags)
        {
            if (IsDeletedChangesetRevision(mount.Id, mount.RepSpec, revInfo, flags))
            {
                revInfo = mDeletedChangeset.GetRevisionToDownload(
                    mount.Id, mount.RepSpec, revInfo.ItemId);

                if (revInfo == null)
                {
                    if (bIsOnDisk)
                        mDiskHandler.DeleteFile(path);

                    mMissingRevisionsPathsToUnloadFromWk.Add(path);
                    return;
                }
            }

            RevisionInfo headRevInfo;
            bool gotHeadRevInfo =
                mIncomingChangesFileConflict.TryGetHeadRevisionForItem(
                    mount.Id, revInfo.ItemId, out headRevInfo);

            if (gotHeadRevInfo)
                revInfo = headRevInfo;

            IItemHandler itemHandler = mItemHandlerProvider.GetItemHandler(mount.RepSpec.Server);

            mDownloader.Download(
                itemHandler, mount.RepSpec, revInfo, 
                mount.Id, fsProtection, path, bIsOnDisk, gotHeadRevInfo);
        }

        /// <summary>
        /// Finishes a node: drops the mount cache for xlinks, undoes the node in the tree and
        /// reports the display path, or the workspace path when none is given, plus the source path
        /// for a move destination.
        /// </summary>
        void DoUndoChangeWithDisplayPath(
            string path,
            TreeChangedNode chg,
            UndoCheckoutModifiers flags,
            string displayPath,
            IUncoTreeOperations uncoTreeOperations)
        {
            InvalidateRepositoryResolverIfIsXlink(chg);

            if (mProgressNotifier != null)
                mProgressNotifier.SetProgressElement(new ProgressEventArgs(path));

            string srcPath = null;
            if (chg.Status == Codice.CM.Common.Tree.TreeNodeStatus.MovedDst)
                srcPath = ((TreeChangedNode)chg.GetMoveReference()).GetClientPath(mWkInfo.ClientPath);

            uncoTreeOperations.UndoChanged(chg);
            NotifyUndoChange(displayPath != null ? displayPath : path, srcPath, flags);
        }

        void DoUndoChange(
            string path,
            TreeChangedNode chg,
            UndoCheckoutModifiers flags,
            IUncoTreeOperations uncoTreeOperations)
        {
            DoUndoChangeWithDisplayPath(path, chg, flags, null, uncoTreeOperations);
        }

        /// <summary>
        /// Rebuilds a replaced directory from the server tree of the replaced revision, with the
        /// path taken relative to its mount. This is asserted never to run in game UI workspaces,
        /// and it does nothing when no server tree comes back.
        /// </summary>
        void RestoreReplacedStructure(
            string cmPath,
            RevisionInfo replacedRevInfo,
            int replacedFsProtection,
            WalkInfo walkInfo,
            IUncoTreeOperations uncoTreeOperations)
        {
            MountPointWithPath mount = GetMountPoint(cmPath);
            IItemHandler itemHandler = mItemHandlerProvider.GetItemHandler(mount.RepSpec.Server);

            string wkPath = GetWorkspacePath(mWkInfo.ClientPath, cmPath);

            CmAssert.AssertFalse(
                mTreeHandler.IsGameUIWorkspace(mWkInfo), 
                "Directories cannot be restored from gluon workspaces");

            TreeNode serverTree = mTreeProvider.GetDirectoryServerTree(mount.RepSpec,
                replacedRevInfo,
                replacedFsProtection,
                mount.GetRelativeCmPath(cmPath),
                IsFlagEnabled(walkInfo.Flags, UndoCheckoutModifiers.HandleDeletedChangesets));

            if (serverTree == null)
                return;

            RestoreStructure(
                wkPath, serverTree, mount.Id, mount.RepSpec, itemHandler,
                walkInfo.Flags, uncoTreeOperations);
        }

        /// <summary>
        /// Moved nodes go back through the general dispatch. Otherwise, with Recurse, children are
        /// undone first by iterating a copy, so the walk is unaffected when undoing changes the
        /// node's child list. Then the item is removed from disk, with directories removed only
        /// when empty.
        /// </summary>
        void UndoCopiedStructure(
            string cmPath,
            TreeChangedNode chg,
            WalkInfo walkInfo,
            IUncoTreeOperations uncoTreeOperations)
        {
            if (chg.Moved)
            {
                UndoChange(cmPath, chg, walkInfo, uncoTreeOperations);
                return;
            }

            if (IsFlagEnabled(walkInfo.Flags, UndoCheckoutModifiers.Recurse) &&
                chg.HasChildren)
            {
                List<TreeNode> children = chg.GetChildrenCopy();

                foreach (TreeChangedNode child in children)
                {
                    UndoCopiedStructure(WorkspacePath.CombineCmPath(
                        cmPath, child.Name), child, walkInfo, uncoTreeOperations);
                }
            }

            string wkPath = GetWorkspacePath(mWkInfo.ClientPath, cmPath);

            if ((chg.Normal || chg.Copied) &&
                !IsFlagEnabled(walkInfo.Flags, UndoCheckoutModifiers.KeepLocalChanges))
            {
                if (chg.RevInfo.Type == EnumRevisionType.enDirectory)
                    mDiskHandler.DeleteDirectoryIfEmtpy(wkPath);
                else
                    mDiskHandler.DeleteFile(wkPath);
            }

            if (IsUnlockNeeded(cmPath, chg, walkInfo))
                AddChgToUnlock(cmPath, chg, walkInfo);

            DoUndoChange(wkPath, chg, walkInfo.Flags, uncoTreeOperations);
        }

        /// <summary>
        /// Restores a server subtree recursively: files through RestoreDeletedFile, directories
        /// created with a tree node each. An xlink directory switches the mount id and repository
        /// used for all of its descendants.
        /// </summary>
        void RestoreStructure(
            string path,
            TreeNode serverNode,
            MountPointId mountId,
            RepositorySpec repSpec,
            IItemHandler itemHandler,
            UndoCheckoutModifiers flags,
            IUncoTreeOperations uncoTreeOperations)
        {
            if (serverNode.RevInfo.Type != EnumRevisionType.enDirectory)
            {
                RestoreDeletedFile(
                    path, itemHandler, mountId, repSpec, serverNode.RevInfo, 
                    serverNode.ItemFSProtection, flags);
                return;
            }

            RestoreDirectory(path, serverNode.ItemFSProtection, flags);

            if (XlinkTreeNode.IsXlinkNode(serverNode))
            {
                ClientXlink clientXlink = XlinkResolver.Get().ConvertXlinkToClientXlink(
                    ((XlinkTreeNode)serverNode).Xlink, repSpec);

                mountId = MountPointId.BuildForXlink(
                    clientXlink.GUID, mountId);
                repSpec = clientXlink.RepSpec;

                mTreeHandler.UpdateNode(mWkInfo, WorkspaceNodeBuilder.CreateXlinkNode(
                    repSpec, serverNode.RevInfo, null, path, serverNode.ItemFSProtection,
                    clientXlink));
            }
            else
            {
                mTreeHandler.UpdateNode(mWkInfo, WorkspaceNodeBuilder.CreateStandardNode(
                    repSpec, serverNode.RevInfo, null, path, serverNode.ItemFSProtection));
            }

            if (!serverNode.HasChildren)
                return;

            foreach (TreeNode child in serverNode.Children)
            {
                RestoreStructure(
                    Path.Combine(path, child.Name),
                    child,
                    mountId,
                    repSpec,
                    itemHandler,
                    flags,
                    uncoTreeOperations);
            }
        }

        /// <summary>
        /// Returns true only when Recurse is set and at least one child was processed; UndoCheckout
        /// relies on this to skip the parent's own undo.
        /// </summary>
        bool ProcessChildren(
            TreeChangedNode parentChg,
            string parentCmPath,
            WalkInfo walkInfo,
            IUncoTreeOperations uncoTreeOperations)
        {
            if (!IsFlagEnabled(walkInfo.Flags, UndoCheckoutModifiers.Recurse))
                return false;

            IList childrenToProcess = GetChildrenToProcess(parentChg);
            if (childrenToProcess == null)
                return false;

            foreach (TreeChangedNode chg in childrenToProcess)
            {
                UndoChange(
                    WorkspacePath.CombineCmPath(parentCmPath, chg.Name),
                    chg, walkInfo, uncoTreeOperations);
            }

            return true;
        }

        /// <summary>
        /// Returns the children worth undoing, or null when none are left; move sources are
        /// excluded because their destination handles them.
        /// </summary>
        static List<TreeChangedNode> GetChildrenToProcess(TreeChangedNode parentChg)
        {
            if (!parentChg.HasChildren)
                return null;

            List<TreeChangedNode> childrenToProcess =
                new List<TreeChangedNode>();

            foreach (TreeChangedNode child in parentChg.Children)
            {
                if (child.MovedSrc)
                    continue;

                // blanked out directories with no changes bellow in the tree
                // must be skipped to avoid doing a full unco (walking + computing
                // modified items, etc) for a directory that is not modified at all
                if (child.Normal && child.IsDirectory() && !ContainsRelevantChanges(child))
                    continue;

                childrenToProcess.Add(child);
            }

            if (childrenToProcess.Count == 0)
                return null;

            // Undoing changes which could have been happened because
            // when case-sensitive is initialized, we could have
            // structure like this:
            // [/dir] [DeletedFile]
            // [/DIR]
            // when undoing dir, /dir could be removed
            // so [DeletedFile] related to /dir could be undone
            // even though it should be undone after dir deleted
            if (childrenToProcess.Count > 1)
                childrenToProcess.Sort(new TreeChangedNodeUncoPrecedenceComparer());

            return childrenToProcess;
        }

        /// <summary>
        /// Orders siblings so that non-deleted nodes come before deleted ones, and within each
        /// group nodes with more children come first. Example: x with 3 children and y with 1 gives
        /// -(3.CompareTo(1)) = -1, so x goes first.
        /// </summary>
        class TreeChangedNodeUncoPrecedenceComparer : IComparer<TreeChangedNode>
        {
            public int Compare(TreeChangedNode x, TreeChangedNode y)
            {
                if (ReferenceEquals(x, y))
                    return 0;

                if (x.Deleted == y.Deleted)
                    return -x.ChildrenCount.CompareTo(y.ChildrenCount);

                // different types of changes - give precedence to the non deleted items
                if (x.Deleted)
                    return 1;

                if (y.Deleted)
                    return -1;

                return 0;
            }
        }

        /// <summary>
        /// True when a leaf is reached, or when any non-move-source descendant is not normal, is a
        /// file or is a childless directory. Only a tree made entirely of normal directories that
        /// all have children yields false.
        /// </summary>
        static bool ContainsRelevantChanges(TreeChangedNode chg)
        {
            if (!chg.HasChildren)
                return true;

            Queue<TreeChangedNode> pendingChildren = new Queue<TreeChangedNode>();
            pendingChildren.Enqueue(chg);

            while (pendingChildren.Count > 0)
            {
                TreeChangedNode dequedChg = pendingChildren.Dequeue();

                foreach (TreeChangedNode child in dequedChg.Children)
                {
                    if (child.MovedSrc)
                        continue;

                    if (!child.Normal)
                        return true;

                    if (!child.IsDirectory())
                        return true;

                    if (!child.HasChildren)
                        return true;

                    pendingChildren.Enqueue(child);
                }
            }

            return false;
        }

        /// <summary>
        /// Collects the children that match the name under PathHelper.IsSameName, excluding move
        /// sources, ordered by the precedence comparer when there are several.
        /// </summary>
        static List<TreeChangedNode> GetChildrenToProcess(
            TreeChangedNode parentChg, string name)
        {
            if (parentChg == null || !parentChg.HasChildren)
                return null;

            List<TreeChangedNode> childrenToProcess =
                new List<TreeChangedNode>();

            foreach (TreeChangedNode child in parentChg.Children)
            {
                if (!PathHelper.IsSameName(child.Name, name))
                    continue;

                if (child.MovedSrc)
                    continue;

                childrenToProcess.Add(child);
            }

            if (childrenToProcess.Count == 0)
                return null;

            // Undoing changes which could have been happened because
            // when case-sensitive is initialized, we could have 
            // structure like this:
            // [/dir] [DeletedFile]
            // [/DIR]
            // when undoing dir, /dir could be removed 
            // so [DeletedFile] related to /dir could be undone 
            // even though it should be undone after dir deleted
            if (childrenToProcess.Count > 1)
                childrenToProcess.Sort(new TreeChangedNodeUncoPrecedenceComparer());

            return childrenToProcess;
        }

        /// <summary>
        /// Walks the tree one path segment at a time; the leading "/" gives an empty first segment,
        /// so the loop starts at index 1. Example: "/a/b" splits to ["", "a", "b"] and goes root →
        /// a → b, returning null at the first missing segment.
        /// </summary>
        static TreeChangedNode GetChange(string cmPath, TreeChangedNode chgRoot)
        {
            if (cmPath == "/")
                return chgRoot;

            string[] splittedPath = cmPath.Split('/');

            TreeChangedNode result = chgRoot;

            for (int i = 1; i < splittedPath.Length; ++i)
            {
                result = result.GetChildByName(splittedPath[i]) as TreeChangedNode;

                if (result == null)
                    return null;
            }

            return result;
        }

        /// <summary>
        /// Null stays null and empty stays empty; otherwise paths are resolved for symlinks,
        /// filtered and converted to cm paths on a copy of the list.
        /// </summary>
        public List<string> GetUncoCmPaths(
            IList<string> paths,
            UndoCheckoutModifiers flags)
        {
            if (paths == null)
                return null;

            if (paths.Count == 0)
                return new List<string>();

            List<string> uncoCmPaths = new List<string>(paths);

            ResolvePlatformPaths(uncoCmPaths, flags);
            FilterPaths(uncoCmPaths, flags);

            return ConverToCmPaths(uncoCmPaths);
        }

        /// <summary>
        /// Each path is rewritten through PathResolver, with symlink processing following the
        /// ProcessSymlinks flag, unless SkipResolvePlatformPaths is set.
        /// </summary>
        void ResolvePlatformPaths(List<string> paths, UndoCheckoutModifiers flags)
        {
            if (IsFlagEnabled(flags, UndoCheckoutModifiers.SkipResolvePlatformPaths))
                return;

            PathResolver pathResolver = new PathResolver();
            bool processSymlinks = IsFlagEnabled(flags, UndoCheckoutModifiers.ProcessSymlinks);

            for (int i = 0; i < paths.Count; ++i)
            {
                mLog.DebugFormat("GetUncoCmPaths - Going to resolve the path: {0}", paths[i]);
                paths[i] = pathResolver.GetPathWithSymlink(paths[i], processSymlinks);
            }
        }

        /// <summary>
        /// With Recurse, the command-line filtering is applied; otherwise only duplicates are
        /// removed.
        /// </summary>
        void FilterPaths(List<string> uncoPaths, UndoCheckoutModifiers flags)
        {
            if (IsFlagEnabled(flags, UndoCheckoutModifiers.Recurse))
            {
                CommandLinePaths.FilterPaths(uncoPaths);
                return;
            }

            FilterDuplicatePaths(uncoPaths);
        }

        /// <summary>
        /// Sorts the list, then removes each run of same-path neighbours after its first element.
        /// Example: ["/b", "/a", "/b"] ends as the two paths "/a" and "/b". A single path is
        /// returned as it is.
        /// </summary>
        void FilterDuplicatePaths(List<string> paths)
        {
            if (paths.Count == 1)
                return;

            paths.Sort(PathHelper.GetPathMatchSorter());

            for (int i = 0; i < (paths.Count - 1); ++i)
            {
                string path1 = paths[i];

                int j = i + 1;
                while ((j < paths.Count) && PathHelper.IsSamePath(paths[j], path1))
                {
                    paths.RemoveAt(j);
                }
            }
        }

        /// <summary>
        /// Converts each client path to a cm path relative to the workspace root, keeping order.
        /// </summary>
        List<string> ConverToCmPaths(IList<string> paths)
        {
            if (paths == null)
                return null;

            List<string> uncoCmPaths = new List<string>();

            foreach (string path in paths)
            {
                uncoCmPaths.Add(WorkspacePath.ClientToCM(path, mWkInfo.ClientPath));
            }

            return uncoCmPaths;
        }

        static string GetNodeWorkspacePath(string wkPath, TreeChangedNode node)
        {
            string cmPath = GetNodeCmPath(node);
            return GetWorkspacePath(wkPath, cmPath);
        }

        static string GetWorkspacePath(string wkPath, string cmPath)
        {
            return WorkspacePath.GetWorkspacePathFromCmPath(wkPath, cmPath, Path.DirectorySeparatorChar);
        }

        static string GetNodeCmPath(TreeChangedNode node)
        {
            return node.GetCmPath();
        }

        /// <summary>
        /// Silent suppresses both the progress tick and the message; the source path is included
        /// only for moves.
        /// </summary>
        void NotifyUndoChange(string path, string srcPath, UndoCheckoutModifiers flags)
        {
            if (IsFlagEnabled(flags, UndoCheckoutModifiers.Silent))
                return;

            if (mProgressNotifier != null)
                mProgressNotifier.NotifyProgress();

            string formattedStr = string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CmdUncheckedOut), path);

            if (srcPath == null)
            {
                NotifyRawMessage(formattedStr, path);
                return;
            }

            NotifyRawMessage(formattedStr, path, srcPath);
        }

        /// <summary>
        /// Wraps any disk move failure in a localized message naming both paths, adding a final
        /// period to the inner message when it lacks one and keeping the original as inner
        /// exception.
        /// </summary>
        void MoveOnDisk(string fromPath, string toPath)
        {
            try
            {
                mDiskHandler.MoveOnDisk(fromPath, toPath);
            }
            catch (System.Exception ex)
            {
                string exceptionMessage = ex.Message + (ex.Message.EndsWith(".") ? string.Empty : ".");
                string formatted = string.Format(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.UndoUnableToMove),
                    fromPath, toPath, exceptionMessage);

                throw new System.Exception(formatted, ex);
            }
        }

        /// <summary>
        /// The resolver is created lazily and is rebuilt after
        /// InvalidateRepositoryResolverIfIsXlink clears it.
        /// </summary>
        MountPointWithPath GetMountPoint(string cmPath)
        {
            if (mMountPointResolver == null)
                mMountPointResolver = mTreeHandler.GetMountPointResolver(mWkInfo);

            return mMountPointResolver.GetMountPointFromPath(cmPath);
        }

        void InvalidateRepositoryResolverIfIsXlink(TreeChangedNode chg)
        {
            if (!chg.Xlinked)
                return;

            mMountPointResolver = null;
        }

        /// <summary>
        /// The replaced protection takes precedence whenever the node flags one.
        /// </summary>
        static int GetItemFsProtectionToRestore(TreeChangedNode chg)
        {
            return chg.IsReplacedFsProtection ? chg.ReplacedFsProtection : chg.ItemFSProtection;
        }

        /// <summary>
        /// Deleted-changeset handling used while restoring; FillGameUiHeadTree must run before
        /// GetRevisionToDownload can return revisions.
        /// </summary>
        public interface IDeletedChangeset
        {
            bool IsDeletedChangeset(RepositorySpec repSpec, long csetId);
            RevisionInfo GetRevisionToDownload(MountPointId mountId, RepositorySpec repSpec, long itemId);
            void FillGameUiHeadTree(WorkspaceInfo wkInfo);
        }

        /// <summary>
        /// Source of head revisions recorded for items in incoming-changes file conflicts.
        /// </summary>
        public interface IIncomingChangesFileConflict
        {
            bool TryGetHeadRevisionForItem(MountPointId mountId, long itemId, out RevisionInfo revInfo);
        }

        readonly IDeletedChangeset mDeletedChangeset;
        readonly IIncomingChangesFileConflict mIncomingChangesFileConflict;

        static readonly ILog mLog = LogManager.GetLogger("UndoCheckout");

        WorkspaceInfo mWkInfo;
        IProgressNotifier mProgressNotifier;
        IDiskHandler mDiskHandler;
        IXlinkResolver mXlinkResolver;

        IRepositorySpecResolver mRepSpecResolver;
        IMountPointResolver mMountPointResolver;
        ReadOnlySetter mReadOnlySetter;
        ICloakedRulesLoader mCloakedRulesLoader;
        IGetWorkspaceXlink mGetWorkspaceXlink;

        /// <summary>
        /// Paths collected by DownloadFileRevision when no revision could be found, unloaded by
        /// UndoChanges after the moves are solved.
        /// </summary>
        readonly List<string> mMissingRevisionsPathsToUnloadFromWk = new List<string>();
        UncoTreeProvider mTreeProvider;

        IWorkspaceTreeHandler mTreeHandler;
        IOperationsHandler mOpHandler;
        ITransactionManager mTrManager;
        IItemHandlerProvider mItemHandlerProvider;
        IUncoFileDownloader mDownloader;

        /// <summary>
        /// Unlock batch for one mount; Paths and RevInfos are filled together, so equal indexes
        /// describe the same item.
        /// </summary>
        class MountUnlockInfo
        {
            internal readonly MountPointWithPath Mount;
            internal readonly List<string> Paths = new List<string>();
            internal readonly List<RevisionInfo> RevInfos = new List<RevisionInfo>();

            internal MountUnlockInfo(MountPointWithPath mount)
            {
                Mount = mount;
            }
        }

        /// <summary>
        /// State shared through one walk: the flags, the parked moves with their original paths,
        /// the unlock batches per mount and the cm paths whose locks are kept.
        /// </summary>
        class WalkInfo
        {
            internal UndoCheckoutModifiers Flags;
            internal IList<string> PendingMoves = new List<string>();

            internal IList<string> SkippedLockCmPaths;
            internal Dictionary<MountPointWithPath, MountUnlockInfo> UnlockInfo;
            internal Dictionary<string, string> PendingMoveOriginalPaths;

            internal WalkInfo(
                UndoCheckoutModifiers flags,
                IList<string> skippedLockCmPaths)
            {
                Flags = flags;
                PendingMoves = new List<string>();
                UnlockInfo = new Dictionary<MountPointWithPath, MountUnlockInfo>();
                // A null skipped list becomes an empty one, so IsUnlockNeeded can always search
                // it.
                SkippedLockCmPaths = skippedLockCmPaths ?? new List<string>();
                PendingMoveOriginalPaths = new Dictionary<string, string>();
            }
        }
    }
}
