/*
 * Restores a revision tree from a changeset into the workspace, at a new path that must not exist
 * yet. Undelete resolves the repository, sets up handlers, finds the mount point from the target's
 * parent directory and fetches the tree recursively. Then, under a workspace lock, it rejects the
 * tree if any node is an xlink or if its item is already loaded. It walks the tree, creating
 * directories at once and queuing file downloads, flushes the downloads, and finally records every
 * created node as a copy through the operations handler. The item finder is invalidated and the
 * lock released whether or not this succeeds.
 */
using System;
using System.IO;
using System.Collections.Generic;

using IWorkspaceTreeHandler = Codice.Client.Commands.IWorkspaceTreeHandler;

using IItemHandler = Codice.CM.Interfaces.IItemHandler;
using TransactionManager = Codice.CM.WorkspaceServer.TransactionManager;

using RepositorySpecResolverProvider = Codice.Client.Common.RepositorySpecResolverProvider;
using CmClientException = Codice.Client.Common.CmClientException;
using WorkspaceNodeBuilder = Codice.Client.Common.WkTree.WorkspaceNodeBuilder;
using RevisionTreeRetriever = Codice.Client.Common.RevisionTreeRetriever;
using XlinkTreeNode = Codice.CM.Common.Tree.XlinkTreeNode;
using CmConnection = Codice.Client.Common.CmConnection;
using PathHelper = Codice.Client.Common.PathHelper;
using Merge = Codice.Client.BaseCommands.Merge;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands
{
    public class UndeleteCmdImpl : CmdImpl
    {
        public UndeleteCmdImpl(
            Codice.Client.Commands.ICmdNotifier notifier)
            : base(notifier)
        {
        }

        public void Undelete(
            RepositorySpec repSpec,
            WorkspaceInfo wkInfo,
            RevSpec revInfo,
            string restorePath)
        {
            // mRepInfo has to be set before InitializeHandlers, which reads its Server to get the
            // item handler; the item handler in turn is needed by GetRevisionTreeNode.
            mRepInfo = RepositorySpecResolverProvider.
                Get().GetRepInfo(repSpec);
            mWkInfo = wkInfo;

            InitializeHandlers();

            // Either a file or a directory at the target path aborts the command before any
            // workspace lock is taken.
            if (File.Exists(restorePath) ||
                Directory.Exists(restorePath))
                throw new CmClientException(
                    "RESTORE_PATH_SHOULD_NOT_EXIST");

            MountPointWithPath mount = GetMountPoint(
                Directory.GetParent(restorePath).FullName);

            TreeNode revisionTreeNode = GetRevisionTreeNode(revInfo);

            // The checks and the writes below all run while the workspace is locked; the finally
            // block releases the lock even when a check throws.
            TransactionManager.Get().LockWorkspace(
                mWkInfo, LockingOperationType.Undelete);

            try
            {
                CheckCanBeUndeleted(mount, revisionTreeNode);

                DoUndelete(restorePath, mount, revisionTreeNode);
            }
            finally
            {
                // The item finder is invalidated in every case, including a failed check, before
                // unlocking.
                mWorkspaceTreeHandler.InvalidateItemFinder(mWkInfo);

                TransactionManager.Get().UnlockWorkspace(mWkInfo);
            }
        }

        void DoUndelete(
            string restorePath,
            MountPointWithPath mount,
            TreeNode treeNode)
        {
            // Collects one workspace node per restored item, in creation order, for the copy
            // registration at the end.
            IList<Codice.Client.Commands.WkTree.WorkspaceTreeNode> copiedWkNodes =
                new List<Codice.Client.Commands.WkTree.WorkspaceTreeNode>();

            ProcessNodesToUndelete(
                restorePath, mount, treeNode, copiedWkNodes);

            // DoCopy only queued the files; this call writes them to disk before the copies are
            // recorded in CopyRevisions.
            GetDownloader().DownloadPending();

            CopyRevisions(copiedWkNodes);
        }

        void ProcessNodesToUndelete(
            string restorePath,
            MountPointWithPath mount,
            TreeNode treeNode,
            IList<Codice.Client.Commands.WkTree.WorkspaceTreeNode> copiedWkNodes)
        {
            // The node itself is copied before its children, so a directory exists on disk before
            // anything is placed inside it.
            DoCopy(restorePath, treeNode.RevInfo,
                treeNode.ItemFSProtection, copiedWkNodes);

            if (treeNode.RevInfo.Type != EnumRevisionType.enDirectory)
                return;

            if (treeNode.Children == null)
                return;

            // Each child's path is the parent's restore path plus the child's name. For example,
            // restoring directory 'lib' to /wk/lib2 puts its child 'a.c' at /wk/lib2/a.c, which
            // keeps the tree's shape under the new root.
            foreach (TreeNode childNode in treeNode.Children)
            {
                string childWkPath = System.IO.Path.Combine(restorePath, childNode.Name);

                ProcessNodesToUndelete(
                    childWkPath, mount, childNode, copiedWkNodes);
            }
        }

        void DoCopy(string path, RevisionInfo revisionInfo,
            int fsProtection, IList<Codice.Client.Commands.WkTree.WorkspaceTreeNode> copiedWkNodes)
        {
            // The node is built from the revision, the repository spec and the target path, and is
            // added to the list whether it is a file or a directory.
            Codice.Client.Commands.WkTree.WorkspaceTreeNode node =
                WorkspaceNodeBuilder.CreateStandardNode(
                    mRepInfo.GetRepSpec(), revisionInfo, null,
                    path, fsProtection);

            copiedWkNodes.Add(node);

            if (revisionInfo.Type == EnumRevisionType.enDirectory)
            {
                // Directories are created right away and given their stored protection; files fall
                // through to the downloader.
                Directory.CreateDirectory(path);
                BaseServices.SetItemFSProtection(path, true, fsProtection, true);
                return;
            }

            // Only queues the file content; the actual write happens in DownloadPending.
            GetDownloader().Download(
                mItemHandler, node, false);
        }

        void CopyRevisions(IList<Codice.Client.Commands.WkTree.WorkspaceTreeNode> copiedWkNodes)
        {
            mOpHandler.OpCopy(mWkInfo, copiedWkNodes);
        }

        void CheckCanBeUndeleted(
            MountPointWithPath mount,
            TreeNode treeNode)
        {
            // Walks the whole tree depth first and throws at the first xlink node or
            // already-loaded item, so nothing is written unless every node passes.
            CheckXlinkNode(treeNode);

            CheckItemAlreadyLoaded(mount,
                treeNode.RevInfo.ItemId);

            if (treeNode.Children == null)
                return;

            foreach (TreeNode childTreeNode in treeNode.Children)
                CheckCanBeUndeleted(mount, childTreeNode);
        }

        void CheckXlinkNode(TreeNode treeNode)
        {
            if (!XlinkTreeNode.IsXlinkNode(treeNode))
                return;

            throw new CmClientException(
                "UNDELETE_NOT_SUPPORTED");
        }

        void CheckItemAlreadyLoaded(MountPointWithPath mount, long itemId)
        {
            // If the item is already loaded under this mount, the error reports its id together
            // with its current path in the workspace.
            bool bItemIsLoaded = mWorkspaceTreeHandler.
                IsItemLoaded(mWkInfo, mount, itemId);

            if (!bItemIsLoaded)
                return;

            string itemCmPath = mWorkspaceTreeHandler.
                GetItemCmPath(mWkInfo, mount, itemId);

            throw new CmException(
                "ITEM_ALREADY_LOADED_ON_TREE",
                itemId,
                itemCmPath);
        }

        TreeNode GetRevisionTreeNode(RevSpec revSpec)
        {
            TreeNode treeNodeToUndelete = RevisionTreeRetriever.
                GetRevisionTree(
                    mRepInfo.Id, revSpec, mItemHandler,
                    TreeOptions.Recursive);

            // A null tree is turned into an exception here, so callers never receive a null tree.
            if (treeNodeToUndelete == null)
                throw new CmException(
                    "ITEM_REVISION_CANT_BE_FOUND_ON_CSET");

            return treeNodeToUndelete;
        }

        MountPointWithPath GetMountPoint(string path)
        {
            return mWorkspaceTreeHandler.GetMountPointFromPath(
                mWkInfo, path);
        }

        Merge.IMergeDownloader GetDownloader()
        {
            // Created once on first use and then reused, so the files queued by Download and the
            // later DownloadPending call go through the same downloader instance.
            if (mDownloader == null)
            {
                mDownloader = Merge.BuildMergeDownloader.
                    ForWorkspace(
                        mWkInfo,
                        ReadOnlySetter.CreateForWorkspace(mWkInfo),
                        null);
            }

            return mDownloader;
        }

        void InitializeHandlers()
        {
            // All three handlers come from the shared CmConnection; the item handler is bound to
            // the repository's server.
            mWorkspaceTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            mItemHandler = CmConnection.Get().GetItemHandler(
                mRepInfo.Server);

            mOpHandler = CmConnection.Get().GetOperationsHandler();
        }

        IWorkspaceTreeHandler mWorkspaceTreeHandler;
        IItemHandler mItemHandler;
        Codice.Client.Commands.IOperationsHandler mOpHandler;
        /// <summary>
        /// Stays null until GetDownloader first runs.
        /// </summary>
        Merge.IMergeDownloader mDownloader = null;
        RepositoryInfo mRepInfo;
        WorkspaceInfo mWkInfo;
    }
}
