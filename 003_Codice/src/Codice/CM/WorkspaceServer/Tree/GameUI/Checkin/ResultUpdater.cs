/*
 * Applies a checkin result to the cached workspace state while holding the workspace tree's writer
 * lock. It first cleans, purges or updates the changed tree under the mount, then updates
 * workspace tree nodes, then applies lock changes. The lock changes are collected by a
 * CheckinLocksUpdater that the changed-tree cleaner fills in. The directories-only entry point
 * passes no branch and skips the lock step.
 */
using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree.GameUI.Checkin.Updater;
using Codice.Client.Commands.Tree;

namespace Codice.CM.WorkspaceServer.Tree.GameUI.Checkin
{
    public class ResultUpdater
    {
        public ResultUpdater(
            WorkspaceInfo wkInfo,
            IChangesFinder ciChangesFinder,
            bool bKeepLocked)
        {
            mbKeepLocked = bKeepLocked;
            mWkInfo = wkInfo;
            mCiChangesFinder = ciChangesFinder;
            mWkUpdater = new WorkspaceTreeUpdater(wkInfo, ciChangesFinder);
        }

        public void UpdateCheckinResult(
            MountPointWithPath mount,
            BranchInfo branch,
            IResultFinder resultFinder,
            bool bAfterCheckin)
        {
            DoUpdateCheckinResult(mount, branch, resultFinder, true, bAfterCheckin);
        }

        public void UpdateCheckinResultForDirectories(
            MountPointWithPath mount,
            IResultFinder resultFinder)
        {
            DoUpdateCheckinResult(mount, null, resultFinder, false, false);
        }

        void DoUpdateCheckinResult(
            MountPointWithPath mount,
            BranchInfo branch,
            IResultFinder resultFinder,
            bool bUpdateLocks,
            bool bAfterCheckin)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);
            // The writer lock covers every step and is released in the finally block even when a
            // step throws.
            WorkspaceTree.WriterLockInfo lockInfo = wkTree.AcquireWriterLock();

            try
            {
                // Created before cleaning because it is passed to ChangesCleaner, and the lock
                // lists gathered there are applied by UpdateLocks at the end.
                CheckinLocksUpdater locksUpdater = new CheckinLocksUpdater(
                    mWkInfo, mount, branch, resultFinder, mbKeepLocked);

                UpdateChangedTree(mount, resultFinder, locksUpdater, wkTree);

                mWkUpdater.UpdateWorkspaceTree(
                    mount.Id, mount.MountPath, resultFinder);

                // The directories-only path skips lock updates.
                if (!bUpdateLocks)
                    return;

                locksUpdater.UpdateLocks(bAfterCheckin);
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref lockInfo);
            }
        }

        void UpdateChangedTree(
            MountPointWithPath mount,
            IResultFinder resultFinder,
            CheckinLocksUpdater locksUpdater,
            WorkspaceTree wkTree)
        {
            TreeChangedNode changedTreeRoot = wkTree.UnsafeGetInternalChangesTree(false);
            TreeChangedNode changedTreeNode = (TreeChangedNode)
                TreeWalker.GetNodeForPath(mount.MountPath, changedTreeRoot);

            // No changed node at the mount path means the mount has no pending changes to
            // reconcile.
            if (changedTreeNode == null)
                return;

            // We need to have cached the moved nodes that have a changed parent
            MovedNodesWithParentCache<TreeChangedNode> movedNodesCache =
                MovedNodesWithParentCache<TreeChangedNode>.Build(changedTreeNode);

            // A true result from either step is treated as the mount's changed subtree having been
            // fully purged.
            bool bPurged = ChangesCleaner<TreeChangedNode>.CleanChanges(
                mount.Id, changedTreeNode, mCiChangesFinder,
                locksUpdater, resultFinder, movedNodesCache);

            if (!bPurged)
                bPurged = ChangedTreePurger.PurgeTree(changedTreeNode, resultFinder);

            // If the whole tree has been purged and it's the root of a mount point
            // (that should be the root of the whole workspace, since a checkin can't
            // span across multiple mounts) we can wipe the whole cached tree
            if (bPurged && mount.IsWorkspaceRoot)
            {
                WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).CleanChangesTree();
                return;
            }

            // Surviving changes are updated from the result, using the moved-node cache built
            // before cleaning altered the tree.
            ChangedTreeUpdater<TreeChangedNode>.UpdateChgTree(
                changedTreeNode, resultFinder, movedNodesCache);
        }

        bool mbKeepLocked;
        WorkspaceInfo mWkInfo;
        IChangesFinder mCiChangesFinder;
        WorkspaceTreeUpdater mWkUpdater;
    }
}
