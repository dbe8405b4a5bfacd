/*
 * Builds the server-side tree of a deleted item so that undoing a checkout can restore it.
 * GetDeletedTree chooses by item kind: a file becomes one node, and a game UI workspace directory
 * is rebuilt from the changed-node tree alone. An xlinked directory comes from the xlink's
 * changeset, and any other directory from its revision at the loaded changeset. Server trees are
 * walked to expand nested xlinks, and the collected xlink paths go to the cloaking step. Null
 * means the tree is skipped, because its changeset is flagged deleted or the item is cloaked.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Interfaces;
using Codice.Client.Common;
using Codice.Client.Common.Cloaked;
using Codice.Client.Common.Xlinks;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Matcher;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Unco
{
    internal class UncoTreeProvider
    {
        internal UncoTreeProvider(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler treeHandler,
            IRepositorySpecResolver repSpecResolver,
            IXlinkResolver xlinkResolver,
            IItemHandlerProvider itemHandlerProvider,
            ICloakedRulesLoader cloakedRulesLoader,
            UndoCheckoutCmdImpl.IDeletedChangeset deletedChangeset)
        {
            mWkInfo = wkInfo;
            mTreeHandler = treeHandler;
            mRepSpecResolver = repSpecResolver;
            mXlinkResolver = xlinkResolver;
            mItemHandlerProvider = itemHandlerProvider;
            mCloakedRulesLoader = cloakedRulesLoader;
            mDeletedChangeset = deletedChangeset;
        }

        /// <summary>
        /// A file or a game UI workspace directory always yields a node built locally, with no
        /// server call. Only the two server paths can give null.
        /// </summary>
        internal TreeNode GetDeletedTree(
            RepositorySpec repSpec,
            TreeChangedNode deleted,
            string cmPath,
            bool bHandleDeleteChangesets)
        {
            if (!deleted.IsDirectory())
                return BuildTreeNodeFromChangedNode(deleted);

            if (mTreeHandler.IsGameUIWorkspace(mWkInfo))
                return BuildServerTreeFromDeletedTree(deleted);

            if (deleted.Xlinked)
            {
                return GetXlinkServerTree(
                    cmPath, deleted.ClientXLink, deleted.ItemFSProtection,
                    bHandleDeleteChangesets);
            }

            return GetDirectoryServerTree(
                repSpec, deleted.RevInfo,
                deleted.ItemFSProtection, cmPath, bHandleDeleteChangesets);
        }

        /// <summary>
        /// The xlinked directory is the root of its own repository tree, so cloaking uses "/" as
        /// the relative path and cmPath as the mount path.
        /// </summary>
        TreeNode GetXlinkServerTree(
            string cmPath,
            ClientXlink clientXLink,
            int fsProtection,
            bool bHandleDeleteChangesets)
        {
            TreeNode serverTree = GetXlinkChangesetTree(cmPath, clientXLink, bHandleDeleteChangesets);
            if (serverTree == null)
                return null;

            serverTree.ItemFSProtection = fsProtection;

            List<string> xlinkPaths = new List<string>();
            ExplodeXlinks(
                cmPath, clientXLink.RepSpec, serverTree, xlinkPaths,
                bHandleDeleteChangesets);

            return CloakedTreeRetriever.CloakXlinks(
                cmPath,
                clientXLink.RepSpec,
                "/",
                serverTree,
                xlinkPaths,
                mCloakedRulesLoader);
        }

        internal TreeNode GetDirectoryServerTree(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            int fsProtection,
            string cmPath,
            bool bHandleDeleteChangesets)
        {
            // This is checked before any repository lookup, so a deleted changeset costs no server
            // call.
            if (IsDeletedChangeset(repSpec, revInfo.Changeset, bHandleDeleteChangesets))
                return null;

            RepositoryInfo repInfo = mRepSpecResolver.GetRepInfo(repSpec);
            IItemHandler itemHandler = mItemHandlerProvider.GetItemHandler(repInfo.Server);

            MountPointWithPath mountAndRelPath =
                mTreeHandler.GetMountPointFromCmPath(mWkInfo, cmPath);

            // cmPath is workspace-wide. The revision tree and the cloak match use the path
            // relative to its mount point, while xlink expansion below keeps the full cmPath.
            string relCmPath = mountAndRelPath.GetRelativeCmPath(cmPath);

            TreeNode serverTree = UncoRevisionTreeRetriever.GetRevisionTree(
                mountAndRelPath.MountPath,
                repInfo,
                revInfo,
                mTreeHandler.GetLoadedChangeset(mWkInfo, mountAndRelPath),
                relCmPath,
                itemHandler,
                mCloakedRulesLoader);

            // A missing tree is accepted only when cloak rules hide the path. Otherwise the
            // revision to restore cannot be found, and the undo stops with an exception.
            if (serverTree == null)
            {
                if (IsCloaked(repSpec, relCmPath, mCloakedRulesLoader))
                    return null;

                throw new CmClientException("REVISION_TO_RELOAD_NOT_FOUND");
            }

            serverTree.ItemFSProtection = fsProtection;

            List<string> xlinkPaths = new List<string>();
            ExplodeXlinks(cmPath, repSpec, serverTree, xlinkPaths, bHandleDeleteChangesets);

            return CloakedTreeRetriever.CloakXlinks(
                mountAndRelPath.MountPath,
                repSpec,
                relCmPath,
                serverTree,
                xlinkPaths,
                mCloakedRulesLoader);
        }

        /// <summary>
        /// Walks the tree breadth first with a queue of nodes paired with their full paths. Xlink
        /// children are recorded and expanded in place, not queued, since ExplodeXlink fills in
        /// their contents. Children without children are skipped. For example, cmPath "/src" with
        /// an xlink child "lib" adds "/src/lib" to xlinkPaths.
        /// </summary>
        void ExplodeXlinks(
            string cmPath,
            RepositorySpec repSpec,
            TreeNode serverTree,
            List<string> xlinkPaths,
            bool bHandleDeleteChangesets)
        {
            if (!serverTree.HasChildren)
                return;

            Queue<TreeNodeWithPath> nodes = new Queue<TreeNodeWithPath>();
            nodes.Enqueue(new TreeNodeWithPath(cmPath, serverTree));

            while (nodes.Count > 0)
            {
                TreeNodeWithPath nodeWithPath = nodes.Dequeue();

                foreach (TreeNode child in nodeWithPath.Node.Children)
                {
                    if (XlinkTreeNode.IsXlinkNode(child))
                    {
                        string xlinkCmPath = nodeWithPath.CmPath + "/" + child.Name;

                        xlinkPaths.Add(xlinkCmPath);

                        ExplodeXlink(
                            xlinkCmPath,
                            (XlinkTreeNode) child,
                            repSpec,
                            xlinkPaths,
                            bHandleDeleteChangesets);
                        continue;
                    }

                    if (!child.HasChildren)
                        continue;

                    string cmChildParentPath = nodeWithPath.CmPath +
                        "/" + child.Name;

                    nodes.Enqueue(new TreeNodeWithPath(cmChildParentPath, child));
                }
            }
        }

        /// <summary>
        /// Resolves the server xlink against the parent's repository and stores the result on the
        /// node. It then fetches the xlink's changeset tree and expands xlinks inside it using the
        /// xlink's own repository. Only then are that tree's children copied under the node, so
        /// nested xlinks are filled in first and their paths go into the same list.
        /// </summary>
        void ExplodeXlink(
            string mountPath,
            XlinkTreeNode xlinkNode,
            RepositorySpec parentRepSpec,
            List<string> xlinkPaths,
            bool bHandleDeleteChangesets)
        {
            ClientXlink clientXLink = mXlinkResolver.ConvertXlinkToClientXlink(
                xlinkNode.Xlink, parentRepSpec);

            xlinkNode.UpdateXlink(clientXLink);

            TreeNode xlinkServerTree = GetXlinkChangesetTree(
                mountPath, clientXLink, bHandleDeleteChangesets);

            // A deleted changeset leaves the xlink node in the tree with no children and no
            // updated revision info.
            if (xlinkServerTree == null)
                return;

            ExplodeXlinks(
                mountPath, clientXLink.RepSpec, xlinkServerTree, xlinkPaths,
                bHandleDeleteChangesets);

            xlinkNode.UpdateRevisionInfo(xlinkServerTree.RevInfo);

            if (!xlinkServerTree.HasChildren)
                return;

            foreach (TreeNode child in xlinkServerTree.Children)
                xlinkNode.AddChildWithoutChecks(child);
        }

        /// <summary>
        /// Unlike GetDirectoryServerTree, there is no cloak check here. Null comes back only for a
        /// deleted changeset, and a missing tree always throws.
        /// </summary>
        TreeNode GetXlinkChangesetTree(
            string mountPath,
            ClientXlink xlink,
            bool bHandleDeleteChangesets)
        {
            if (IsDeletedChangeset(xlink.RepSpec, xlink.ChangesetId, bHandleDeleteChangesets))
                return null;

            RepositoryInfo repInfo = mRepSpecResolver.GetRepInfo(xlink.RepSpec);
            IItemHandler itemHandler = mItemHandlerProvider.GetItemHandler(repInfo.Server);

            TreeNode xlinkServerTree = CloakedTreeRetriever.GetChangesetTree(
                mountPath,
                repInfo,
                xlink.ChangesetId,
                xlink.Root,
                TreeOptions.Recursive,
                itemHandler,
                mCloakedRulesLoader);

            if (xlinkServerTree == null)
                throw new CmClientException("REVISION_TO_RELOAD_NOT_FOUND");

            return xlinkServerTree;
        }

        bool IsDeletedChangeset(
            RepositorySpec repSpec, long changesetId, bool bHandleDeleteChangesets)
        {
            // Both the flag and a non-null checker are needed; if either is missing, every
            // changeset counts as present.
            return bHandleDeleteChangesets && mDeletedChangeset != null &&
                mDeletedChangeset.IsDeletedChangeset(repSpec, changesetId);
        }

        /// <summary>
        /// Copies the changed-node tree into plain tree nodes depth first, without server calls.
        /// The recursion depth equals the tree's depth.
        /// </summary>
        TreeNode BuildServerTreeFromDeletedTree(TreeChangedNode deleted)
        {
            TreeNode serverTree = BuildTreeNodeFromChangedNode(deleted);

            if (!deleted.HasChildren)
                return serverTree;

            foreach (TreeChangedNode deletedChild in deleted.Children)
                BuildServerTreeFromDeletedTree(deletedChild, serverTree);

            return serverTree;
        }

        void BuildServerTreeFromDeletedTree(
            TreeChangedNode chgNode, TreeNode serverParent)
        {
            TreeNode serverNode = BuildTreeNodeFromChangedNode(chgNode);
            serverParent.AddChild(serverNode);

            if (!chgNode.HasChildren)
                return;

            foreach (TreeChangedNode changedChild in chgNode.Children)
                BuildServerTreeFromDeletedTree(changedChild, serverNode);
        }

        TreeNode BuildTreeNodeFromChangedNode(TreeChangedNode chgNode)
        {
            TreeNode serverNode = new TreeNode(
                chgNode.Name, chgNode.RevInfo, chgNode.ItemFSProtection);

            // An xlinked node is replaced by an XlinkTreeNode built from the plain node and the
            // changed node's client xlink.
            if (chgNode.Xlinked)
                serverNode = new XlinkTreeNode(serverNode, chgNode.ClientXLink);

            return serverNode;
        }

        /// <summary>
        /// Merges workspace, client and global rules for the repository; with no rules at all, the
        /// path is never cloaked. The filter is built with the platform's path comparer, comparison
        /// and case-insensitivity setting.
        /// </summary>
        static bool IsCloaked(
            RepositorySpec repSpec,
            string cmPath,
            ICloakedRulesLoader cloakedRulesLoader)
        {
            List<string> rules = new List<string>();

            rules.AddRange(cloakedRulesLoader.GetWorkspaceRules());
            rules.AddRange(cloakedRulesLoader.GetClientRules());
            rules.AddRange(cloakedRulesLoader.GetGlobalRules(repSpec));

            if (rules.Count == 0)
                return false;

            Filter filter = new Filter(
                PathHelper.GetPathComparer(),
                PathHelper.GetPathComparison(),
                PathHelper.IsCaseInsensitiveFs());

            foreach (string rule in rules)
                filter.AddRule(rule);

            return PathMatcher.Match(filter, cmPath);
        }

        /// <summary>
        /// Pairs a queued node with its full cm path, so each child's path can be built as the
        /// parent path plus "/" plus the child's name.
        /// </summary>
        class TreeNodeWithPath
        {
            internal TreeNodeWithPath(string cmPath, TreeNode node)
            {
                mCmPath = cmPath;
                mNode = node;
            }

            internal string CmPath { get { return mCmPath; } }
            internal TreeNode Node { get { return mNode; } }

            TreeNode mNode;
            string mCmPath;
        }

        /// <summary>
        /// mDeletedChangeset may be null, in which case no changeset is treated as deleted.
        /// </summary>
        WorkspaceInfo mWkInfo;
        IWorkspaceTreeHandler mTreeHandler;
        IRepositorySpecResolver mRepSpecResolver;
        IXlinkResolver mXlinkResolver;
        IItemHandlerProvider mItemHandlerProvider;
        ICloakedRulesLoader mCloakedRulesLoader;
        UndoCheckoutCmdImpl.IDeletedChangeset mDeletedChangeset;
    }
}
