/*
 * Brings the workspace tree up to date after a checkin. It walks the result tree from the
 * workspace base path alongside the matching workspace and changed nodes and sets each workspace
 * node's revision, local file info and filesystem protection. Each level is handled as a
 * CheckinNodes: its children are matched and its finder caches freed before the walk descends.
 * Xlink children have their xlink data updated and are not descended. Every updated node is
 * collected in mUpdatedNodes, which accumulates for the life of the instance and is returned as an
 * array.
 */
using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using System;
using System.Collections.Generic;
using Codice.Client.Common;
using System.IO;
using Codice.Client.Common.Xlinks;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common.WkTree;

namespace Codice.CM.WorkspaceServer.Tree.Checkin
{
    internal class CheckinWorkspaceTreeUpdater
    {
        internal CheckinWorkspaceTreeUpdater(WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
            mWkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
        }

        internal WorkspaceTreeNode[] UpdateCheckedInWorkspaceTree(
            CheckinOperationData ciData,
            TreeNode ciResultTree)
        {
            WorkspaceTreeNode wkNode = mWkTree.UnsafeGetInternalNode(
                ciData.WorkspaceBasePath);

            // Kept for HandleXlink, which resolves xlink changeset ids against this repository.
            mRepSpec = ciData.Mount.RepSpec;

            CheckinNodes nodes = new CheckinNodes(ciResultTree, wkNode, ciData.ChangedTree);
            BrowseAndUpdateWorspaceTree(nodes);

            return mUpdatedNodes.ToArray();
        }

        void BrowseAndUpdateWorspaceTree(CheckinNodes nodes)
        {
            // Without a result node nothing was checked in under this branch of the tree.
            if (nodes.Result == null)
                return;

            // A result node must always have a changed counterpart; otherwise the walk stops with
            // an exception naming the workspace path and the item id.
            if (nodes.Changed == null)
                throw BuildMissingChangedException(nodes);

            WorkspaceTreeNode.Update.UpdateRevisionFsProtAndLocalInfo(
                nodes.WkNode,
                TreeRevisionInfoCacheFactory.Get().Add(nodes.WkNode.RepSpec, nodes.Result.RevInfo),
                GetLocalInfo(nodes),
                nodes.Result.ItemFSProtection);

            mUpdatedNodes.Add(nodes.WkNode);

            if (!nodes.Result.HasChildren)
                return;

            // Children are matched first and the level's caches cleared before recursing, so
            // finder caches are held only while one level is being matched.
            List<CheckinNodes> nextNodes = new List<CheckinNodes>();

            foreach (TreeNode child in nodes.Result.Children)
            {
                // Throws when the workspace has no child of that name.
                WorkspaceTreeNode wkChild = GetWorkspaceChild(child, nodes);

                // Xlink targets are updated through HandleXlink instead of being walked like
                // directories.
                if (XlinkWorkspaceTreeNode.IsXlinkWkNode(wkChild))
                {
                    HandleXlink(nodes.WkNode, nodes.Changed, child);
                    continue;
                }

                TreeChangedNode changedChild = nodes.FindChangedChild(child);
                nextNodes.Add(new CheckinNodes(child, wkChild, changedChild));
            }

            // free cache
            nodes.Clear();

            foreach (CheckinNodes nextNode in nextNodes)
            {
                BrowseAndUpdateWorspaceTree(nextNode);
            }
        }

        void HandleXlink(
            WorkspaceTreeNode wkNode,
            TreeChangedNode changedNode,
            TreeNode child)
        {
            // Only result children that are xlink nodes are updated here.
            if (!XlinkTreeNode.IsXlinkNode(child))
                return;

            Xlink xlink = XlinkTreeNode.GetXlink(child);

            XlinkWorkspaceTreeNode wkXlinkNode = ChildByNameFinder.FindChildByName(
                child.Name, wkNode) as XlinkWorkspaceTreeNode;

            CmAssert.CheckNull(wkXlinkNode, "It can't update the wktree node");

            // The changeset GUID is copied, and the changeset id is resolved for the current
            // repository.
            wkXlinkNode.Xlink.ChangesetGuid = xlink.ChangesetGuid;
            wkXlinkNode.Xlink.ChangesetId = XlinkResolver.Get().GetChangesetId(
                xlink, mRepSpec);

            WorkspaceTreeNode.Update.UpdateItemFsProtection(
                wkXlinkNode, child.ItemFSProtection);

            ChangedNode changedChild = changedNode.GetChildByName(child.Name) as ChangedNode;

            // The revision is updated only when the changed child is itself an xlink and the
            // result carries revision info.
            if (!changedChild.Xlinked)
                return;

            if (child.RevInfo == null)
                return;

            WorkspaceTreeNode.Update.UpdateRevisionInfo(
                wkXlinkNode,
                TreeRevisionInfoCacheFactory.Get().Add(wkXlinkNode.RepSpec, child.RevInfo));
        }

        FileLocalInfo GetLocalInfo(
            CheckinNodes nodes)
        {
            // Directories and files lacking checkin data or a recorded timestamp keep their
            // current local info.
            if (nodes.Changed.IsDirectory())
                return nodes.WkNode.LocalInfo;

            ClientCheckinItemData ciItemData = nodes.Changed.CheckinData
                as ClientCheckinItemData;

            if (ciItemData == null || ciItemData.UtcLocalFileTimeTicks == 0L)
                return nodes.WkNode.LocalInfo;

            DateTime lastModificationTimeUtc = new DateTime(
                (long)ciItemData.UtcLocalFileTimeTicks);

            // When checkin produced no new revision, the workspace size and hash still hold;
            // otherwise they come from the checkin data.
            if (HasSameContent(nodes))
            {
                return new FileLocalInfo(
                    lastModificationTimeUtc,
                    nodes.WkNode.LocalInfo.Size,
                    nodes.WkNode.LocalInfo.Hash);
            }

            return new FileLocalInfo(
                    lastModificationTimeUtc,
                    ciItemData.Size,
                    ciItemData.Hash);
        }

        static bool HasSameContent(CheckinNodes nodes)
        {
            // Equal revision ids between the changed node and the result mean the checkin did not
            // create a new revision for this item.
            return nodes.Changed.RevInfo.Id == nodes.Result.RevInfo.Id;
        }

        WorkspaceTreeNode GetWorkspaceChild(
            TreeNode child,
            CheckinNodes nodes)
        {
            WorkspaceTreeNode result = null;

            result = nodes.FindWkChild(child.Name);

            if (result != null)
                return result;

            // Reports the parent workspace node's path and the parent result's item id.
            throw BuildMissingNodeException(
                "wk",
                GetWorkspaceNodePath(nodes.WkNode),
                nodes.Result.ItemId);
        }

        string GetWorkspaceNodePath(WorkspaceTreeNode node)
        {
            return WorkspaceNodeOperations.GetPath(
                node, mWkInfo.ClientPath, Path.DirectorySeparatorChar);
        }

        Exception BuildMissingChangedException(CheckinNodes nodes)
        {
            string path = GetWorkspaceNodePath(nodes.WkNode);
            return BuildMissingNodeException("changed", path, nodes.Result.ItemId);
        }

        /// <summary>
        /// For example, nodeType "changed" gives parameter name "changedNode" and the message "The
        /// changed node '&lt;path&gt;' (ItemId:&lt;id&gt;) cannot be null".
        /// </summary>
        Exception BuildMissingNodeException(string nodeType, string path, object itemId)
        {
            return new ArgumentNullException(
                nodeType + "Node",
                string.Format("The {0} node '{1}' (ItemId:{2}) cannot be null",
                    nodeType, path, itemId));
        }

        WorkspaceInfo mWkInfo;
        RepositorySpec mRepSpec;
        WorkspaceTree mWkTree;
        List<WorkspaceTreeNode> mUpdatedNodes = new List<WorkspaceTreeNode>();
    }
}
