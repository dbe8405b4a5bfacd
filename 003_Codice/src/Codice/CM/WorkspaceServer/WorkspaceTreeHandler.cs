/*
 * Exposes one workspace's loaded tree to client commands: it maps paths to repositories, mount
 * points, xlinks, items, branches and changes, and lets callers update that tree. Most methods
 * fetch the per-workspace WorkspaceTree from WorkspaceTreeCache and either delegate to it or walk
 * its internal nodes. Some also consult the workspace selector, CheckoutBranchSolver or the
 * server. Reads of internal nodes and the changes tree happen inside the tree's reader lock; bulk
 * rewrites of repository specs and checkout branches hold its writer lock. Methods named Unsafe
 * take no lock themselves, so callers pair them with AcquireReaderLock and ReleaseReaderLock. A
 * single shared instance is handed out by Get.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Selectors;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree;

namespace Codice.CM.WorkspaceServer
{
    using Client = Codice.Client;

    /// <summary>
    /// Used to encapsulate server object handler from clients (real or simulated for testing purposes)
    /// </summary>
    public class WorkspaceTreeHandler
        : Client.Commands.IWorkspaceTreeHandler,
          Client.Commands.IWorkspaceItemFinder,
          Client.Commands.IWorkspaceMountFinder,
          Client.Commands.IWorkspaceLoadedChangesetFinder,
          Client.Commands.IWorkspaceWkNodeFinder
    {
        /// <summary>
        /// Returns the shared instance, creating it on the first call and returning the same object
        /// on every later call.
        /// </summary>
        public static WorkspaceTreeHandler Get()
        {
            if (mInstance == null)
                mInstance = new WorkspaceTreeHandler();

            return mInstance;
        }

        /// <summary>
        /// Finds the repository that serves a workspace path. The workspace tree is tried first;
        /// only when it has no spec for the path is the selector solved for the matching cm path.
        /// Returns null when wkInfo is null, when no selector exists, or when neither source yields
        /// a repository.
        /// </summary>
        public RepositoryInfo GetRepositoryFromPath(WorkspaceInfo wkInfo, string path)
        {
            if (wkInfo == null)
                return null;

            // The path is normalized before lookup so the tree and ClientToCM both see the same
            // form.
            path = WorkspacePath.GetCleanWorkspacePath(path);
            CmAssert.AssertForEmptyString(wkInfo.ClientPath);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            RepositorySpec repSpec = wkTree.GetRepSpecForItem(path);

            // Once the tree knows a spec, the result comes only from resolving it. GetRepInfo is
            // called with bFailOnError false, so a CmException becomes null and the selector is
            // not consulted.
            if (repSpec != null)
            {
                //This shouldn't be needed, since the repository should already be Initialized, but just in case...
                return GetRepInfo(repSpec, false);
            }

            // Fallback for paths the tree has no spec for, such as items not yet loaded.
            WorkspaceSelector selector = SelectorHandler.Get().GetSelector(wkInfo, true);

            if (selector == null)
                return null;

            SelectorSolver selectorSolver = new SelectorSolver(selector, Client.Commands.SelectorFlags.None);

            // The selector works in repository-style paths relative to the workspace root, so the
            // client path is converted against wkInfo.ClientPath first.
            string cmPath = WorkspacePath.ClientToCM(path, wkInfo.ClientPath);

            RepositoryInfo repInfo = selectorSolver.GetTargetRepInfo(cmPath);

            if (repInfo != null)
                return repInfo;

            mLog.DebugFormat("{0} can't be loaded with current selector", path);

            return null;
        }

        /// <summary>
        /// Client-path entry point. A null workspace yields null instead of an assertion, unlike
        /// GetMountPointFromCmPath, which this method calls after converting the path.
        /// </summary>
        public MountPointWithPath GetMountPointFromPath(
            WorkspaceInfo wkInfo, string path)
        {
            if (wkInfo == null)
                return null;

            CmAssert.CheckForEmptyStringParam(path);

            return GetMountPointFromCmPath(
                wkInfo,
                WorkspacePath.ClientToCM(path, wkInfo.ClientPath));
        }

        /// <summary>
        /// Requires a non-null workspace and a non-empty cm path. Returns null when the cache has
        /// no tree for the workspace; otherwise the tree decides which mount contains the path.
        /// </summary>
        public MountPointWithPath GetMountPointFromCmPath(
            WorkspaceInfo wkInfo, string cmPath)
        {
            CmAssert.CheckForNullParam(wkInfo);
            CmAssert.CheckForEmptyStringParam(cmPath);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            if (workspaceTree == null)
                return null;

            return workspaceTree.GetMountPointFromCmPath(cmPath);
        }

        /// <summary>
        /// No null checks and no locking here, so a missing tree surfaces as an exception from the
        /// dereference.
        /// </summary>
        public MountPointWithPath UnsafeGetMountPointFromCmPath(
            WorkspaceInfo wkInfo, string cmPath)
        {
            return WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo).UnsafeGetMountPointFromCmPath(cmPath);
        }

        /// <summary>
        /// Workspace-wide loaded changeset. Unlike the mount overload, it does not check for a
        /// missing tree.
        /// </summary>
        public long GetLoadedChangeset(WorkspaceInfo wkInfo)
        {
            return WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo).GetLoadedChangeset();
        }

        /// <summary>
        /// Returns -1 when the workspace has no tree, which callers can treat as "nothing loaded".
        /// </summary>
        public long GetLoadedChangeset(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount)
        {
            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            if (workspaceTree == null)
                return -1;

            return workspaceTree.GetLoadedChangeset(mount);
        }

        /// <summary>
        /// Convenience overload that turns the repository info into its spec. The overload below
        /// does the checks and may throw.
        /// </summary>
        public MountPointWithPath GetMountPointFromRep(
            WorkspaceInfo wkInfo, RepositoryInfo repInfo)
        {
            CmAssert.CheckForNullParam(repInfo);
            return GetMountPointFromRep(wkInfo, repInfo.GetRepSpec());
        }

        /// <summary>
        /// Never returns null. It throws ISNOT_WK with the client path when the workspace has no
        /// tree, and with the repository's display string when no mount in the tree serves that
        /// repository.
        /// </summary>
        public MountPointWithPath GetMountPointFromRep(
            WorkspaceInfo wkInfo, RepositorySpec repSpec)
        {
            CmAssert.CheckForNullParams(wkInfo, repSpec);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            if (workspaceTree == null)
                throw new CmException("ISNOT_WK", wkInfo.ClientPath);

            MountPointWithPath result = workspaceTree.GetMountPointFromRep(repSpec);

            if (result == null)
                throw new CmException("ISNOT_WK", repSpec.ToDisplayString());

            return result;
        }

        /// <summary>
        /// bFailIfDoesntExist chooses between returning null and throwing ISNOT_WK for an unknown
        /// mount id. A missing tree always throws.
        /// </summary>
        public MountPointWithPath GetMountPointFromId(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            bool bFailIfDoesntExist)
        {
            CmAssert.CheckForNullParam(wkInfo);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            if (workspaceTree == null)
                throw new CmException("ISNOT_WK", wkInfo.ClientPath);

            MountPointWithPath result = workspaceTree.GetMountPointFromId(mountId);

            if ((result == null) && bFailIfDoesntExist)
                throw new CmException("ISNOT_WK", mountId);

            return result;
        }

        /// <summary>
        /// A workspace has changes exactly when the tree holds a non-null changes tree. The check
        /// runs under the reader lock, so it cannot observe a tree being rewritten.
        /// </summary>
        public bool HasChanges(WorkspaceInfo wkInfo)
        {
            CmAssert.CheckForNullParams(wkInfo);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            workspaceTree.AcquireReaderLock();
            try
            {
                return workspaceTree.UnsafeGetInternalChangesTree(
                    false) != null;
            }
            finally
            {
                workspaceTree.ReleaseReaderLock();
            }
        }

        public Client.Commands.Xlinks.ClientXlink GetXlinkFromPath(
            WorkspaceInfo wkInfo,
            string wkPath)
        {
            return WorkspaceTreeCache.GetWorkspaceTree(wkInfo).GetXlinkFromPath(wkPath);
        }

        public Client.Commands.Xlinks.ClientXlink GetXlinkForCmPath(
            WorkspaceInfo wkInfo,
            string cmPath)
        {
            return WorkspaceTreeCache.GetWorkspaceTree(wkInfo).GetXlinkForCmPath(cmPath);
        }

        /// <summary>
        /// Null workspace yields null; the other xlink lookups above do not guard against it.
        /// </summary>
        public Client.Commands.Xlinks.ClientXlink GetXlinkForMountPointId(
            WorkspaceInfo wkInfo,
            MountPointId mountId)
        {
            if (wkInfo == null)
                return null;

            return WorkspaceTreeCache.GetWorkspaceTree(wkInfo).GetXlinkForMountPointId(mountId);
        }

        /// <summary>
        /// Returns the root path of the mount that contains wkPath, as computed by the tree.
        /// </summary>
        public string GetMountPointRootPathFromPath(
            WorkspaceInfo wkInfo, string wkPath)
        {
            CmAssert.CheckForNullParam(wkInfo);

            return WorkspaceTreeCache.GetWorkspaceTree(wkInfo).GetMountPointRootPathForPath(wkPath);
        }

        public string GetMountPointRelativeOriginalCmPath(
            WorkspaceInfo wkInfo, string cmPath)
        {
            return WorkspaceTreeCache.GetWorkspaceTree(wkInfo).GetMountPointRelativeOriginalCmPath(cmPath);
        }

        public IList<MountPointWithPath> GetMountPointsParentsOfFromRootToBottom(
            WorkspaceInfo wkInfo, string cmPath)
        {
            return WorkspaceTreeCache.GetWorkspaceTree(wkInfo).GetMountPointsParentsOfFromRootToBottom(cmPath);
        }

        /// <summary>
        /// Replaces the tree's loaded changeset in memory. Nothing here saves the tree; SaveTree
        /// does that.
        /// </summary>
        public void UpdateLoadedChangeset(WorkspaceInfo wkInfo, long csetId)
        {
            WorkspaceTreeCache.GetWorkspaceTree(wkInfo).UpdateLoadedChangeset(csetId);
        }

        /// <summary>
        /// Marks the tree and saves it right away, so the flag lasts beyond the cached instance.
        /// </summary>
        public void SetAsGameUIWorkspace(WorkspaceInfo wkInfo)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            wkTree.SetAsGameUIWorkspace();
            wkTree.Save();
        }

        public bool IsGameUIWorkspace(WorkspaceInfo wkInfo)
        {
            return WorkspaceTreeCache.GetWorkspaceTree(wkInfo).IsGameUIWorkspace();
        }

        /// <summary>
        /// Lets the tree reset itself to the new repository and its root node.
        /// </summary>
        public void CleanWorkspaceForNewRepository(
            WorkspaceInfo wkInfo, RepositoryInfo newRepInfo, TreeNode newRepRoot)
        {
            WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo).CleanWorkspaceForNewRepository(newRepInfo, newRepRoot);
        }

        /// <summary>
        /// Cleans the path before lookup. Null wkInfo returns null, while an empty path fails the
        /// parameter check.
        /// </summary>
        public Client.Commands.WkTree.WorkspaceTreeNode WkGetWorkspaceTreeNode(
            WorkspaceInfo wkInfo, string path)
        {
            if (wkInfo == null)
                return null;

            CmAssert.CheckForEmptyStringParam(path);

            path = WorkspacePath.GetCleanWorkspacePath(path);
            CmAssert.AssertForEmptyString(wkInfo.ClientPath);

            return WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo).GetWorkspaceTreeNode(path);
        }

        /// <summary>
        /// Updates the node in the workspace tree only. The next method also goes through
        /// WorkspaceTreeOperations, which handles the changed tree as well.
        /// </summary>
        public void UpdateNode(WorkspaceInfo wkInfo, Client.Commands.WkTree.WorkspaceTreeNode wkNode)
        {
            CmAssert.CheckForNullParams(wkNode, wkInfo);

            WorkspaceTreeCache.GetWorkspaceTree(wkInfo).UpdateNode(wkNode);
        }

        /// <summary>
        /// Builds a new WorkspaceTreeOperations for each call; no operations object is kept between
        /// calls.
        /// </summary>
        public void UpdateNodeInWorkspaceTreeAndChangedTree(
            WorkspaceInfo wkInfo,
            Client.Commands.WkTree.WorkspaceTreeNode wkNode)
        {
            CmAssert.CheckForNullParams(wkNode, wkInfo);

            WorkspaceTreeOperations wktreeOps = new WorkspaceTreeOperations(wkInfo);
            wktreeOps.LoadOnWk(wkNode);
        }

        /// <summary>
        /// fsProtection is passed through unchanged as the new protection value for the item at
        /// path.
        /// </summary>
        public void UpdateFsProtectionInWorkspaceTreeAndChangedTree(
            WorkspaceInfo wkInfo,
            string path,
            int fsProtection)
        {
            CmAssert.CheckForNullParams(wkInfo);
            CmAssert.CheckForEmptyStringParam(path);

            WorkspaceTreeOperations wktreeOps = new WorkspaceTreeOperations(wkInfo);
            wktreeOps.UpdateFsProtectionOnWk(path, fsProtection);
        }

        /// <summary>
        /// No parameter checks are made here; validation, if any, is left to
        /// WorkspaceTreeOperations.
        /// </summary>
        public void Move(WorkspaceInfo wkInfo,
            string oldPath,
            string newPath)
        {
            WorkspaceTreeOperations wktreeOps = new WorkspaceTreeOperations(wkInfo);
            wktreeOps.MoveWithoutCreatingChangesOnWk(oldPath, newPath);
        }

        /// <summary>
        /// Non-recursive form: returns the node at path without expanding its subtree. A null
        /// workspace yields null instead of an assertion.
        /// </summary>
        public Client.Commands.WkTree.WorkspaceTreeNode GetWorkspaceTree(
            WorkspaceInfo wkInfo, string path)
        {
            if (wkInfo == null)
                return null;

            CmAssert.CheckForEmptyStringParam(path);

            return GetWorkspaceTree(wkInfo, path, false);
        }

        /// <summary>
        /// bRecurse selects whether the returned node includes its descendants.
        /// </summary>
        public Client.Commands.WkTree.WorkspaceTreeNode GetWorkspaceTree(
            WorkspaceInfo wkInfo, string path, bool bRecurse)
        {
            CmAssert.CheckForNullParams(path, wkInfo);

            return WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo).GetWorkspaceTree(path, bRecurse);
        }

        /// <summary>
        /// Batch form of the above. Each path is resolved by the tree under the given recursion
        /// mode.
        /// </summary>
        public List<Client.Commands.WkTree.WorkspaceTreeNode> GetWorkspaceTrees(
            WorkspaceInfo wkInfo,
            List<string> paths,
            Client.Commands.WorkspaceTreeRecursion recursion)
        {
            CmAssert.CheckForNullParams(paths, wkInfo);

            return WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo).GetWorkspaceTrees(
                    paths, recursion);
        }

        /// <summary>
        /// Each call must be matched by ReleaseReaderLock on the same workspace. Methods in this
        /// class that read internal nodes wrap the pair in try/finally.
        /// </summary>
        public void AcquireReaderLock(WorkspaceInfo wkInfo)
        {
            WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo).AcquireReaderLock();
        }

        /// <summary>
        /// Returns the tree's own node, not a copy, and takes no lock. Callers hold the reader lock
        /// while they use the result.
        /// </summary>
        public Client.Commands.WkTree.WorkspaceTreeNode UnsafeGetInternalNodeFromCmPath(
            WorkspaceInfo wkInfo, string cmPath)
        {
            return WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo).UnsafeGetInternalNodeFromCmPath(cmPath);
        }

        /// <summary>
        /// Returns the internal changes tree, or null when there are no changes. GetChangesTree is
        /// the locked variant.
        /// </summary>
        public Client.Commands.Tree.TreeChangedNode UnsafeGetInternalChangesTree(
            WorkspaceInfo wkInfo)
        {
            CmAssert.CheckForNullParams(wkInfo);

            return WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo).UnsafeGetInternalChangesTree(
                    false);
        }

        /// <summary>
        /// Same as UnsafeGetInternalNodeFromCmPath, but it first converts a client path to a cm
        /// path.
        /// </summary>
        public Client.Commands.WkTree.WorkspaceTreeNode UnsafeGetInternalWorkspaceTreeNode(
            WorkspaceInfo wkInfo, string path)
        {
            CmAssert.CheckForNullParams(wkInfo);

            string cmPath = WorkspacePath.CmPathFromWorkspacePath(
                path, wkInfo.ClientPath);

            return WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo).UnsafeGetInternalNodeFromCmPath(cmPath);
        }

        public void ReleaseReaderLock(WorkspaceInfo wkInfo)
        {
            WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo).ReleaseReaderLock();
        }

        /// <summary>
        /// Fetches the changes tree under the reader lock and passes it through
        /// TreeChangedNodeCloner.CloneTree before the lock is released. This differs from
        /// UnsafeGetInternalChangesTree, which hands back the internal object. Returns null when
        /// the workspace has no changes.
        /// </summary>
        public Client.Commands.Tree.TreeChangedNode GetChangesTree(
            WorkspaceInfo wkInfo)
        {
            CmAssert.CheckForNullParams(wkInfo);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            workspaceTree.AcquireReaderLock();
            try
            {
                Client.Commands.Tree.TreeChangedNode tree =
                    workspaceTree.UnsafeGetInternalChangesTree(false);

                if (tree == null)
                    return null;

                return TreeChangedNodeCloner.CloneTree(tree);
            }
            finally
            {
                workspaceTree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Path-filtered changes. With bIgnoreErrors set, per-item failures are collected in
        /// ignoredErrors by WorkspaceTreeOperations.
        /// </summary>
        public Client.Commands.Tree.TreeChangedNode GetChangesTreeForPaths(
            WorkspaceInfo wkInfo,
            string[] wkPaths,
            bool bRecursive,
            bool bIgnoreErrors,
            out List<ItemError> ignoredErrors)
        {
            CmAssert.CheckForNullParams(wkInfo);

            WorkspaceTreeOperations wktreeOps =
                new WorkspaceTreeOperations(wkInfo);

            return wktreeOps.GetChangesTreeForPaths(
                wkPaths, bRecursive, bIgnoreErrors, out ignoredErrors);
        }

        public Client.Commands.Tree.TreeChangedNode GetChangedNodeForPath(
            WorkspaceInfo wkInfo, string wkPath)
        {
            CmAssert.CheckForNullParams(wkInfo);

            WorkspaceTreeOperations wktreeOps =
                new WorkspaceTreeOperations(wkInfo);

            return wktreeOps.GetChangedNodeForPath(wkPath);
        }

        /// <summary>
        /// Resolves the working branch with branch expansion. CheckCmNull raises NO_CO_BR_FOUND
        /// when no branch is found, so the result is never null.
        /// </summary>
        public BranchInfo GetWorkingBranch(WorkspaceInfo wkInfo, string path)
        {
            CmAssert.AssertForNullParams(wkInfo, path);

            CheckoutBranchSolver coBrSolver = CheckoutBranchSolver.Get(wkInfo);

            BranchInfo branchInfo =
                coBrSolver.GetWorkingBranchWithBranchExpansionByPath(path);

            CmAssert.CheckCmNull(branchInfo, "NO_CO_BR_FOUND");

            return branchInfo;
        }

        /// <summary>
        /// Mount-based counterpart with the same rule: a missing branch throws NO_CO_BR_FOUND.
        /// </summary>
        public BranchInfo GetWorkingBranch(WorkspaceInfo wkInfo, MountPointWithPath mount)
        {
            CmAssert.AssertForNullParams(wkInfo, mount);

            CheckoutBranchSolver coBrSolver = CheckoutBranchSolver.Get(wkInfo);

            BranchInfo branchInfo =
                coBrSolver.GetWorkingBranchWithBranchExpansionByMount(mount);

            CmAssert.CheckCmNull(branchInfo, "NO_CO_BR_FOUND");

            return branchInfo;
        }

        /// <summary>
        /// Non-throwing lookup without branch expansion; may return null.
        /// </summary>
        public BranchInfo TryGetWorkingBranch(WorkspaceInfo wkInfo, string path)
        {
            CheckoutBranchSolver coBrSolver = CheckoutBranchSolver.Get(wkInfo);

            return coBrSolver.GetWorkingBranchWithoutBranchExpansionByPath(path);
        }

        /// <summary>
        /// Same as the path overload, but it also returns null when no CheckoutBranchSolver is
        /// available for the workspace.
        /// </summary>
        public BranchInfo TryGetWorkingBranch(WorkspaceInfo wkInfo, MountPointWithPath mount)
        {
            CheckoutBranchSolver coBrSolver = CheckoutBranchSolver.Get(wkInfo);

            if (coBrSolver == null)
                return null;

            return coBrSolver.GetWorkingBranchWithoutBranchExpansionByMount(mount);
        }

        /// <summary>
        /// Returns false when the workspace has no tree. Otherwise the tree decides whether
        /// itemCmPath is a valid location for itemId within the given mount.
        /// </summary>
        public bool IsValidCmPathForItem(
            WorkspaceInfo wkInfo, MountPointId mountId, string itemCmPath, object itemId)
        {
            CmAssert.CheckForNullParams(wkInfo, mountId);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            if (workspaceTree == null)
                return false;

            return workspaceTree.IsValidCmPathForItem(
                mountId, itemCmPath, itemId);
        }

        /// <summary>
        /// Unlike the neighbouring item queries, it does not check for a missing tree before
        /// delegating.
        /// </summary>
        public List<string> GetValidCmPathsForItems(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            List<string> itemCmPaths,
            List<object> itemIds)
        {
            CmAssert.CheckForNullParams(wkInfo, mount);
            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);
            return workspaceTree.GetValidCmPathsForItems(mount, itemCmPaths, itemIds);
        }

        /// <summary>
        /// Missing tree counts as "not loaded".
        /// </summary>
        public bool IsItemLoaded(
            WorkspaceInfo wkInfo, MountPointWithPath mount, object itemId)
        {
            CmAssert.CheckForNullParams(wkInfo, mount);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            if (workspaceTree == null)
                return false;

            return workspaceTree.IsItemLoaded(mount, itemId);
        }

        /// <summary>
        /// Missing tree counts as "not under the folder".
        /// </summary>
        public bool IsItemUnderFolder(WorkspaceInfo wkInfo, MountPointWithPath mount,
            string itemPath, object itemId, object folderId)
        {
            CmAssert.CheckForNullParams(wkInfo, mount);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            if (workspaceTree == null)
                return false;

            return workspaceTree.IsItemUnderFolder(mount, itemPath, itemId, folderId);
        }

        /// <summary>
        /// Returns null when the workspace has no tree.
        /// </summary>
        public string GetItemCmPath(
            WorkspaceInfo wkInfo, MountPointWithPath mount, object itemId)
        {
            CmAssert.CheckForNullParams(wkInfo, mount);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            if (workspaceTree == null)
                return null;

            return workspaceTree.GetItemCmPath(mount, itemId);
        }

        /// <summary>
        /// Returns null, not a list of false values, when the workspace has no tree. Otherwise the
        /// tree answers for each id in itemIds.
        /// </summary>
        public List<bool> AreItemsLoadedOnMountId(
            WorkspaceInfo wkInfo, MountPointId mountId, List<object> itemIds)
        {
            CmAssert.CheckForNullParams(wkInfo, mountId);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            if (workspaceTree == null)
                return null;

            return workspaceTree.AreItemsLoadedOnMountId(mountId, itemIds);
        }

        public bool IsItemLoadedOnMountId(
            WorkspaceInfo wkInfo, MountPointId mountId, object itemId)
        {
            CmAssert.CheckForNullParams(wkInfo, mountId);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            if (workspaceTree == null)
                return false;

            return workspaceTree.IsItemLoadedOnMountId(mountId, itemId);
        }

        /// <summary>
        /// A workspace with no tree has nothing to invalidate, so the call simply returns.
        /// </summary>
        public void InvalidateItemFinder(WorkspaceInfo wkInfo)
        {
            CmAssert.CheckForNullParam(wkInfo);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            if (workspaceTree == null)
                return;

            workspaceTree.InvalidateItemFinder();
        }

        /// <summary>
        /// Returns an empty dictionary rather than null when there is no tree, so callers can look
        /// up keys without a null check.
        /// </summary>
        public IDictionary GetLoadedItems(
            WorkspaceInfo wkInfo, MountPointWithPath mount)
        {
            CmAssert.CheckForNullParams(wkInfo, mount);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            if (workspaceTree == null)
                return new Dictionary<object, object>();

            return workspaceTree.BuildLoadedItemsCache(mount);
        }

        /// <summary>
        /// mount is not checked here, unlike itemId and wkInfo.
        /// </summary>
        public Client.Commands.WkTree.WorkspaceTreeNode GetWorkspaceContentForItem(
            WorkspaceInfo wkInfo, MountPointWithPath mount, object itemId)
        {
            CmAssert.CheckForNullParam(wkInfo);
            CmAssert.CheckForNullParam(itemId);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            if (workspaceTree == null)
                return null;

            return workspaceTree.GetLoadedRevisionForItem(mount, itemId);
        }

        /// <summary>
        /// Counts the workspace revisions under the directory at path.
        /// </summary>
        public long GetWorkspaceContentCount(
            WorkspaceInfo wkInfo, string path)
        {
            CmAssert.CheckForNullParams(path, wkInfo);

            return WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo).GetNumberWorkspaceRevisionsForDirectory(path);
        }

        /// <summary>
        /// An empty list returns before wkInfo is even checked. Each path is converted to a cm path
        /// and its item removed one by one; the tree is not saved here.
        /// </summary>
        public void DeleteWorkspaceRevisions(
            WorkspaceInfo wkInfo, IList paths)
        {
            if (paths.Count == 0)
                return;

            CmAssert.CheckForNullParam(wkInfo);

            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            foreach (string path in paths)
                workspaceTree.RemoveWorkspaceItem(WorkspacePath.ClientToCM(path, wkInfo.ClientPath));
        }

        /// <summary>
        /// Lists checkouts and fills each entry with its workspace revision, branch and workspace.
        /// Entries whose path has no workspace node are left in the result unfilled.
        /// </summary>
        public IList WkGetCheckedOutRevisions(WorkspaceInfo wkInfo)
        {
            WorkspaceTreeOperations wktreeOps = new WorkspaceTreeOperations(wkInfo);
            IList checkouts = wktreeOps.GetRevisionCheckouts();

            Dictionary<string, BranchInfo> repBranchCache =
                new Dictionary<string, BranchInfo>();

            foreach(RevisionCheckoutInfo coRevInfoToProcess in checkouts)
            {
                Client.Commands.WkTree.WorkspaceTreeNode wkNode = WkGetWorkspaceTreeNode(
                    wkInfo, coRevInfoToProcess.wkPath);

                if (wkNode == null)
                    continue;

                coRevInfoToProcess.revInfo = wkNode.RevInfo;

                // Branch lookups are cached per branch id, repository name and server. For
                // example, ten checkouts on branch 5 of repository code on server srv share the
                // key "5@code@srv", so only one server call is made.
                string key = string.Format(
                    "{0}@{1}@{2}",
                    coRevInfoToProcess.revInfo.BranchId,
                    coRevInfoToProcess.repSpec.Name,
                    coRevInfoToProcess.repSpec.Server);

                BranchInfo branch;
                repBranchCache.TryGetValue(key, out branch);

                if (branch == null)
                {
                    // Cache miss: the branch is fetched from the branch handler of the checkout's
                    // own server.
                    CmConnection repManager = CmConnection.Get();

                    Interfaces.IBranchHandler brHandler =
                        repManager.GetBranchHandler(coRevInfoToProcess.repSpec.Server);

                    branch = brHandler.GetBranchInfo(
                        coRevInfoToProcess.revInfo.RepId,
                        coRevInfoToProcess.revInfo.BranchId);

                    repBranchCache.Add(key, branch);
                }

                coRevInfoToProcess.bIsOnCurrentWorkspace = true;
                coRevInfoToProcess.brInfo = branch;
                coRevInfoToProcess.wkInfo = wkInfo;
            }

            return checkouts;
        }

        /// <summary>
        /// Builds a resolver over the mount points currently in this workspace's tree.
        /// </summary>
        public Client.Commands.IMountPointResolver GetMountPointResolver(WorkspaceInfo wkInfo)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            return new Client.Common.TreeMountPointResolver(wkTree.GetMountPoints());
        }

        /// <summary>
        /// Builds a resolver over a caller-supplied mount list; no workspace tree is read.
        /// </summary>
        public Client.Commands.IMountPointResolver GetMountPointResolver(IList<MountPointWithPath> mountPoints)
        {
            return new Client.Common.TreeMountPointResolver(mountPoints);
        }

        public Client.Commands.IWorkspaceTreeOperationsChecker GetWorkspaceTreeOperationsChecker(WorkspaceInfo wkInfo, MountPointWithPath mount)
        {
            return WorkspaceTreeOperationsChecker.BuildWorkspaceTreeOperations(wkInfo, mount);
        }

        /// <summary>Returns the last path an item was bound to.</summary>
        /// <param name="repInfo">Repository where the item lies.</param>
        /// <param name="wkInfo">Workspace to search the item in.</param>
        /// <param name="itemIds">The identifiers of the items to find the path for.</param>
        /// <returns>An array of strings in which each result is the path of the respective item in <paramref name="itemIds"/>.</returns>
        /// <remarks>
        ///   <para>Path is sensitive to paths in xlinks.</para>
        /// </remarks>
        public string[] GetItemLastPath(RepositoryInfo repInfo, WorkspaceInfo wkInfo, long[] itemIds)
        {
            // The start tick is used to time the local pass and the server pass separately for the
            // debug log.
            long tickNow = Environment.TickCount;
            string[] paths = new string[itemIds.Length];

            // Resolution cache
            List<long> itemIdsForServerResolution = new List<long>();
            // Parallel lists: itemIdsForServerResolution[k] is the id still unresolved, and
            // itemIndexForServerResolution[k] is its slot in paths.
            List<int> itemIndexForServerResolution = new List<int>();

            // Simple resolution (Load -> Bind; Bind -> Move...)
            // It uses the status up to a point this operation can continue. And then!!!! Handles it as a Path Resolver... :(
            //// Don't remove the null assignment!!! This defaults to the repository path!.
            WorkspaceTree workspaceTree = null;
            // With no workspace, the resolver stays null and the separator stays '/', so every
            // item goes to the server and its path is returned as given by PathSolver.
            WorkspaceRevisionResolver wsRevisionResolver = null;
            char wkDirSeparator = '/';
            RepositorySpec repSpec = repInfo.GetRepSpec();

            if (wkInfo != null)
            {
                workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
                // The resolver is built from the full recursive tree at the workspace root, so it
                // can answer for any loaded item.
                wsRevisionResolver = new WorkspaceRevisionResolver(
                    workspaceTree.GetWorkspaceTree(wkInfo.ClientPath, true));
                wkDirSeparator = WorkspacePath.GetDirectorySeparator(wkInfo.ClientPath);
            }

            // Items the local tree can place are filled in directly. For example, with ids [10,
            // 20, 30] where only 20 resolves locally, the server lists become ids [10, 30] and
            // indexes [0, 2].
            for (int i = 0; i < itemIds.Length; ++i)
            {
                long itemId = itemIds[i];
                string result = null;
                if (wsRevisionResolver != null)
                    result = wsRevisionResolver.GetPath(itemId, repSpec);
                if (result != null)
                {
                    paths[i] = result;
                    continue;
                }
                itemIdsForServerResolution.Add(itemId);
                itemIndexForServerResolution.Add(i);
            }

            long ticksForLocalResolution = Environment.TickCount - tickNow;

            // Path solve
            string[] solvedPaths = PathSolver.SolveItemPath(repInfo, itemIdsForServerResolution.ToArray());

            // Puts each server answer back into its original slot. Continuing the example,
            // solvedPaths[0] goes to paths[0] and solvedPaths[1] goes to paths[2]. With a
            // workspace, each answer is then turned into a workspace path using the workspace's
            // separator.
            for (int i = 0; i < itemIndexForServerResolution.Count; ++i)
            {
                int p = itemIndexForServerResolution[i];
                paths[p] = solvedPaths[i];
                if (wkInfo != null)
                {
                    paths[p] = WorkspacePath.GetWorkspacePathFromCmPath(wkInfo.ClientPath, paths[p], wkDirSeparator);
                }
            }

            // The server time is whatever remains after the local time is subtracted from the
            // elapsed total.
            long ticksForServerResolution = Environment.TickCount - tickNow - ticksForLocalResolution;
            logItemLast.DebugFormat(
                "GetItemLastPath: [Total: {0}ms] [Simple Resolution:{1}] [Complex Resolution:{2}]",
                Environment.TickCount - tickNow, ticksForLocalResolution, ticksForServerResolution);
            return paths;
        }


        /// <summary>
        /// bSelector chooses between the loaded state of the tree and the state the selector
        /// targets. Both return a two-element list: repository spec, then changeset.
        /// </summary>
        public IList GetWorkspaceStatus(WorkspaceInfo wkInfo, bool bSelector)
        {
            if (!bSelector)
                return GetWorkspaceStatus(wkInfo);

            return GetSelectorStatus(wkInfo);
        }

        /// <summary>
        /// Replaces the loaded directory revisions for the given mounts with the supplied trees.
        /// mountPoints and trees are handed to the overrider as a pair.
        /// </summary>
        public void OverrideLoadedDirectoryRevisions(
            WorkspaceInfo wkInfo,
            List<MountPoint> mountPoints,
            List<TreeNode> trees,
            bool bPreserveCheckouts)
        {
            WorkspaceTreesOverrider wkTreesOverrider = new WorkspaceTreesOverrider(
                mountPoints, trees);

            wkTreesOverrider.OverrideDirectoryRevisions(wkInfo, bPreserveCheckouts);
        }

        /// <summary>
        /// Gets the ID of the first branch that is checked out and containing
        /// an item that 'may' be in the specified changes tree.
        /// </summary>
        public long GetLoadedBranchIdBasedOnChanges(WorkspaceInfo wkInfo)
        {
            // Returns -1 when there are no changes, when no checked-out node is found, or when
            // that node is missing from the workspace tree.
            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
              wkInfo);

            workspaceTree.AcquireReaderLock();
            try
            {
                ChangedNode changesTree = WorkspaceTreeCache.GetWorkspaceTree(
                    wkInfo).UnsafeGetInternalChangesTree(false);

                if (changesTree == null)
                    return -1L;

                // Navigate the tree recursively until the first checked out node is found.
                // Rationale: the first checked out item will either be the root node
                // or an existing item that's the child of a directory that does not
                // exist in the previous revision.
                string wkPath = FindFirstCheckoutOnWk(wkInfo.ClientPath, changesTree);

                if (string.IsNullOrEmpty(wkPath))
                    return -1L;

                Client.Commands.WkTree.WorkspaceTreeNode checkedOutWkNode =
                    WorkspaceTreeCache.GetWorkspaceTree(wkInfo).UnsafeGetInternalNode(wkPath);

                if (checkedOutWkNode == null)
                    return -1L;

                return checkedOutWkNode.RevInfo.BranchId;
            }
            finally
            {
                workspaceTree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Depth-first, pre-order search that builds the path with Path.Combine as it descends. For
        /// example, with the client root combined with node "src" and then child "a.cs" checked
        /// out, it returns that root plus src plus a.cs. The first checked-out node in child order
        /// wins, and a node is returned before its children are looked at.
        /// </summary>
        string FindFirstCheckoutOnWk(
            string wkPath, ChangedNode node)
        {
            string nodeWkPath = Path.Combine(wkPath, node.Name);

            if (node.CheckedOut)
                return nodeWkPath;

            if (!node.HasChildren)
                return null;

            foreach (Client.Commands.Tree.TreeChangedNode childNode in node.Children)
            {
                string result = FindFirstCheckoutOnWk(nodeWkPath, childNode);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Reports the loaded state: element 0 is the repository spec at the workspace root, and
        /// element 1 is the loaded changeset. Returns null when the workspace has no tree.
        /// </summary>
        public IList GetWorkspaceStatus(WorkspaceInfo wkInfo)
        {
            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo);

            if (workspaceTree == null)
                return null;

            RepositorySpec repSpec = workspaceTree.GetRepSpecForItem(wkInfo.ClientPath);

            long loadedChangeset = GetLoadedChangeset(wkInfo);

            IList result = new ArrayList();

            result.Add(repSpec);
            result.Add(loadedChangeset);

            return result;
        }

        /// <summary>
        /// Reports the selector's target in the same two-element shape. Returns null when there is
        /// no selector or it has no repository selectors.
        /// </summary>
        IList GetSelectorStatus(WorkspaceInfo wkInfo)
        {
            WorkspaceSelector selector = SelectorHandler.Get().GetSelector(wkInfo, true);

            if ((selector == null) || (selector.Selectors == null))
                return null;

            long selChangeset = SelectorHandler.Get().GetTargetChangeset(selector);

            RepositoryInfo repInfo = SelectorHandler.Get().GetTargetRepInfo(selector);

            IList result = new ArrayList();

            result.Add(repInfo.GetRepSpec());
            result.Add(selChangeset);

            return result;
        }

        /// <summary>
        /// Writes the cached tree out, including in-memory changes made by calls such as
        /// UpdateLoadedChangeset.
        /// </summary>
        public void SaveTree(WorkspaceInfo wkInfo)
        {
            WorkspaceTreeCache.GetWorkspaceTree(
                wkInfo).Save();
        }

        /// <summary>
        /// Resolves every repository named in the selector, in selector order. The first one that
        /// cannot be resolved aborts the call with NO_CONTACT_REP_IN_SELECTOR instead of being
        /// skipped.
        /// </summary>
        public IList GetRepositoriesFromWorkspace(WorkspaceInfo wkInfo)
        {
            CmAssert.AssertIsNotNull(wkInfo);

            WorkspaceSelector selector = SelectorHandler.Get().GetSelector(wkInfo, false);

            if (selector == null)
                return null;

            List<RepositoryInfo> reps = new List<RepositoryInfo>();

            foreach (RepositorySelector repSelector in selector.Selectors)
            {
                RepositoryInfo repInfo = SelectorHandler.Get().GetSelectorRepository(repSelector.name);

                if (repInfo == null)
                    throw new CmException("NO_CONTACT_REP_IN_SELECTOR",
                        Client.BaseCommands.GetSelectorRepositoryForDisplay.FromSelectorName(repSelector.name));

                reps.Add(repInfo);
            }

            return reps;
        }

        /// <summary>
        /// With bFailOnError false, a CmException during resolution becomes a null result. Other
        /// exception types propagate either way.
        /// </summary>
        RepositoryInfo GetRepInfo(RepositorySpec repSpec, bool bFailOnError)
        {
            try
            {
                return RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
            }
            catch(CmException e)
            {
                if (bFailOnError)
                    throw e;

                return null;
            }
        }

        /// <summary>Updates the history on the workspace to reflect the repository has a new branch.</summary>
        /// <param name="wkInfo">Workspace to assign the branch to.</param>
        /// <param name="branchInfo">Branch to be assigned as checkout</param>
        public void UpdateCheckoutBranch(WorkspaceInfo wkInfo, BranchInfo branchInfo)
        {
            // Update Workspace Tree
            // Check if it's possible to fix the changed tree, reporting less changes
            // Update cache.
            // This is an alternative to invalidating cache
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            // The writer lock keeps readers out while branch ids on checked-out nodes are
            // rewritten.
            WorkspaceTree.WriterLockInfo lockBeforeRepositoryBranch =
                wkTree.AcquireWriterLock();
            try
            {
                Client.Commands.WkTree.WorkspaceTreeNode rootNode =
                    wkTree.UnsafeGetInternalRootNode();

                CheckoutBranchSolver coBrSolver = CheckoutBranchSolver.Get(wkInfo);
                // The resolved-branch cache is enabled only for this walk and disabled in finally,
                // so later lookups go back to the server even if the walk throws.
                try
                {
                    coBrSolver.EnableResolvedBranchCache();
                    MountPointWithPath mount = MountPointWithPath.BuildWorkspaceRootMountPoint(rootNode.RepSpec);
                    // Seeds the cache with the new branch for the workspace root mount before any
                    // node is visited.
                    coBrSolver.SetCheckoutBranchToCache(mount, branchInfo);

                    UpdateCheckoutBranch(rootNode, mount, coBrSolver);
                }
                finally
                {
                    coBrSolver.DisableResolverdBranchCache();
                }
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref lockBeforeRepositoryBranch);
            }
        }

        /// <summary>
        /// Walks the subtree. When it reaches an xlink node, it switches to that xlink's mount,
        /// built from the xlink GUID and the enclosing mount id, so nodes below are resolved
        /// against the xlinked repository.
        /// </summary>
        void UpdateCheckoutBranch(
            Client.Commands.WkTree.WorkspaceTreeNode node,
            MountPointWithPath mount,
            CheckoutBranchSolver coBrSolver)
        {
            if (node == null)
                return;
            if (Client.Commands.WkTree.XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
            {
                mount = new MountPointWithPath(
                    MountPointId.BuildForXlink(
                        Client.Commands.WkTree.XlinkWorkspaceTreeNode.GetXlink(node).GUID, mount.Id),
                    node.RepSpec,
                    Client.Common.WkTree.WorkspaceNodeOperations.GetCmPath(node));
            }

            if (node.RevInfo.CheckedOut)
            {
                // The GetWorkingBranchIdWithBranchExpansionByMount uses the cache just built
                // Once the cache is set to be used the cache will be used as if was the server information
                // So if we set the branch id to a new one, since the id doesn't exist in the server,
                // the GetWorkingBranchIdWithBranchExpansionByMount will return a wrong branch id for the
                // new branch combinations (first time), always returning the main branch id for every path/mount
                node.RevInfo.BranchId = coBrSolver.GetWorkingBranchIdWithBranchExpansionByMount(mount);
            }

            // Children on xlinks are big numbers, skip them
            if (node.RevInfo.Type != EnumRevisionType.enDirectory)
                return;

            // Files end the walk; only directories with children recurse further.
            if (!node.HasChildren)
                return;

            foreach (Client.Commands.WkTree.WorkspaceTreeNode child in node.Children)
                UpdateCheckoutBranch(child, mount, coBrSolver);
        }

        /// <summary>
        /// Collects every xlink in the workspace under the reader lock. The walk starts at the
        /// root's children with parent cm path "/" and the workspace root mount id.
        /// </summary>
        public Client.Commands.Xlinks.WorkspaceXlinkList GetWorkspaceXlinks(
            WorkspaceInfo wkInfo)
        {
            Client.Commands.Xlinks.WorkspaceXlinkList wkXlinkList =
                new Client.Commands.Xlinks.WorkspaceXlinkList();

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            wkTree.AcquireReaderLock();
            try
            {
                Client.Commands.WkTree.WorkspaceTreeNode root = wkTree.UnsafeGetInternalRootNode();
                if (!root.HasChildren)
                    return wkXlinkList;

                foreach(Client.Commands.WkTree.WorkspaceTreeNode child in root.Children)
                    FindXlinks(
                        wkTree, MountPointId.WORKSPACE_ROOT,
                        "/", child, wkXlinkList);
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }

            return wkXlinkList;
        }

        /// <summary>
        /// Returns the first workspace xlink whose ChangesetGuid matches the given xlink, or null
        /// when none does.
        /// </summary>
        Client.Commands.Xlinks.WorkspaceXlink GetWorkspaceXlink(
            WorkspaceInfo wkInfo, Xlink xlink)
        {
            Client.Commands.Xlinks.WorkspaceXlinkList wkXlinkList =
                GetWorkspaceXlinks(wkInfo);

            foreach(Client.Commands.Xlinks.WorkspaceXlink wkXlink in
                wkXlinkList.GetXLinksList())
            {
                if (wkXlink.ChangesetGuid == xlink.ChangesetGuid)
                    return wkXlink;
            }

            return null;
        }

        /// <summary>
        /// Converts a client path to a path relative to the xlink's own root. For example, with
        /// xlink Path "/lib" and cm path "/lib/a/b.c", the result is "/a/b.c"; the xlink's own path
        /// maps to "/".
        /// </summary>
        string GetServerPathFromLocalPath(
            WorkspaceInfo wkInfo, Client.Commands.Xlinks.WorkspaceXlink wkXlink, string currentPath)
        {
            string cmCurrentPath = WorkspacePath.ClientToCM(
                currentPath, wkInfo.ClientPath);

            if (cmCurrentPath == wkXlink.Path)
                return "/";

            string serverPath = cmCurrentPath.Substring(wkXlink.Path.Length);
            return serverPath;
        }

        /// <summary>
        /// Status rules: no node means Private, and a node with no revision info means Checkedin.
        /// For directories and non-checked-out files, flags from the changes tree are added: Copied
        /// or Replaced forces Checkedout, children add ContainsChanges, and Moved adds Moved.
        /// </summary>
        public Client.Commands.WktreeNodeStatus GetWorkspaceTreeNodeStatus(WorkspaceInfo wkInfo, string wkPath)
        {
            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            workspaceTree.AcquireReaderLock();
            try
            {
                Client.Commands.WkTree.WorkspaceTreeNode wkNode = workspaceTree.UnsafeGetInternalNode(wkPath);
                if (wkNode == null)
                    return Client.Commands.WktreeNodeStatus.Private;

                if (wkNode.RevInfo == null)
                    return Client.Commands.WktreeNodeStatus.Checkedin;

                Client.Commands.WktreeNodeStatus status = wkNode.RevInfo.CheckedOut ?
                    Client.Commands.WktreeNodeStatus.Checkedout : Client.Commands.WktreeNodeStatus.Checkedin;

                // xlink checkouts do not count as such
                if (wkNode.RevInfo.Type != EnumRevisionType.enDirectory &&
                    status == Client.Commands.WktreeNodeStatus.Checkedout)
                    return status;

                // Without a changes tree there is nothing to refine, so the status from the
                // revision alone is returned.
                Client.Commands.Tree.TreeChangedNode rootChanges = workspaceTree.UnsafeGetInternalChangesTree(false);
                if (rootChanges == null)
                    return status;

                string cmPath = WorkspacePath.ClientToCM(wkPath, wkInfo.ClientPath);

                Client.Commands.Tree.TreeChangedNode changedNode =
                    TreeWalker.GetNodeForPath(cmPath, rootChanges) as Client.Commands.Tree.TreeChangedNode;

                if (changedNode == null)
                    return status;

                if (changedNode.Copied || changedNode.Replaced)
                    status = Client.Commands.WktreeNodeStatus.Checkedout;

                // Flags are combined with OR, so a checked-in directory with changed descendants
                // reports Checkedin together with ContainsChanges.
                if (changedNode.HasChildren)
                    status |= Client.Commands.WktreeNodeStatus.ContainsChanges;

                if (changedNode.Moved)
                    status |= Client.Commands.WktreeNodeStatus.Moved;

                return status;
            }
            finally
            {
                workspaceTree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Returns the item id at wkPath and its mount id through the out parameter. Both are null
        /// when the path has no node.
        /// </summary>
        public object GetItemIdWithMountPointIdFromPath(
            WorkspaceInfo wkInfo, string wkPath, out MountPointId mountId)
        {
            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            workspaceTree.AcquireReaderLock();
            try
            {
                Client.Commands.WkTree.WorkspaceTreeNode wkNode =
                    workspaceTree.UnsafeGetInternalNode(wkPath);

                if (wkNode == null)
                {
                    mountId = null;
                    return null;
                }

                mountId = workspaceTree.UnsafeGetMountPointFromInternalNode(wkNode).Id;

                // For an xlink node the mount id becomes its parent, and the xlink's GUID is
                // returned in place of a revision item id.
                if (Client.Commands.WkTree.XlinkWorkspaceTreeNode.IsXlinkWkNode(wkNode))
                {
                    mountId = mountId.Parent;

                    return Client.Commands.WkTree.XlinkWorkspaceTreeNode.GetXlink(wkNode).GUID;
                }

                return wkNode.RevInfo == null? null : wkNode.RevInfo.ItemId;
            }
            finally
            {
                workspaceTree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Hands out the tree's internal sequencer itself, with no lock.
        /// </summary>
        public Client.Commands.WkTree.LocalItemIdSequencer
            GetInternalWorkspaceLocalItemIdSequencer(WorkspaceInfo wkInfo)
        {
            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            return workspaceTree.GetInternalLocalItemIdSquencer();
        }

        /// <summary>
        /// Swaps repository specs throughout the workspace tree under the writer lock. The changes
        /// tree is rewritten only when an xlink was found, since only xlink entries there carry
        /// specs. repSpecsTable must map every spec that appears; a missing key throws
        /// KeyNotFoundException.
        /// </summary>
        public void UpdateRepositorySpecsInTrees(
            WorkspaceInfo wkInfo,
            Dictionary<RepositorySpec, RepositorySpec> repSpecsTable)
        {
            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            WorkspaceTree.WriterLockInfo lockBeforeRepositoryBranch =
                workspaceTree.AcquireWriterLock();
            try
            {
                bool bContainsXlinks;
                UpdateWorkspaceTree(workspaceTree.UnsafeGetInternalNodeFromCmPath(
                    "/"), repSpecsTable, out bContainsXlinks);

                if (!bContainsXlinks)
                    return;

                UpdateChangedTree(workspaceTree.UnsafeGetInternalChangesTree(false), repSpecsTable);
                return;
            }
            finally
            {
                workspaceTree.ReleaseWriterLock(ref lockBeforeRepositoryBranch);
            }
        }

        /// <summary>
        /// Pre-order walk that records each xlink node. Once an xlink is met, mountId is replaced
        /// by a nested id built from its GUID, so xlinks found beneath it are tied to that xlink's
        /// mount. For example, an xlink at "/lib" under the root gets BuildForXlink(guid,
        /// WORKSPACE_ROOT), and one at "/lib/ext" nests under that.
        /// </summary>
        void FindXlinks(
            WorkspaceTree wkTree,
            MountPointId mountId,
            string parentCmPath,
            Client.Commands.WkTree.WorkspaceTreeNode wkNode,
            Client.Commands.Xlinks.WorkspaceXlinkList list)
        {
            string cmPath = Client.Common.WorkspacePath.CombineCmPath(parentCmPath, wkNode.Name);

            if (Client.Commands.WkTree.XlinkWorkspaceTreeNode.IsXlinkWkNode(wkNode))
            {
                Client.Commands.Xlinks.ClientXlink xlink =
                    ((Client.Commands.WkTree.XlinkWorkspaceTreeNode)
                      wkNode).Xlink;

                mountId = MountPointId.BuildForXlink(
                    xlink.GUID, mountId);

                Client.Commands.Xlinks.WorkspaceXlink wkXlink =
                    new Client.Commands.Xlinks.WorkspaceXlink();

                // The client xlink's data is copied into a new WorkspaceXlink. The
                // workspace-specific fields are then filled in from the walk.
                xlink.Copy(wkXlink);

                wkXlink.MountId = mountId;
                wkXlink.Path = cmPath;
                wkXlink.ParentItemId = wkNode.Parent.RevInfo.ItemId;

                // RelativePath is the path inside the enclosing mount rather than the full
                // workspace cm path.
                wkXlink.RelativePath =
                    Client.Common.WorkspacePath.CombineCmPath(
                        wkTree.GetMountPointRelativeOriginalCmPath(parentCmPath), wkNode.Name);

                list.Add(wkXlink);
            }

            if (!wkNode.HasChildren)
                return;

            foreach(Client.Commands.WkTree.WorkspaceTreeNode wkChildNode in wkNode.Children)
            {
                FindXlinks(wkTree, mountId, cmPath, wkChildNode, list);
            }
        }

        /// <summary>
        /// Breadth-first rewrite that updates the root first and then each child as it is dequeued.
        /// bContainsXlinks reports whether any xlink node was seen, so the caller can skip the
        /// changes tree.
        /// </summary>
        static void UpdateWorkspaceTree(
            Client.Commands.WkTree.WorkspaceTreeNode wkTree,
            Dictionary<RepositorySpec, RepositorySpec> repSpecsTable,
            out bool bContainsXlinks)
        {
            bContainsXlinks = false;

            Client.Commands.WkTree.WorkspaceTreeNode.Update.UpdateRepSpec(
                wkTree, repSpecsTable[wkTree.RepSpec]);

            if (!wkTree.HasChildren)
                return;

            Queue<Client.Commands.WkTree.WorkspaceTreeNode> nodesLevel =
                new Queue<Client.Commands.WkTree.WorkspaceTreeNode>();

            nodesLevel.Enqueue(wkTree);

            while (nodesLevel.Count > 0)
            {
                Client.Commands.WkTree.WorkspaceTreeNode node = nodesLevel.Dequeue();

                foreach (Client.Commands.WkTree.WorkspaceTreeNode childNode in node.Children)
                {
                    Client.Commands.WkTree.WorkspaceTreeNode.Update.UpdateRepSpec(
                        childNode, repSpecsTable[childNode.RepSpec]);

                    if (Client.Commands.WkTree.XlinkWorkspaceTreeNode.IsXlinkWkNode(childNode))
                    {
                        Client.Commands.Xlinks.ClientXlink xlink = Client.Commands.WkTree.XlinkWorkspaceTreeNode.GetXlink(childNode);
                        // The xlink's target spec is remapped too, not only the node's spec,
                        // through the same table.
                        xlink.RepSpec = repSpecsTable[xlink.RepSpec];
                        bContainsXlinks = true;
                    }

                    if (!childNode.HasChildren)
                        continue;

                    nodesLevel.Enqueue(childNode);
                }
            }
        }

        /// <summary>
        /// Breadth-first walk that remaps xlink specs only. The root entry itself is not inspected,
        /// and deleted entries are skipped.
        /// </summary>
        static void UpdateChangedTree(
            Client.Commands.Tree.TreeChangedNode root,
            Dictionary<RepositorySpec, RepositorySpec> repSpecsTable)
        {
            if (root == null || !root.HasChildren)
                return;

            Queue<Client.Commands.Tree.TreeChangedNode> nodesLevel =
                new Queue<Client.Commands.Tree.TreeChangedNode>();

            nodesLevel.Enqueue(root);

            while(nodesLevel.Count > 0)
            {
                Client.Commands.Tree.TreeChangedNode node = nodesLevel.Dequeue();

                foreach(Client.Commands.Tree.TreeChangedNode childNode in node.Children)
                {
                    if (childNode.Xlink != null && !childNode.Deleted)
                        childNode.Xlink.RepSpec = repSpecsTable[childNode.Xlink.RepSpec];

                    if (!childNode.HasChildren)
                        continue;

                    nodesLevel.Enqueue(childNode);
                }
            }
        }

        /// <summary>
        /// Logger for the timing line written by GetItemLastPath.
        /// </summary>
        static readonly Codice.LogWrapper.ILog logItemLast = LogWrapper.LogManager.GetLogger(
            "ItemLastPath");

        /// <summary>
        /// General logger; here only GetRepositoryFromPath writes to it.
        /// </summary>
        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("WorkspaceTreeHandler");
        /// <summary>
        /// Created lazily by Get and shared afterwards.
        /// </summary>
        static WorkspaceTreeHandler mInstance = null;
    }
}
