/*
 * Splits a changed tree across xlinks. The walk skips deleted nodes and move sources. When a node
 * matches a workspace xlink whose target needs its own check-in, the node is moved into child
 * check-in data for that xlink's mount, and its subtree is walked again under that data. A
 * writable xlink qualifies when its node has children, or when the server reports pending merges
 * on the target. Any other matched node just gets the workspace xlink assigned. Merge links for
 * new child data come from the cached provider, while the decision itself queries the operations
 * service.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.CheckIn
{
    internal class XlinkDataSplitter
    {
        internal XlinkDataSplitter(
            WorkspaceInfo wkInfo,
            PendingMergeLinksProvider mergeLinksProvider)
        {
            mWorkspaceInfo = wkInfo;
            mMergeLinksProvider = mergeLinksProvider;
        }

        internal void ProcessXlinks(
            CheckinData ciData,
            TreeChangedNode changedTree,
            WorkspaceXlinkList xlinks)
        {
            // A null or childless tree has nothing to split, and the root itself is never treated
            // as an xlink.
            if (changedTree == null)
                return;

            if (!changedTree.HasChildren)
                return;

            List<TreeNode> allChildren =
                TreeChangedNode.GetChildrenToContinueWalking(changedTree);

            foreach (TreeChangedNode child in allChildren)
                LoopChangedTreeFindingXlinks(ciData, child, xlinks);
        }

        void LoopChangedTreeFindingXlinks(
            CheckinData ciData,
            TreeChangedNode node,
            WorkspaceXlinkList xlinks)
        {
            if (node == null)
                return;

            if (node.Deleted || node.MovedSrc)
                return;

            WorkspaceXlink xlink = null;

            if (node.Xlinked)
            {
                // The id combines the xlink GUID with the current mount's id, so the same xlink
                // under different mounts resolves separately.
                xlink = xlinks.GetById(
                    MountPointId.BuildForXlink(node.Xlink.GUID, ciData.Mount.Id));
            }

            // Once an xlink is handled, this walk stops here; CreateCheckinDataForXLink continues
            // into the node's children under the new data.
            if (xlink != null)
            {
                CreateCheckinDataForXLink(ciData, node, xlink, xlinks);
                return;
            }

            if (!node.HasChildren)
                return;

            List<TreeNode> allChildren =
                TreeChangedNode.GetChildrenToContinueWalking(node);

            foreach (TreeChangedNode child in allChildren)
                LoopChangedTreeFindingXlinks(ciData, child, xlinks);
        }

        void CreateCheckinDataForXLink(
            CheckinData ciData,
            TreeChangedNode node,
            WorkspaceXlink xlink,
            WorkspaceXlinkList xlinks)
        {
            MountPointWithPath xlinkMountPath =
                new MountPointWithPath(xlink.MountId, xlink.RepSpec, xlink.Path);

            // Read-only xlinks and ones with nothing to check in keep the node in this tree, with
            // only its xlink replaced.
            if (!NeedXlinkTargetCheckin(node, xlink, xlinkMountPath.Mount))
            {
                node.Xlink = xlink;
                return;
            }

            // SetChangedXlinkNode detaches the node and puts a copy in its parent. Both are then
            // handed to AddXlinkChild.
            TreeChangedNode xlinkNode = SetChangedXlinkNode(node, xlink);

            PendingMergeLink[] mergeLinks =
                mMergeLinksProvider.GetPendingMerges(xlinkMountPath.Mount);

            CheckinData linkCiData =
                ciData.AddXlinkChild(node, xlink, xlinkMountPath, xlinkNode, mergeLinks);

            // With no children there is nothing below the xlink, so the child data's changed tree
            // is cleared.
            if (!node.HasChildren)
            {
                linkCiData.SetChangedTreeAsNull();
                return;
            }

            // Within the child data, the tree's root is reset to Normal status. The nested walk
            // then searches inside it for further xlinks.
            linkCiData.ChangedTree.Status = TreeNodeStatus.Normal;

            List<TreeNode> allNodeChildren =
                TreeChangedNode.GetChildrenToContinueWalking(node);

            foreach (TreeChangedNode child in allNodeChildren)
                LoopChangedTreeFindingXlinks(linkCiData, child, xlinks);
        }

        bool NeedXlinkTargetCheckin(
            TreeChangedNode node,
            ClientXlink xlink,
            MountPoint xlinkMount)
        {
            // Order matters: a node with children forces a check-in before the deleted and
            // target-changed tests are reached.
            if (!xlink.Writable)
                return false;

            if (node.HasChildren)
                return true;

            if (node.Deleted)
                return false;

            // A node whose recorded target differs from the workspace xlink returns false before
            // the server is asked about merges.
            if (node.Xlinked &&
                XlinkChangedChecker.IsTargetChanged(node.Xlink, xlink))
                return false;

            IOperationsHandler opService = CmConnection.Get().GetOperationsHandler();

            PendingMergeLink[] mergeLinks =
                opService.GetPendingMergesToCheckin(mWorkspaceInfo, xlinkMount);

            // Otherwise a check-in is needed only when the target mount has pending merges.
            return mergeLinks.Length != 0;
        }

        TreeChangedNode SetChangedXlinkNode(
            TreeChangedNode node,
            ClientXlink xlink)
        {
            // node must have a parent. ProcessXlinks never passes the root here.
            TreeChangedNode parentNode = node.Parent;
            parentNode.RemoveChild(node);

            TreeChangedNode xlinkNode = new TreeChangedNode(xlink);

            xlinkNode.Name = node.Name;
            xlinkNode.Status = node.Status;
            xlinkNode.CheckedOut = node.CheckedOut;

            xlinkNode.ItemFSProtection = node.ItemFSProtection;
            xlinkNode.SetAsReplacedFsProtection(node.ReplacedFsProtection);

            xlinkNode.CheckinData = GetCheckinDataCopy(node.CheckinData);

            parentNode.AddChild(xlinkNode);

            // The detached node loses its name and xlink, and its protection is reset to -1. Those
            // values then live only on the replacement node.
            node.Name = string.Empty;
            node.Xlink = null;

            if (node.CheckinData != null)
                node.CheckinData.ItemFSProtection = -1;

            return xlinkNode;
        }

        /// <summary>
        /// Non-client check-in data gives null, so the replacement has no check-in data. Otherwise
        /// a field-by-field copy is returned, which can change without affecting the original.
        /// </summary>
        ClientCheckinItemData GetCheckinDataCopy(CheckinItemData ciData)
        {
            ClientCheckinItemData clientCiData = ciData as ClientCheckinItemData;

            if (clientCiData == null)
                return null;

            ClientCheckinItemData result = new ClientCheckinItemData();

            result.bFile = clientCiData.bFile;
            result.bLink = clientCiData.bLink;
            result.Hash = clientCiData.Hash;
            result.ItemFSProtection = clientCiData.ItemFSProtection;
            result.NewId = clientCiData.NewId;
            result.Size = clientCiData.Size;
            result.Type = clientCiData.Type;
            result.UtcLocalFileTimeTicks = clientCiData.UtcLocalFileTimeTicks;
            result.bIsTrasnsformedMissingParent = clientCiData.bIsTrasnsformedMissingParent;

            return result;
        }

        readonly WorkspaceInfo mWorkspaceInfo;
        readonly PendingMergeLinksProvider mMergeLinksProvider;
    }
}
