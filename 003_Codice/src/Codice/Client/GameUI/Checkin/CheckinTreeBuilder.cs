/*
 * Splits a changed-node tree into a CheckinTree with one node per checked-in mount. The root tree
 * wraps the workspace mount. A breadth-first walk then turns each xlinked node into a child
 * CheckinTree and recurses into it, so nested xlinks become grandchildren. The before-trigger
 * entry point uses head changeset -1 and an empty ConfirmedMounts, leaves the changed-node tree's
 * structure unchanged, and gives children no branch. The checkin entry point replaces each xlink
 * subtree in its parent with a leaf node and resets the subtree's own root.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.Client.GameUI.Checkin
{
    public static class CheckinTreeBuilder
    {
        public static CheckinTree BuildCheckinTreeForBeforeTrigger(
            RepositorySpec repSpec,
            BranchInfo workingBranch,
            TreeChangedNode headChgTree,
            WorkspaceXlinkList xlinks,
            ILocalCmPathResolver localPathResolver)
        {
            IRepositorySpecResolver repositorySpecResolver = RepositorySpecResolverProvider.Get();

            CheckinTree ret = BuildRootCheckinTree(
                headChgTree, repSpec, workingBranch, -1, repositorySpecResolver);

            // A new, empty ConfirmedMounts is passed, so no xlink is skipped here because of a
            // user confirmation.
            ConfirmedMounts confirmedMounts = new ConfirmedMounts();
            SplitXlinksAsChildrenTrees(
                ret, workingBranch, confirmedMounts, xlinks, true,
                repositorySpecResolver, localPathResolver);
            return ret;
        }

        public static CheckinTree BuildCheckinTree(
            RepositorySpec repSpec,
            BranchInfo workingBranch,
            long headCset,
            TreeChangedNode headChgTree,
            ConfirmedMounts confirmedMounts,
            WorkspaceXlinkList xlinks,
            ILocalCmPathResolver localPathResolver)
        {
            IRepositorySpecResolver repositorySpecResolver = RepositorySpecResolverProvider.Get();

            CheckinTree ret = BuildRootCheckinTree(
                headChgTree, repSpec, workingBranch, headCset, repositorySpecResolver);

            SplitXlinksAsChildrenTrees(
                ret, workingBranch, confirmedMounts, xlinks, false,
                repositorySpecResolver, localPathResolver);
            return ret;
        }

        static void SplitXlinksAsChildrenTrees(
            CheckinTree parentTree,
            BranchInfo rootBrInfo,
            ConfirmedMounts confirmedMounts,
            WorkspaceXlinkList xlinks,
            bool bReadOnlyChangedTree,
            IRepositorySpecResolver repositoryProvider,
            ILocalCmPathResolver localPathResolver)
        {
            // With no changes under the head node, the tree keeps no children.
            if (parentTree.HeadChgTree == null ||
                !parentTree.HeadChgTree.HasChildren)
                return;

            // Breadth-first walk over the descendants of the head node; the head node itself is
            // never checked for an xlink.
            Queue<TreeChangedNode> queue = new Queue<TreeChangedNode>();

            foreach (TreeChangedNode child in parentTree.HeadChgTree.Children)
                queue.Enqueue(child);

            while (queue.Count > 0)
            {
                TreeChangedNode currentNode = queue.Dequeue();

                // The source side of a move is skipped, together with everything beneath it.
                if (currentNode.MovedSrc)
                    continue;

                if (currentNode.Xlinked)
                {
                    // An Xlink, we need to create a new tree
                    CheckinTree xlinkTree = BuildChildCheckinTree(
                        parentTree.Mount.Id,
                        currentNode,
                        rootBrInfo,
                        parentTree.BrInfo,
                        confirmedMounts,
                        xlinks,
                        bReadOnlyChangedTree,
                        repositoryProvider,
                        localPathResolver);

                    // A null tree means the xlink was left out of the checkin; its node has
                    // already been cleared in BuildChildCheckinTree.
                    if (xlinkTree == null)
                        continue;

                    parentTree.AddChild(xlinkTree);
                    xlinkTree.XlinkNode = BuildXlinkLeafNode(xlinkTree.HeadChgTree);

                    // Order matters: ReplaceNodeInTree reads the subtree's Parent to put the leaf
                    // in its place, and only then is the subtree reset into a nameless,
                    // normal-status root for its own mount.
                    if (!bReadOnlyChangedTree)
                    {
                        ReplaceNodeInTree(xlinkTree.HeadChgTree, xlinkTree.XlinkNode);
                        RootifyNode(xlinkTree.HeadChgTree);
                    }

                    // The recursion uses the child tree as the parent, so nested xlink mount ids
                    // are built under this xlink's mount id. Nodes under the xlink are not queued
                    // in this loop.
                    SplitXlinksAsChildrenTrees(
                        xlinkTree, rootBrInfo, confirmedMounts, xlinks, bReadOnlyChangedTree,
                        repositoryProvider, localPathResolver);
                    continue;
                }

                // Deleted directories and leaf nodes are not walked further.
                if (currentNode.Deleted ||
                    currentNode.HasChildren == false)
                    continue;

                foreach (TreeChangedNode child in currentNode.Children)
                    queue.Enqueue(child);
            }
        }

        static CheckinTree BuildRootCheckinTree(
            TreeChangedNode headChgTree,
            RepositorySpec repSpec,
            BranchInfo workingBranch,
            long headCset,
            IRepositorySpecResolver repositoryProvider)
        {
            CheckinTree result = new CheckinTree();
            result.Mount = MountPointWithPath.BuildWorkspaceRootMountPoint(repSpec);
            result.RepInfo = repositoryProvider.GetRepInfo(repSpec);
            result.HeadChgTree = headChgTree;
            result.BrInfo = workingBranch;
            result.HeadChangeset = headCset;
            return result;
        }

        /// <summary>
        /// Returns null and clears the node's revision and children when the mount was confirmed as
        /// excluded, or when the xlink is not writable, is deleted, or has no changes beneath it.
        /// In that case an added xlink gets its Xlink data reloaded from the workspace list by
        /// mount id.
        /// </summary>
        static CheckinTree BuildChildCheckinTree(
            MountPointId parentMountId,
            TreeChangedNode headChgTree,
            BranchInfo rootWorkingBranch,
            BranchInfo parentBranchInfo,
            ConfirmedMounts confirmedMounts,
            WorkspaceXlinkList xlinks,
            bool bReadOnlyChangedTree,
            IRepositorySpecResolver repositoryProvider,
            ILocalCmPathResolver localPathResolver)
        {
            MountPointId xlinkMountId = MountPointId.BuildForXlink(
                headChgTree.ClientXLink.GUID, parentMountId);

            if (confirmedMounts.IsConfirmed(xlinkMountId))
            {
                headChgTree.RevInfo = null;
                headChgTree.ClearChildren();

                // Keep out of the checkin according to the user confirmation
                return null;
            }

            if (!(headChgTree.Xlink.Writable && !headChgTree.Deleted) ||
                !headChgTree.HasChildren)
            {
                headChgTree.RevInfo = null;
                headChgTree.ClearChildren();

                if (headChgTree.Added)
                    headChgTree.Xlink = xlinks.GetById(xlinkMountId);

                return null;
            }

            CheckinTree result = new CheckinTree();
            result.Mount = BuildMountPointForXlink(
                parentMountId, xlinkMountId, headChgTree.ClientXLink, localPathResolver);
            result.RepInfo = repositoryProvider.GetRepInfo(headChgTree.ClientXLink.RepSpec);
            result.HeadChgTree = headChgTree;

            // A branch is resolved only when the parent has one and the tree is not read-only.
            // Otherwise BrInfo stays null, so the child reports IsShelve.
            if (parentBranchInfo != null && !bReadOnlyChangedTree)
            {
                result.BrInfo = GetXlinkBranchInfo(
                    headChgTree, rootWorkingBranch, parentBranchInfo);
            }
            // The xlink's target changeset becomes the child's head changeset.
            result.HeadChangeset = headChgTree.ClientXLink.ChangesetId;
            return result;
        }

        /// <summary>
        /// The leaf keeps the xlink's name, status and checked-out flag, has no children, and gets
        /// new, empty checkin data.
        /// </summary>
        static TreeChangedNode BuildXlinkLeafNode(TreeChangedNode chg)
        {
            TreeChangedNode result = new TreeChangedNode(chg.ClientXLink);
            result.Name = chg.Name;
            result.Status = chg.Status;
            result.CheckinData = new CheckinItemData();
            result.CheckedOut = chg.CheckedOut;
            return result;
        }

        /// <summary>
        /// The xlink's cm path is resolved inside the parent mount from the xlink GUID.
        /// </summary>
        static MountPointWithPath BuildMountPointForXlink(
            MountPointId parentMountId,
            MountPointId xlinkMountId,
            ClientXlink clientXlink,
            ILocalCmPathResolver localPathResolver)
        {
            string xlinkCmPath = localPathResolver.GetItemCmPath(parentMountId, clientXlink.GUID);
            return new MountPointWithPath(xlinkMountId, clientXlink.RepSpec, xlinkCmPath);
        }

        /// <summary>
        /// The rules updater receives any expansion-rule change made during branch expansion and
        /// stores it on this node's ClientXLink.
        /// </summary>
        static BranchInfo GetXlinkBranchInfo(
            TreeChangedNode chgNode, BranchInfo rootBrInfo, BranchInfo parentBrInfo)
        {
            XlinkRulesUpdater rulesUpdater = new XlinkRulesUpdater(chgNode);
            return ClientXlinkBranchExpander.GetXlinkExpansionBranchInfo(
                string.Empty, chgNode.ClientXLink, rootBrInfo, parentBrInfo, true, rulesUpdater);
        }

        /// <summary>
        /// Requires oldNode to have a parent. The new node is added through AddChild rather than at
        /// the removed node's position.
        /// </summary>
        static void ReplaceNodeInTree(TreeChangedNode oldNode, TreeChangedNode newNode)
        {
            TreeChangedNode parent = oldNode.Parent;
            parent.RemoveChild(oldNode);
            parent.AddChild(newNode);
        }

        /// <summary>
        /// Clears the name, the xlink data and the status, so the node can serve as the root of its
        /// own mount's tree.
        /// </summary>
        static void RootifyNode(TreeChangedNode changedNode)
        {
            changedNode.Name = string.Empty;
            changedNode.Xlink = null;
            changedNode.Status = TreeNodeStatus.Normal;
        }
    }
}
