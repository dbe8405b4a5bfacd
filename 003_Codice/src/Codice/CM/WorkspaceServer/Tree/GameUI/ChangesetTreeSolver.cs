/*
 * Builds the tree of a given changeset for display and grafts each xlink's content under its xlink
 * node. GetTree takes only the repository from the workspace's root target and delegates to
 * GetTreeForMount. That method loads the tree at "/", then ExpandXlinks derives a mount id for
 * each xlink from its GUID and the parent mount id. ExpandXlink loads the linked tree, expands its
 * own xlinks first, and then moves its top-level children under the xlink node.
 */
using System.Collections.Generic;

using Codice.Client.Common.GameUI;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.DataStore.Trees;
using Codice.CM.WorkspaceServer.Tree.GameUI.HeadTree;

namespace Codice.CM.WorkspaceServer.Tree.GameUI
{
    using Client = Codice.Client;

    public class ChangesetTreeSolver
    {
        /// <summary>
        /// The changeset argument is used as given; only the repository is taken from the root
        /// target.
        /// </summary>
        public static GameUITreeContent GetTree(WorkspaceInfo wkInfo, int changeset)
        {
            TargetInfo rootTarget = TargetSolver.GetRootTargetInfo(wkInfo);

            return GetTreeForMount(
                wkInfo, MountPointId.WORKSPACE_ROOT,
                rootTarget.Repository, changeset);
        }

        public static GameUITreeContent GetTreeForMount(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            RepositoryInfo repInfo,
            int changeset)
        {
            MountTreeContent<TreeNode> targetTreeContent = TargetTreeLoader.
                GetTargetTree(
                    wkInfo, mountId, repInfo, changeset, "/");

            // Expansion starts from the requested mount id.
            ExpandXlinks(wkInfo, mountId, targetTreeContent.XlinkNodes);

            GameUITreeContent result = new GameUITreeContent();
            result.RootRepInfo = repInfo;
            result.ChangesetId = changeset;
            result.Tree = targetTreeContent.Tree;
            return result;
        }

        static void ExpandXlinks(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            IList<TreeNode> xlinkNodes)
        {
            // The foreach casts every entry to XlinkTreeNode, so the list is expected to hold only
            // xlink nodes.
            foreach (XlinkTreeNode xlinkNode in xlinkNodes)
            {
                MountPointId xlinkMountId = MountPointId.
                    BuildForXlink(xlinkNode.Xlink.GUID, mountId);

                // Any exception from one xlink, including one raised in a nested xlink, is
                // swallowed. That node stays unexpanded and the loop goes on with the rest.
                try
                {
                    ExpandXlink(wkInfo, xlinkMountId, xlinkNode);
                }
                catch
                {
                    continue;
                }
            }
        }

        static void ExpandXlink(
            WorkspaceInfo wkInfo,
            MountPointId xlinkMountId,
            XlinkTreeNode xlinkNode)
        {
            Client.Commands.Xlinks.ClientXlink xlink =
                (Client.Commands.Xlinks.ClientXlink)xlinkNode.Xlink;

            // Unresolved xlinks keep no children and no updated revision info.
            if (xlink.IsUnresolved)
                return;

            RepositoryInfo xlinkRepInfo =
                Client.Common.RepositorySpecResolverProvider.Get().GetRepInfo(xlink.RepSpec);

            MountTreeContent<TreeNode> targetTreeContent = TargetTreeLoader.
                GetTargetTree(wkInfo, xlinkMountId, xlinkRepInfo, xlink.ChangesetId, xlink.Root);

            // The xlink's own mount id is passed as the parent, so deeper xlinks get mount ids
            // chained from it.
            ExpandXlinks(wkInfo, xlinkMountId, targetTreeContent.XlinkNodes);

            // The xlink node takes the revision info of the linked tree's root.
            xlinkNode.UpdateRevisionInfo(targetTreeContent.Tree.RevInfo);

            if (!targetTreeContent.Tree.HasChildren)
                return;

            // Only the children of the loaded root are attached, so the linked root node itself
            // does not appear.
            foreach (TreeNode wkChild in targetTreeContent.Tree.Children)
                xlinkNode.AddChild(wkChild);
        }
    }
}
