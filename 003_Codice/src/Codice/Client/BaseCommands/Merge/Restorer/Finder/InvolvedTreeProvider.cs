/*
 * Builds one server tree that spans all involved mounts. The first mount's tree is loaded,
 * recursively, at the changeset loaded in the workspace. Xlink nodes are then visited breadth
 * first and each one is resolved. A resolved xlink gets its target tree's contents grafted in only
 * when its mount id is in the involved list; the others get only their target root revision.
 * Nested xlinks are queued from each grafted tree.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Merge.Restorer.Finder
{
    public class InvolvedTreeProvider
    {
        public InvolvedTreeProvider(
            WorkspaceInfo wkInfo,
            IWorkspaceLoadedChangesetFinder loadedCsetFinder)
        {
            mWkInfo = wkInfo;
            mLoadedCsetFinder = loadedCsetFinder;
        }

        /// <summary>
        /// The list must hold at least one mount, and element 0 is treated as the root. With a
        /// single mount, no xlink is expanded.
        /// </summary>
        public TreeNode GetTreeForInvolvedMounts(IList<MountPointWithPath> involvedMounts)
        {
            TreeNode baseTree = GetBaseTree(involvedMounts[0]);

            if (involvedMounts.Count > 1)
                ExplodeInvolvedMounts(involvedMounts[0], baseTree, involvedMounts);

            return baseTree;
        }

        TreeNode GetBaseTree(MountPointWithPath mount)
        {
            long baseCset = mLoadedCsetFinder.GetLoadedChangeset(mWkInfo, mount);
            // -1 means no loaded changeset was found, and the message then carries -1 with the
            // repository.
            if (baseCset == -1)
            {
                throw new CmClientException("CSET_TREE_CANNOT_BE_LOADED",
                    string.Format("{0}@{1}", baseCset, mount.RepSpec.ToDisplayString()));
            }

            return GetServerTree(mount.RepSpec, baseCset, true);
        }

        void ExplodeInvolvedMounts(
            MountPointWithPath mount,
            TreeNode node,
            IList<MountPointWithPath> involvedMounts)
        {
            var mountInfo = new MountInfo();
            mountInfo.Mount = mount.Mount;
            // This gathers only the nearest xlink nodes, since GetXlinks does not look below an
            // xlink.
            mountInfo.Xlinks = GetXlinks(node);

            var queue = new Queue<MountInfo>();
            queue.Enqueue(mountInfo);

            while (queue.Count > 0)
            {
                mountInfo = queue.Dequeue();

                foreach (XlinkTreeNode xlinkNode in mountInfo.Xlinks)
                {
                    ClientXlink resolvedXlink = XlinkResolver.Get().ConvertXlinkToClientXlink(
                        xlinkNode.Xlink, mountInfo.Mount.RepSpec);

                    // The node keeps the resolved client xlink, so later readers see its resolved
                    // repository and changeset.
                    xlinkNode.UpdateXlink(resolvedXlink);

                    MountPointId xlinkMountId = MountPointId.BuildForXlink(
                        resolvedXlink.GUID, mountInfo.Mount.Id);

                    bool isXlinkContentNeeded = IsXlinkContentNeeded(xlinkMountId, involvedMounts);

                    // Xlinks that are not needed fetch a non-recursive tree, which is enough to
                    // set the node's revision below.
                    TreeNode xlinkContent = GetServerTree(
                        resolvedXlink.RepSpec,
                        resolvedXlink.ChangesetId,
                        isXlinkContentNeeded);

                    // Every xlink node gets its target root revision, whether or not its content
                    // is grafted in.
                    xlinkNode.RevInfo = xlinkContent.RevInfo;

                    if (!isXlinkContentNeeded)
                        continue;

                    // The xlinked root's children now sit under the xlink node itself, so one tree
                    // spans both repositories.
                    CopyChildren(xlinkContent, xlinkNode);

                    var xlinkMountInfo = new MountInfo();
                    xlinkMountInfo.Mount = new MountPoint(xlinkMountId, resolvedXlink.RepSpec);
                    xlinkMountInfo.Xlinks = GetXlinks(xlinkContent);

                    // Mounts without nested xlinks are not queued, which ends that branch.
                    if (xlinkMountInfo.Xlinks.Count == 0)
                        continue;

                    queue.Enqueue(xlinkMountInfo);
                }
            }
        }

        /// <summary>
        /// This is a linear scan comparing mount ids with MountPointId.Equals.
        /// </summary>
        bool IsXlinkContentNeeded(
            MountPointId xlinkMountId,
            IList<MountPointWithPath> involvedMounts)
        {
            foreach (MountPointWithPath mount in involvedMounts)
            {
                if (xlinkMountId.Equals(mount.Id))
                    return true;
            }

            return false;
        }

        void CopyChildren(TreeNode xlinkTree, XlinkTreeNode xlinkNode)
        {
            if (!xlinkTree.HasChildren)
                return;

            foreach (TreeNode child in xlinkTree.Children)
                xlinkNode.AddChildWithoutChecks(child);
        }

        /// <summary>
        /// The walk is breadth first from the root, whose own type is not tested. Xlink nodes are
        /// collected but not entered, so nested xlinks are found later from their own fetched tree.
        /// </summary>
        IList<XlinkTreeNode> GetXlinks(TreeNode tree)
        {
            IList<XlinkTreeNode> result = new List<XlinkTreeNode>();
            if (!tree.HasChildren)
                return result;

            Queue<TreeNode> queue = new Queue<TreeNode>();
            queue.Enqueue(tree);

            while (queue.Count > 0)
            {
                TreeNode node = queue.Dequeue();

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                {
                    if (XlinkTreeNode.IsXlinkNode(child))
                    {
                        result.Add((XlinkTreeNode)child);
                        continue;
                    }

                    queue.Enqueue(child);
                }
            }

            return result;
        }

        TreeNode GetServerTree(
            RepositorySpec repSpec,
            long csetId,
            bool bRecursive)
        {
            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

            TreeOptions options = bRecursive ? TreeOptions.Recursive : TreeOptions.None;
            // DontAllowPrune is always added, with or without recursion.
            options |= TreeOptions.DontAllowPrune;

            TreeNode changesetTree = CmConnection.Get().GetItemHandler(repSpec.Server).
                GetChangesetTree(repInfo.Id, csetId, "/", options);

            if (changesetTree != null)
                return changesetTree;

            // A null tree from the server becomes CmClientException CSET_TREE_CANNOT_BE_LOADED,
            // with the message "cset@repspec".
            throw new CmClientException("CSET_TREE_CANNOT_BE_LOADED",
                string.Format("{0}@{1}", csetId, repSpec.ToDisplayString()));
        }

        /// <summary>
        /// This is a queue item that pairs a mount with the xlink nodes found directly under its
        /// tree.
        /// </summary>
        class MountInfo
        {
            internal MountPoint Mount;
            internal IList<XlinkTreeNode> Xlinks;
        }

        WorkspaceInfo mWkInfo;
        IWorkspaceLoadedChangesetFinder mLoadedCsetFinder;
    }
}
