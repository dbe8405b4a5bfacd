/*
 * Updates workspace tree nodes after a checkin by walking breadth-first from the node at the
 * mount's path. Each node takes the checked-in revision and filesystem protection from the result
 * finder, and file nodes get their local file info from the checkin data. Xlink nodes get their
 * xlink data refreshed; those below the starting node also get their root revision and are not
 * descended. For the workspace root mount the tree is marked as a GameUI workspace afterwards.
 */
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common.GameUI.Checkin;
using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer;
using System.Collections.Generic;

namespace Codice.CM.WorkspaceServer.Tree.GameUI.Checkin.Updater
{
    public class WorkspaceTreeUpdater
    {
        public WorkspaceTreeUpdater(
            WorkspaceInfo wkInfo, IChangesFinder ciChangesFinder)
        {
            mWkInfo = wkInfo;
            mCiChanges = ciChangesFinder;
        }

        public void UpdateWorkspaceTree(
            MountPointId mountId,
            string mountCmPath,
            IResultFinder resultFinder)
        {
            UpdateWorkspaceNodes(mountId, mountCmPath, resultFinder);

            if (!mountId.IsWorkspaceRoot)
                return;

            SetAsGameUIWorkspace();
        }

        void UpdateWorkspaceNodes(
            MountPointId mountId,
            string mountCmPath,
            IResultFinder resultFinder)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);
            WorkspaceTreeNode wkNode = wkTree.UnsafeGetInternalNodeFromCmPath(mountCmPath);

            // A queue gives breadth-first order.
            Queue<WorkspaceTreeNode> nodesToProcess = new Queue<WorkspaceTreeNode>();
            nodesToProcess.Enqueue(wkNode);

            while (nodesToProcess.Count > 0)
            {
                WorkspaceTreeNode node = nodesToProcess.Dequeue();

                if (XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                {
                    XlinkWorkspaceTreeNode xlinkNode = (XlinkWorkspaceTreeNode)node;

                    UpdateXlink(xlinkNode, resultFinder);

                    // The starting node is still processed and descended when it is an xlink; only
                    // nested xlinks stop the walk.
                    if (node != wkNode)
                    {
                        UpdateXlinkRootRevision(xlinkNode, resultFinder);
                        // Don't enqueue the target root to not be affected by the node processing
                        continue;
                    }
                }

                UpdateWkNode(mountId, node, resultFinder);

                if (!node.HasChildren)
                    continue;

                foreach (WorkspaceTreeNode child in node.Children)
                    nodesToProcess.Enqueue(child);
            }
        }

        static void UpdateXlink(
            XlinkWorkspaceTreeNode wkNode,
            IResultFinder resultFinder)
        {
            Xlink xlinkResultItem;
            // Xlink data and its protection are updated independently, each only when the result
            // finder has an entry.
            if (resultFinder.TryGetResultXlink(wkNode.Xlink.GUID, out xlinkResultItem))
                XlinkWorkspaceTreeNode.Update.UpdateXlink(
                    wkNode, (Codice.Client.Commands.Xlinks.ClientXlink)xlinkResultItem);

            int xlinkItemFsProtection;
            if (resultFinder.TryGetXlinkResultFsProtection(
                wkNode.Xlink.GUID, out xlinkItemFsProtection))
                WorkspaceTreeNode.Update.UpdateItemFsProtection(wkNode, xlinkItemFsProtection);
        }

        static void UpdateXlinkRootRevision(
            XlinkWorkspaceTreeNode wkNode,
            IResultFinder resultFinder)
        {
            RevisionInfo xlinkTargetResultRevision;
            if (!resultFinder.TryGetXlinkResultRevision(
                wkNode.Xlink.GUID, out xlinkTargetResultRevision))
                return;

            WorkspaceTreeNode.Update.UpdateRevisionInfo(
                wkNode,
                TreeRevisionInfoCacheFactory.Get().Add(wkNode.RepSpec, xlinkTargetResultRevision));
        }

        void UpdateWkNode(
            MountPointId mountId,
            WorkspaceTreeNode wkNode,
            IResultFinder resultFinder)
        {
            RevisionInfo revision;
            // The resultFinder contains the items that have been checked-in, so the ones
            // that are deleted, or moved (moved only keeps the dst node) are not included
            if (resultFinder.TryGetResultRevision(wkNode.RevInfo.ItemId, out revision))
                WorkspaceTreeNode.Update.UpdateRevisionAndLocalInfo(
                    wkNode,
                    TreeRevisionInfoCacheFactory.Get().Add(wkNode.RepSpec, revision),
                    GetLocalInfo(mountId, wkNode));

            int itemFsProtection;
            // Protection is updated even for items without a new revision, when the finder has an
            // entry for them.
            if (!resultFinder.TryGetResultFsProtection(
                wkNode.RevInfo.ItemId, out itemFsProtection))
                return;

            WorkspaceTreeNode.Update.UpdateItemFsProtection(wkNode, itemFsProtection);
        }

        FileLocalInfo GetLocalInfo(
            MountPointId mountId,
            WorkspaceTreeNode wkNode)
        {
            // Directories and files lacking checkin data or a timestamp keep their current local
            // info; others take time, size and hash from the checkin data.
            if (wkNode.RevInfo.Type == EnumRevisionType.enDirectory)
                return wkNode.LocalInfo;

            GameUICheckinItemData item = (GameUICheckinItemData)
                mCiChanges.GetCiData(mountId, wkNode.RevInfo.ItemId);

            if (item == null || item.LocalTimeUtc == System.DateTime.MinValue)
                return wkNode.LocalInfo;

            return new FileLocalInfo(item.LocalTimeUtc, item.Size, item.Hash);
        }

        void SetAsGameUIWorkspace()
        {
            // Applies to the whole cached workspace tree, so it runs only for the workspace root
            // mount.
            WorkspaceTreeCache.GetWorkspaceTree(mWkInfo).SetAsGameUIWorkspace();
        }

        WorkspaceInfo mWkInfo;
        IChangesFinder mCiChanges;
    }
}
