/*
 * Contract for the workspace tree store. It joins item, mount, loaded-changeset and node finding
 * through its four base interfaces. It adds node updates, moves, status and change trees,
 * working-branch and xlink lookups, mount resolvers and loaded-item queries. Every member takes a
 * WorkspaceInfo except the GetMountPointResolver overload that takes a mount list. Reader locking
 * is exposed as separate acquire and release calls, so pairing them is left to the caller.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

using Codice.Client.Commands.Xlinks;

using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Tree;

namespace Codice.Client.Commands
{
    /// <summary>
    /// Inherits every member of the four finder interfaces, so an implementation also serves as
    /// each of them.
    /// </summary>
    public interface IWorkspaceTreeHandler :
        IWorkspaceItemFinder, IWorkspaceMountFinder,
        IWorkspaceLoadedChangesetFinder, IWorkspaceWkNodeFinder
    {
        RepositoryInfo GetRepositoryFromPath(WorkspaceInfo wkInfo, string path);

        WorkspaceTreeNode WkGetWorkspaceTreeNode(
            WorkspaceInfo wkInfo, string path);

        /// <summary>
        /// UpdateNode takes the whole node; the two variants below also touch the changed tree, the
        /// second by path and protection value.
        /// </summary>
        void UpdateNode(WorkspaceInfo wkInfo, WorkspaceTreeNode wkNode);

        void UpdateNodeInWorkspaceTreeAndChangedTree(
            WorkspaceInfo wkInfo, WorkspaceTreeNode wkNode);

        void UpdateFsProtectionInWorkspaceTreeAndChangedTree(
            WorkspaceInfo wkInfo, string path, int fsProtection);

        void Move(WorkspaceInfo wkInfo, string oldPath, string newPath);

        WorkspaceTreeNode GetWorkspaceContentForItem(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            object itemId);

        long GetWorkspaceContentCount(WorkspaceInfo wkInfo, string path);

        /// <summary>
        /// Takes a non-generic IList of paths.
        /// </summary>
        void DeleteWorkspaceRevisions(
            WorkspaceInfo wkInfo, IList paths);

        IList WkGetCheckedOutRevisions(WorkspaceInfo wkInfo);

        /// <summary>
        /// Takes the repository first and the workspace second, with an array of item ids, and
        /// returns an array of paths.
        /// </summary>
        string[] GetItemLastPath(RepositoryInfo repInfo,
            WorkspaceInfo wkInfo, long[] itemIds);

        IList GetWorkspaceStatus(WorkspaceInfo wkInfo, bool bSelector);

        IList GetRepositoriesFromWorkspace(WorkspaceInfo wkInfo);

        void SaveTree(WorkspaceInfo wkInfo);

        TreeChangedNode GetChangesTree(WorkspaceInfo wkInfo);

        /// <summary>
        /// Skipped errors come back through the out list ignoredErrors, which C# requires the
        /// method to assign before returning.
        /// </summary>
        TreeChangedNode GetChangesTreeForPaths(
            WorkspaceInfo wkInfo, string[] paths, bool bRecursive,
            bool bIgnoreErrors, out List<ItemError> ignoredErrors);

        TreeChangedNode GetChangedNodeForPath(
            WorkspaceInfo wkInfo, string path);

        /// <summary>
        /// Get and TryGet pairs for the working branch, each addressed by path or by mount.
        /// </summary>
        BranchInfo GetWorkingBranch(WorkspaceInfo wkInfo, string path);

        BranchInfo GetWorkingBranch(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount);

        BranchInfo TryGetWorkingBranch(WorkspaceInfo wkInfo, string path);

        BranchInfo TryGetWorkingBranch(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount);

        void UpdateLoadedChangeset(
            WorkspaceInfo wkInfo, long csetId);

        /// <summary>
        /// Mounts and trees arrive as two separate lists, together with the bPreserveCheckouts
        /// flag.
        /// </summary>
        void OverrideLoadedDirectoryRevisions(
            WorkspaceInfo wkInfo,
            List<MountPoint> mounts,
            List<TreeNode> trees,
            bool bPreserveCheckouts);

        long GetLoadedBranchIdBasedOnChanges(WorkspaceInfo wkInfo);

        bool HasChanges(WorkspaceInfo wkInfo);

        WorkspaceXlinkList GetWorkspaceXlinks(
            WorkspaceInfo wkInfo);

        ClientXlink GetXlinkFromPath(
            WorkspaceInfo wkInfo, string wkPath);

        ClientXlink GetXlinkForCmPath(
            WorkspaceInfo wkInfo, string cmPath);

        ClientXlink GetXlinkForMountPointId(
            WorkspaceInfo wkInfo, MountPointId mountId);

        /// <summary>
        /// One resolver is built from the workspace, and the overload below builds one from an
        /// explicit mount list without a WorkspaceInfo.
        /// </summary>
        IMountPointResolver GetMountPointResolver(
            WorkspaceInfo wkInfo);

        IMountPointResolver GetMountPointResolver(
            IList<MountPointWithPath> mountPoints);

        string GetMountPointRootPathFromPath(
            WorkspaceInfo wkInfo, string wkPath);

        string GetMountPointRelativeOriginalCmPath(
            WorkspaceInfo wkInfo, string cmPath);

        IDictionary GetLoadedItems(
            WorkspaceInfo wkInfo, MountPointWithPath mount);

        void CleanWorkspaceForNewRepository(
            WorkspaceInfo wkInfo,
            RepositoryInfo newRepInfo,
            TreeNode newRepRoot);

        WktreeNodeStatus GetWorkspaceTreeNodeStatus(
            WorkspaceInfo wkInfo, string wkPath);

        /// <summary>
        /// Returns the item id as an object and the mount id through an out parameter.
        /// </summary>
        object GetItemIdWithMountPointIdFromPath(
            WorkspaceInfo wkInfo, string wkPath, out MountPointId mountId);

        /// <summary>
        /// Returns a checker for one mount; IWorkspaceTreeOperationsChecker declares a Close call.
        /// </summary>
        IWorkspaceTreeOperationsChecker GetWorkspaceTreeOperationsChecker(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount);

        void SetAsGameUIWorkspace(WorkspaceInfo wkInfo);
        bool IsGameUIWorkspace(WorkspaceInfo wkInfo);

        /// <summary>
        /// AcquireReaderLock and ReleaseReaderLock both take only the workspace; the
        /// Unsafe-prefixed getters are declared between them.
        /// </summary>
        void AcquireReaderLock(WorkspaceInfo wkInfo);

        TreeChangedNode UnsafeGetInternalChangesTree(WorkspaceInfo wkInfo);

        WorkspaceTreeNode UnsafeGetInternalWorkspaceTreeNode(
            WorkspaceInfo wkInfo, string path);

        WorkspaceTreeNode UnsafeGetInternalNodeFromCmPath(
            WorkspaceInfo wkInfo, string cmPath);

        void ReleaseReaderLock(WorkspaceInfo wkInfo);

        LocalItemIdSequencer GetInternalWorkspaceLocalItemIdSequencer(
            WorkspaceInfo wkInfo);

        /// <summary>
        /// Takes a dictionary whose keys and values are both RepositorySpec.
        /// </summary>
        void UpdateRepositorySpecsInTrees(
            WorkspaceInfo wkInfo, Dictionary<RepositorySpec, RepositorySpec> repSpecsTable);
    }
}
