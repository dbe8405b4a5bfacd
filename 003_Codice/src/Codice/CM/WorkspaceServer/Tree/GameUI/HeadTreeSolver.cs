/*
 * Loads the tree of the workspace's root target, meaning its repository and changeset at "/", and
 * expands its xlinks through XlinksExpander. HeadTreeContent pairs the loaded tree with the
 * XlinkInfo list that the expander receives for filling. Each XlinkInfo holds an xlink, its mount
 * id and an exception. GetHeadConfigurationTree does this with configuration nodes and returns
 * only the tree. GetHeadTree and the internal GetHeadTreeContent use plain tree nodes, and the
 * internal method returns the xlink list as well.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.DataStore.Trees;
using Codice.CM.WorkspaceServer.Tree.GameUI.HeadTree;
using Codice.Client.Common.GameUI;

namespace Codice.CM.WorkspaceServer.Tree.GameUI
{
    using Client = Codice.Client;

    internal class HeadTreeContent<T>
    {
        internal T Tree;
        internal IList<XlinkInfo> Xlinks = new List<XlinkInfo>();
    }

    internal class XlinkInfo
    {
        internal Client.Commands.Xlinks.ClientXlink Xlink;
        internal MountPointId MountId;
        internal Exception ResolutionError;
    }

    public class HeadTreeSolver
    {
        public static ConfigurationTreeNode GetHeadConfigurationTree(WorkspaceInfo wkInfo)
        {
            TargetInfo rootTarget = TargetSolver.GetRootTargetInfo(wkInfo);

            // The root mount point is built from the repository spec, and its Id is passed to the
            // expander as the parent mount.
            MountPoint mount = MountPoint.BuildWorkspaceRootMountPoint(rootTarget.Repository.GetRepSpec());

            MountTreeContent<ConfigurationTreeNode> targetTreeContent = TargetTreeLoader.GetTargetConfigurationTree(
                    wkInfo, mount, rootTarget.Repository, rootTarget.Changeset, "/");

            // A null result here yields null. The plain-tree path has no such check.
            if (targetTreeContent == null)
                return null;

            HeadTreeContent<ConfigurationTreeNode> treeContent = new HeadTreeContent<ConfigurationTreeNode>();

            treeContent.Tree = targetTreeContent.Tree;

            ConfigurationNodeAdapter nodeAdapter = new ConfigurationNodeAdapter();

            // The root target's branch is passed for both branch arguments.
            XlinksExpander.ExpandXlinks(
                wkInfo, mount.Id,
                targetTreeContent.XlinkNodes,
                rootTarget.Branch, rootTarget.Branch,
                nodeAdapter, treeContent.Xlinks);

            // The collected xlink list is dropped; only the expanded tree is returned.
            return treeContent.Tree;
        }

        public static GameUITreeContent GetHeadTree(WorkspaceInfo wkInfo)
        {
            TargetInfo rootTarget = TargetSolver.GetRootTargetInfo(wkInfo);

            HeadTreeContent<TreeNode> treeContent = GetHeadTreeContent(wkInfo, rootTarget);

            GameUITreeContent result = new GameUITreeContent();
            result.RootRepInfo = rootTarget.Repository;
            result.ChangesetId = rootTarget.Changeset;
            result.Tree = treeContent.Tree;
            return result;
        }

        /// <summary>
        /// Resolves the root target itself for callers that need the xlink list along with the
        /// tree.
        /// </summary>
        internal static HeadTreeContent<TreeNode> GetHeadTreeContent(WorkspaceInfo wkInfo)
        {
            TargetInfo rootTarget = TargetSolver.GetRootTargetInfo(wkInfo);

            return GetHeadTreeContent(wkInfo, rootTarget);
        }

        static HeadTreeContent<TreeNode> GetHeadTreeContent(
            WorkspaceInfo wkInfo, TargetInfo rootTarget)
        {
            // The plain tree is loaded under MountPointId.WORKSPACE_ROOT rather than a mount built
            // from the repository spec.
            MountTreeContent<TreeNode> targetTreeContent = TargetTreeLoader.GetTargetTree(
                    wkInfo, MountPointId.WORKSPACE_ROOT,
                    rootTarget.Repository, rootTarget.Changeset, "/");

            HeadTreeContent<TreeNode> treeContent = new HeadTreeContent<TreeNode>();

            treeContent.Tree = targetTreeContent.Tree;

            TreeNodeAdapter nodeAdapter = new TreeNodeAdapter();

            XlinksExpander.ExpandXlinks(
                wkInfo, MountPointId.WORKSPACE_ROOT,
                targetTreeContent.XlinkNodes,
                rootTarget.Branch, rootTarget.Branch,
                nodeAdapter, treeContent.Xlinks);

            return treeContent;
        }
    }
}
