/*
 * Reverts a workspace item, and everything below it, to the content it had in another revision of
 * the same item. Revert first checks the request and the pending changes under the path, and
 * returns quietly for cloaked paths. It then loads both revision trees and has
 * RevertInfoCalculator turn their difference into one work list per mount point. With the
 * workspace locked and a main workspace transaction open, RevertMount handles each mount in turn:
 * it locks copied files, deletes removed items, downloads and registers copied items and xlinks,
 * then checks out the locked paths. On failure it releases the locks taken so far and rolls back
 * the transaction, and the finally block releases the workspace lock.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Config;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.BaseCommands.Revert;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class RevertCmdImpl : CmdImpl
    {
        public RevertCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        public void Revert(
            string path,
            WorkspaceInfo wkInfo,
            RevisionInfo wkRevInfo,
            RevisionInfo cmRevInfo,
            string spec)
        {
            // Passing a null RevSpec makes the target tree come from cmRevInfo's item id and
            // changeset.
            Revert(path, wkInfo, wkRevInfo, cmRevInfo, null, spec);
        }

        public void Revert(
            string path,
            WorkspaceInfo wkInfo,
            RevisionInfo wkRevInfo,
            RevisionInfo cmRevInfo,
            RevSpec cmRevSpec,
            string spec)
        {
            // Only items below the workspace root can be reverted, never the root itself.
            if (PathHelper.IsSamePath(path, wkInfo.ClientPath))
                throw new CmException("CANT_REVERT_ROOT_ITEM");

            // Both revisions must belong to the same item; spec is passed into the error only for
            // reporting.
            if (wkRevInfo.ItemId != cmRevInfo.ItemId)
                throw new CmClientException(
                    "CANT_REVERT_TO_DIFFERENT_ITEM", spec);

            // Asking for the revision already loaded is an error, not a no-op.
            if (wkRevInfo.Id == cmRevInfo.Id)
                throw new CmClientException(
                    "REVERT_TO_CURRENT_REV", spec);

            // This runs before any lock is taken, so a path with disallowed pending changes fails
            // without touching the workspace.
            CheckValidWkRev(wkInfo, path);

            // A cloaked path ends the call silently, with no error and no change.
            if (IsCloaked(wkInfo, path))
                return;

            MountPointWithPath mountPoint = GetMountPoint(wkInfo, path);

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get()
                .GetRepInfo(mountPoint.RepSpec);

            // From here on, every exit path passes through the finally block at the end, which
            // releases this lock.
            TransactionManager.Get().LockWorkspace(
                wkInfo, LockingOperationType.Revert);

            try
            {
                TreeNode wkRevTreeNode = GetRevisionTreeNode(repInfo, wkRevInfo);
                // An explicit RevSpec takes priority over cmRevInfo for the target tree; cmRevInfo
                // is still what the item and id checks above compared.
                TreeNode cmRevTreeNode = cmRevSpec != null ?
                    GetRevisionTreeNode(repInfo, cmRevSpec) :
                    GetRevisionTreeNode(repInfo, cmRevInfo);

                // The result lists, for each mount point under path, the items to delete, the
                // items to copy and the xlinks to edit or create.
                List<MountRevertInfo> chilRevertInfos = RevertInfoCalculator.GetRevertInfo(
                    wkInfo.ClientPath, mountPoint, path, wkRevTreeNode, cmRevTreeNode,
                    new FsReader(), new RevertInfoXlinkResolver());

                TransactionManager.Get().CreateMainWorkspaceTransaction(
                    wkInfo, LockingOperationType.Revert);

                try
                {
                    // Collects the paths and revisions locked across all mounts, so a failure in
                    // any mount can unlock everything locked so far.
                    LockCandidates unlockCandidates = new LockCandidates();

                    try
                    {
                        // A single downloader serves every mount; CopyMountItems flushes it with
                        // DownloadPending once per mount.
                        IMergeDownloader downloader =
                            BuildMergeDownloader.ForWorkspace(
                                wkInfo, ReadOnlySetter.CreateForWorkspace(wkInfo), null);

                        foreach (MountRevertInfo mountRevertInfo in chilRevertInfos)
                            RevertMount(wkInfo, mountRevertInfo, unlockCandidates, downloader);

                        // The commit is reached only after every mount has been reverted; any
                        // exception skips it.
                        TransactionManager.Get().CommitMainWorkspaceTransaction(wkInfo);
                    }
                    catch
                    {
                        // Rethrowing lets the outer catch roll back the transaction next, so the
                        // failure order is unlock items, roll back, then unlock the workspace.
                        UnLockItems(wkInfo, unlockCandidates);
                        throw;
                    }
                }
                catch
                {
                    TransactionManager.Get().RollbackMainWorkspaceTransaction(wkInfo);
                    throw;
                }
            }
            finally
            {
                TransactionManager.Get().UnlockWorkspace(wkInfo);
            }
        }

        /// <summary>
        /// Locks are taken before any delete or copy, and the checkout runs last, after the locked
        /// paths have been downloaded and registered by CopyMountItems.
        /// </summary>
        void RevertMount(
            WorkspaceInfo wkInfo,
            MountRevertInfo mountRevertInfo,
            LockCandidates unlockCandidates,
            IMergeDownloader downloader)
        {
            // Only copied files become lock candidates; copied directories are skipped.
            LockCandidates mountLockCandidates = GetLockCandidates(mountRevertInfo);

            // This mount's candidates join the shared unlock list only after the lock call
            // returns, so a lock call that throws adds nothing to it.
            LockItems(wkInfo, mountLockCandidates, unlockCandidates);

            DeleteItems(wkInfo, mountRevertInfo.DeletedItemPaths);

            CopyMountItems(wkInfo, mountRevertInfo, downloader);

            // Checkout & writable the possible invalid xlinks
            CheckoutLockCandidates(wkInfo, mountLockCandidates.Paths, mCmdNotifier);
        }

        /// <summary>
        /// Having no changed node for the path means there are no pending changes, so the revert
        /// may go ahead. A changed leaf is checked on its own. Otherwise the whole changed subtree,
        /// root included, is walked breadth-first. The first invalid node throws ELEMENT_IS_NOT_CI
        /// naming the requested path, not that node's path.
        /// </summary>
        static void CheckValidWkRev(WorkspaceInfo wkInfo, string path)
        {
            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
            TreeChangedNode chgTree = wkTreeHandler.GetChangedNodeForPath(wkInfo, path);

            if (chgTree == null)
                return;

            if (!chgTree.HasChildren)
            {
                if (!IsValidChange(wkInfo, chgTree))
                    throw new CmException("ELEMENT_IS_NOT_CI", path);
                return;
            }

            Queue<TreeChangedNode> toProcess = new Queue<TreeChangedNode>();
            toProcess.Enqueue(chgTree);
            while (toProcess.Count > 0)
            {
                TreeChangedNode node = toProcess.Dequeue();
                if (!IsValidChange(wkInfo, node))
                    throw new CmException("ELEMENT_IS_NOT_CI", path);

                if (!node.HasChildren)
                    continue;

                foreach (TreeChangedNode child in node.Children)
                    toProcess.Enqueue(child);
            }
        }

        /// <summary>
        /// A node passes when it is normal and not checked out, or normal, checked out and with
        /// children. A copied directory also passes. A copied file passes only if it exists on
        /// disk, has a workspace tree entry and is not reported as changed. Every other status
        /// fails. For example, a checked-out file with no children returns false.
        /// </summary>
        static bool IsValidChange(WorkspaceInfo wkInfo, TreeChangedNode chgNode)
        {
            if (chgNode.Normal)
            {
                if (!chgNode.CheckedOut)
                     return true;
                return chgNode.HasChildren;
            }

            if (!chgNode.Copied)
                return false;

            // copied
            if (chgNode.IsDirectory())
                return true;

            string filePath = chgNode.GetClientPath(wkInfo.ClientPath);
                
            // A copied file that is missing from disk counts as an invalid change.
            if (!BaseServices.FileExists(filePath))
                return false;

            WorkspaceTreeNode wkTreeNode =
                CmConnection.Get().GetWorkspaceTreeHandler().
                    GetWorkspaceTree(wkInfo, filePath, false);

            // it does not matter it is in the repo or not as it is copied
            if (wkTreeNode == null)
                return false;

            return !ChangedFileChecker.IsChanged(
                wkTreeNode.LocalInfo, filePath, wkInfo.IsDynamic, true);
        }

        /// <summary>
        /// The cloaked filter is rebuilt from the global config on every call.
        /// </summary>
        static bool IsCloaked(
            WorkspaceInfo wkInfo,
            string path)
        {
            WkCloakedFilesFilter filter = WkCloakedFilesFilter.
                CreateForWorkspace(GlobalConfig.Instance, wkInfo, true);

            if (filter.IsCloaked(path))
                return true;
            return false;
        }

        static MountPointWithPath GetMountPoint(WorkspaceInfo wkInfo, string path)
        {
            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
            return wkTreeHandler.GetMountPointFromPath(wkInfo, path);
        }

        /// <summary>
        /// Targets the tree the item had in the given changeset, taking the item id and changeset
        /// from revInfo.
        /// </summary>
        static TreeNode GetRevisionTreeNode(RepositoryInfo repInfo, RevisionInfo revInfo)
        {
            RevSpec revSpec = new RevSpec();
            revSpec.itemId = revInfo.ItemId;
            revSpec.changesetNumber = revInfo.Changeset;

            return GetRevisionTreeNode(repInfo, revSpec);
        }

        static TreeNode GetRevisionTreeNode(RepositoryInfo repInfo, RevSpec revSpec)
        {
            // The tree is loaded recursively because the revert info is computed over the whole
            // subtree. A null tree means the item is absent from that changeset, and the revert
            // aborts.
            TreeNode revTree = RevisionTreeRetriever.GetRevisionTree(
                repInfo.Id,
                revSpec,
                CmConnection.Get().GetItemHandler(repInfo.Server),
                TreeOptions.Recursive);

            if (revTree == null)
                throw new CmException(
                    "ITEM_REVISION_CANT_BE_FOUND_ON_CSET");

            return revTree;
        }

        static void LockItems(
            WorkspaceInfo wkInfo,
            LockCandidates mountLockCandidates,
            LockCandidates unLockCandidates)
        {
            if (mountLockCandidates.Paths.Count == 0)
                return;

            CmConnection.Get().GetOperationsHandler().LockNonCheckedOutItems(
                wkInfo, mountLockCandidates.Paths);

            unLockCandidates.Paths.AddRange(mountLockCandidates.Paths);
            unLockCandidates.Revisions.AddRange(mountLockCandidates.Revisions);
        }

        /// <summary>
        /// Paths and revisions are added in step, so entry i of Paths matches entry i of Revisions
        /// when they are passed to UnLockItems. The node Name is used as the on-disk path.
        /// </summary>
        static LockCandidates GetLockCandidates(MountRevertInfo mountCopiedInfo)
        {
            LockCandidates result = new LockCandidates();

            foreach (WorkspaceTreeNode copiedWkNode in mountCopiedInfo.Copied)
            {
                if (copiedWkNode.RevInfo.Type == EnumRevisionType.enDirectory)
                    continue;

                result.Paths.Add(copiedWkNode.Name);
                result.Revisions.Add(copiedWkNode.RevInfo);
            }

            return result;
        }

        /// <summary>
        /// Deleted items are removed from disk and their parents checked out; an empty list skips
        /// the call.
        /// </summary>
        static void DeleteItems(
            WorkspaceInfo wkInfo,
            List<string> deletedItemPaths)
        {
            if (deletedItemPaths.Count == 0)
                return;

            //we use the RmControlled as we know the files are under version conrol
            RmControlledCmdImpl.DeleteFromWorkspace(
                wkInfo,
                deletedItemPaths,
                DeleteModifiers.DeleteOnDisk | DeleteModifiers.CheckOutParent,
                null);
        }

        /// <summary>
        /// Directories are created if missing and given their protection right away. Files are
        /// queued on the downloader. After the flush, every copied node, directories included, is
        /// registered in one OpCopy call. Read-only xlinks are then edited, and new writable and
        /// read-only xlinks are created.
        /// </summary>
        static void CopyMountItems(
            WorkspaceInfo wkInfo,
            MountRevertInfo mountRevertInfo,
            IMergeDownloader downloader)
        {
            IItemHandler itemHandler = CmConnection.Get()
                .GetItemHandler(mountRevertInfo.Mount.RepSpec.Server);

            List<WorkspaceTreeNode> copiedNodes = new List<WorkspaceTreeNode>();

            foreach (WorkspaceTreeNode copiedWkNode in mountRevertInfo.Copied)
            {
                copiedNodes.Add(copiedWkNode);

                if (copiedWkNode.RevInfo.Type == EnumRevisionType.enDirectory)
                {
                    if (!System.IO.Directory.Exists(copiedWkNode.Name))
                        System.IO.Directory.CreateDirectory(copiedWkNode.Name);
                    BaseServices.SetItemFSProtection(
                        copiedWkNode.Name, true, copiedWkNode.ItemFsProtection, true);
                    continue;
                }

                // When a file already exists at the path, the download is told to overwrite it
                // even if it is read-only.
                bool forceOverwriteRO = System.IO.File.Exists(copiedWkNode.Name);

                downloader.Download(itemHandler, copiedWkNode, forceOverwriteRO);
            }

            // Flushing before OpCopy puts every queued file's content on disk before the copy is
            // registered.
            downloader.DownloadPending();

            IOperationsHandler opsHandler = CmConnection.Get().GetOperationsHandler();

            opsHandler.OpCopy(wkInfo, copiedNodes);

            // revert xlinks
            foreach (RevertXlinkInfo revertXlink in mountRevertInfo.EditReadonlyXlinks)
                opsHandler.EditXlink(wkInfo, revertXlink.Path, revertXlink.Xlink);

            foreach (RevertXlinkInfo revertXlink in mountRevertInfo.NewWritableXlinks)
                opsHandler.CreateXlink(wkInfo, revertXlink.Path,
                    revertXlink.Xlink, revertXlink.FsProtection);

            foreach (RevertXlinkInfo revertXlink in mountRevertInfo.NewReadonlyXlinks)
                opsHandler.CreateXlink(wkInfo, revertXlink.Path,
                    revertXlink.Xlink, revertXlink.FsProtection);
        }

        static void CheckoutLockCandidates(
            WorkspaceInfo wkInfo,
            List<string> pathsToCheckout,
            ICmdNotifier notifier)
        {
            if (pathsToCheckout.Count == 0)
                return;

            CheckoutCmdImpl checkout = new CheckoutCmdImpl(notifier);

            // SkipLock applies because these paths were already locked in LockItems; the cloaked
            // check and trigger execution are skipped as well.
            CheckoutModifiers modifiers =
                CheckoutModifiers.ProcessSymlinks |
                CheckoutModifiers.SkipLock |
                CheckoutModifiers.SkipCloakedCheck |
                CheckoutModifiers.SkipTriggersExecution;

            WkCheckoutResult result = checkout.CheckOut(
                wkInfo,
                pathsToCheckout.ToArray(),
                null,
                modifiers);

            // If the result reports a trigger failure, its after-trigger exception is rethrown.
            if (result.HasTriggerFailed)
                throw result.AfterTriggerException;
        }

        /// <summary>
        /// Called only on the failure path, with every lock collected across the mounts processed
        /// so far.
        /// </summary>
        static void UnLockItems(
            WorkspaceInfo wkInfo,
            LockCandidates unLockCandidates)
        {
            if (unLockCandidates.Paths.Count == 0)
                return;

            CmConnection.Get().GetOperationsHandler().
                UnLockItems(
                    wkInfo, unLockCandidates.Paths, unLockCandidates.Revisions);
        }
    }
}
