/*
 * Handles a partial update whose paths all lie inside one xlinked mount.
 * AreAllItemsInsideSameXlink checks the paths and records the shared mount and each path relative
 * to it. BuildOutOfDateItems takes that Items object and compares the mount's workspace subtree
 * and pending changes with the mount's tree at the target changeset. It then narrows the result to
 * the requested paths. The Items object must come from a true result of the first call, since the
 * second reads its Mount without checking for null.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common.GameUI;
using Codice.Client.GameUI.Update;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Update.Partial;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.DataStore.Configuration;
using Codice.CM.WorkspaceServer.Tree;
using Codice.CM.WorkspaceServer.Tree.GameUI;
using Codice.CM.WorkspaceServer.Tree;

namespace Codice.Client.BaseCommands
{
    static class PartialUpdateForXlinkedItems
    {
        internal static bool AreAllItemsInsideSameXlink(
            WorkspaceInfo wkInfo, List<string> paths, out Items itemsToUpdate)
        {
            itemsToUpdate = new Items();

            // With no paths there is nothing to confine to an xlink, so the caller falls back to
            // the general update.
            if (paths == null || paths.Count == 0)
                return false;

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            foreach (string path in paths)
            {
                string cmPath = WorkspacePath.ClientToCM(path, wkInfo.ClientPath);

                MountPointWithPath mountPoint =
                    wkTreeHandler.GetMountPointFromCmPath(wkInfo, cmPath);

                if (mountPoint == null)
                    return false;

                // Paths in the root mount are not inside an xlink.
                if (mountPoint.IsRoot)
                    return false;

                // The first path fixes the mount; any later path in a different mount, compared by
                // Equals, makes the result false. On any false result itemsToUpdate may already
                // hold entries from earlier paths.
                if (itemsToUpdate.Mount != null && !itemsToUpdate.Mount.Equals(mountPoint))
                    return false;

                itemsToUpdate.Mount = mountPoint;

                WorkspaceTreeNode wkTree = wkTreeHandler.GetWorkspaceTree(wkInfo, path, false);

                if (wkTree == null || wkTree.RevInfo == null)
                    return false;

                itemsToUpdate.Revisions.Add(wkTree.RevInfo);

                // Revisions and RelativeCmPaths grow in step, one entry per path.
                itemsToUpdate.RelativeCmPaths.Add(
                    itemsToUpdate.Mount.GetRelativeCmPath(cmPath));
            }

            return true;
        }

        internal static OutOfDateItems BuildOutOfDateItems(
            WorkspaceInfo wkInfo,
            Items items,
            int changeset)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(items.Mount.RepSpec.Server);

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(items.Mount.RepSpec);

            TreeContent selectorContent = SelectorSolver.GetSelectorContent(
                repInfo, changeset, "/", true);

            // The mount's cm path is turned into a workspace path. That path roots both the
            // workspace tree loaded next and the selected paths built after the calculation.
            string xlinkWkPath = WorkspacePath.GetWorkspacePathFromCmPath(
                wkInfo.ClientPath,
                items.Mount.MountPath,
                Path.DirectorySeparatorChar);

            TreeNode workspaceTree = LoadWorkspaceTree.AsTree(
                wkInfo, xlinkWkPath);

            // Target-side tree for the mount at the requested changeset.
            GameUITreeContent mountChangesets = ChangesetTreeSolver.GetTreeForMount(wkInfo,
                items.Mount.Mount.Id, repInfo, changeset);

            OutOfDateItems result = null;
            List<ErrorMessage> errorMessages = new List<ErrorMessage>();

            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            wkTreeHandler.AcquireReaderLock(wkInfo);

            TreeChangedNode changes;

            try
            {
                // Only the pending-changes subtree at the mount path is used; the cast throws if
                // the node found there is not a TreeChangedNode.
                changes = (TreeChangedNode)TreeWalker.GetNodeForPath(
                    items.Mount.MountPath,
                    wkTreeHandler.UnsafeGetInternalChangesTree(wkInfo));

                result = OutOfDateCalculator.CalculateOutOfDateItemsForMount(
                    items.Mount,
                    wkInfo.ClientPath,
                    workspaceTree,
                    mountChangesets.Tree,
                    changes,
                    FullyCheckedDirectoriesStorage.Load(wkInfo),
                    errorMessages,
                    new OutOfDateCalculator.InvolvedChangedItems(),
                    GetOutOfDateCalculatorOptions.ForWorkspace(wkInfo),
                    PathHelper.GetPathComparison(),
                    PathHelper.GetPathSorter());
            }
            finally
            {
                wkTreeHandler.ReleaseReaderLock(wkInfo);
            }

            // Each recorded relative path is rebuilt under the mount's workspace path so the
            // filter can select the requested items.
            List<string> wkPaths = items.RelativeCmPaths.Select(p =>
                WorkspacePath.GetWorkspacePathFromCmPath(
                    xlinkWkPath, p, Path.DirectorySeparatorChar)).ToList();

            SelectedItemsCache selectedItems = BuildSelectedItemsCache.FromWorkspace(
                wkInfo, wkPaths);

            PartialUpdateFilter.FilterSelectedOutOfDateItems(
                wkInfo.ClientPath,
                result,
                selectedItems,
                false,
                errorMessages,
                PathHelper.GetPathSorter());

            return result;
        }

        /// <summary>
        /// Filled by AreAllItemsInsideSameXlink: Mount is the single shared mount, and both lists
        /// hold one entry per requested path, in request order.
        /// </summary>
        internal class Items
        {
            internal MountPointWithPath Mount;
            internal List<RevisionInfo> Revisions = new List<RevisionInfo>();
            internal List<string> RelativeCmPaths = new List<string>();
        }
    }
}
