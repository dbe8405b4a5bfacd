/*
 * Saves and loads a workspace's tree and changed tree. WriteTrees converts the given trees into
 * the stored form, reading the drive workspace's internal tree under a reader lock. It then sets
 * or clears a full-update flag file and saves both trees. For Standard it records the loaded
 * changeset, and for the partial kinds it records a fixed marker instead. ReadTrees reverses this,
 * using that marker and the flag file to recover the workspace type, and both methods produce a
 * stamp of the tree file for IsLocallyChanged.
 */
using System;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Workspaces;
using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.DataStore.Configuration;
using Codice.CM.WorkspaceServer.Tree;


namespace VcsTray.CloudDrive.Monitoring
{
    internal static class UpdateBelbenexConnectionTrees
    {
        /// <summary>
        /// This is stored as the loaded changeset for Partial and PartialFullUpdate workspaces, and
        /// GetWorkspaceType reads it back to tell them from Standard.
        /// </summary>
        const long PARTIAL_LOADED_CS = -5;

        internal record TreesInfo(
            RepositoryInfo RootRepInfo,
            int LoadedChangesetId,
            BelbenexConnectionWorkspaceType WorkspaceType,
            TreeNode workspaceTree,
            WorkspaceTreeChangedNode ChangedTree,
            FileStamp TreeFileStamp);

        internal static FileStamp WriteTrees(
            RepositorySpec repSpec,
            int loadedChangesetId,
            BelbenexConnectionWorkspaceType workspaceType,
            TreeNode workspaceTree,
            WorkspaceTreeChangedNode changedTree,
            WorkspaceInfo belbenexWkInfo,
            WorkspaceInfo driveWkInfo)
        {
            // With no tree nothing is written and the returned stamp is null, so callers must
            // handle null.
            if (workspaceTree == null)
                return null;

            WorkspaceTreeNode convertedTree;

            IWorkspaceTreeHandler treeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
            // The lock covers only reading the drive workspace's internal tree and the conversion
            // that uses it. It is released in finally even if the conversion throws.
            treeHandler.AcquireReaderLock(driveWkInfo);
            try
            {
                WorkspaceTreeNode wkInternalTree = treeHandler.UnsafeGetInternalWorkspaceTreeNode(
                    driveWkInfo, driveWkInfo.ClientPath);

                convertedTree = ConvertVcsWorkspaceTrees.FromTreeNodeToWorkspaceTreeNode.Convert(
                    repSpec, workspaceTree, wkInternalTree, XlinkResolver.Get());
            }
            finally
            {
                treeHandler.ReleaseReaderLock(driveWkInfo);
            }

            TreeChangedNode convertedChangedTree = ConvertVcsWorkspaceTrees.FromWorkspaceTreeChangedNodeToTreeChangedNode.Convert(
                repSpec, changedTree, XlinkResolver.Get());

            // The lock file lives under the belbenex workspace and is handed to the save below.
            WorkspaceTreeMultiProcessLock treeLock = new(
                belbenexWkInfo, VcsWorkspaceFiles.GetTreeLockFilePath(belbenexWkInfo.ClientPath));

            string fullUpdateFlagFile = VcsWorkspaceFiles
                .GetFullUpdateFlagFilePath(belbenexWkInfo.ClientPath);

            // The flag file is updated before the save. Both Standard and Partial clear it, and
            // only PartialFullUpdate sets it.
            if (workspaceType == BelbenexConnectionWorkspaceType.PartialFullUpdate)
            {
                FullUpdateFlagStorage.Enable(fullUpdateFlagFile, belbenexWkInfo.ClientPath);
            }
            else
            {
                FullUpdateFlagStorage.Disable(fullUpdateFlagFile, belbenexWkInfo.ClientPath);
            }

            // Returns the stamp produced by the save. For example, a Standard tree at changeset
            // 120 stores 120, while either partial kind stores -5, so the real changeset id is not
            // kept for them.
            return WorkspaceDataStore.Get().SaveWorkspaceContent(
                belbenexWkInfo,
                VcsWorkspaceFiles.GetWorkspaceTreeFilePath(belbenexWkInfo.ClientPath),
                VcsWorkspaceFiles.GetChangedTreeFilePath(belbenexWkInfo.ClientPath),
                VcsWorkspaceFiles.GetTmpFile(belbenexWkInfo.ClientPath),
                VcsWorkspaceFiles.GetTmpFile(belbenexWkInfo.ClientPath),
                workspaceType == BelbenexConnectionWorkspaceType.Standard ? loadedChangesetId : PARTIAL_LOADED_CS,
                convertedTree,
                convertedChangedTree,
                new LocalItemIdSequencer(),
                /*isBig*/false,
                treeLock);
        }

        /// <summary>
        /// Only the workspace tree file is stamped and compared, so edits to the changed tree file
        /// alone are not detected.
        /// </summary>
        internal static bool IsLocallyChanged(
            FileStamp treeFileStamp,
            string belbenexWorkspacePath)
        {
            string currentTreePath = VcsWorkspaceFiles.GetWorkspaceTreeFilePath(belbenexWorkspacePath);
            FileStamp currentTreeFileStamp = new(currentTreePath);

            return !treeFileStamp.Equals(currentTreeFileStamp);
        }

        /// <summary>
        /// The tree lock is passed to the load so it follows the same locking as WriteTrees. The
        /// stamp is taken after loading.
        /// </summary>
        internal static TreesInfo ReadTrees(string belbenexWorkspacePath)
        {
            string currentTreePath = VcsWorkspaceFiles.GetWorkspaceTreeFilePath(belbenexWorkspacePath);
            WorkspaceInfo belbenexWorkspace = VcsWorkspaces.ReadVcsWorkspace(belbenexWorkspacePath);

            WorkspaceTreeMultiProcessLock treeLock = new(
                belbenexWorkspace, VcsWorkspaceFiles.GetTreeLockFilePath(belbenexWorkspacePath));

            WorkspaceContent wkContent = WorkspaceDataStore.Get().GetWorkspaceContent(
                belbenexWorkspace,
                currentTreePath,
                VcsWorkspaceFiles.GetChangedTreeFilePath(belbenexWorkspace.ClientPath),
                new LocalItemIdSequencer(),
                TreeRevisionInfoCacheFactory.Get(),
                treeLock);

            // The stored value is narrowed to int. For partial workspaces it holds the -5 marker,
            // not a changeset id.
            int loadedChangesetId = (int)wkContent.LoadedChangesetId;

            RepositoryInfo rootRepInfo = RepositorySpecResolverProvider.Get().GetRepInfo(wkContent.WkTree.RepSpec);
            TreeNode workspaceTree = ConvertVcsWorkspaceTrees.FromWorkspaceTreeNodeToTreeNode.Convert(wkContent.WkTree);
            WorkspaceTreeChangedNode changedTree = ConvertVcsWorkspaceTrees.FromTreeChangedNodeToWorkspaceTreeChangedNode.Convert(wkContent.ChgTree);

            return new TreesInfo(
                rootRepInfo,
                loadedChangesetId,
                GetWorkspaceType(loadedChangesetId, belbenexWorkspace.ClientPath),
                workspaceTree,
                changedTree,
                new FileStamp(currentTreePath));
        }

        /// <summary>
        /// For example, -5 with the flag enabled gives PartialFullUpdate, and -5 without the flag
        /// gives Partial. Any other value, such as 120, gives Standard without checking the flag
        /// file.
        /// </summary>
        static BelbenexConnectionWorkspaceType GetWorkspaceType(
            int loadedChangesetId,
            string vcsWkPath)
        {
            if (loadedChangesetId != PARTIAL_LOADED_CS)
                return BelbenexConnectionWorkspaceType.Standard;

            string fullUpdateFlagFile = VcsWorkspaceFiles.GetFullUpdateFlagFilePath(vcsWkPath);
            return !FullUpdateFlagStorage.IsEnabled(fullUpdateFlagFile) ?
                BelbenexConnectionWorkspaceType.Partial :
                BelbenexConnectionWorkspaceType.PartialFullUpdate;
        }
    }
}
