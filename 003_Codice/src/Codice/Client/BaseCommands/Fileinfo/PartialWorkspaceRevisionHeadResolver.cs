/*
 * Finds head revisions for game UI workspaces. The head tree is walked once, and each node's
 * revision is recorded under the mount point it belongs to. Xlink nodes start a new mount id for
 * their subtree, so items are keyed the same way as the mount points passed to GetHeadRevision.
 * Items missing from the tree keep the revision they were given, and null revisions or negative
 * item ids are returned without loading the tree.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.Client.GameUI.Trees;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Fileinfo
{
    internal class PartialWorkspaceRevisionHeadResolver : IRevisionHeadResolver
    {
        internal PartialWorkspaceRevisionHeadResolver(
            WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
        }

        public RevisionInfo GetHeadRevision(
            MountPointWithPath mountPoint, RevisionInfo revInfo)
        {
            if (revInfo == null
                || revInfo.ItemId < 0)
                return revInfo;

            Initialize();

            Dictionary<long, RevisionInfo> itemsCache;
            if (!mItemsCache.TryGetValue(mountPoint.Id, out itemsCache))
                return revInfo;

            RevisionInfo result;
            if (itemsCache.TryGetValue(revInfo.ItemId, out result))
                return result;

            return revInfo;
        }

        void Initialize()
        {
            if (mbInitialized)
                return;

            GameUITreeContent headTree = TreeLoader.GetHeadTree(mWkInfo);
            WalkTree(headTree.Tree, MountPointId.WORKSPACE_ROOT);
            mbInitialized = true;
        }

        /// <summary>
        /// A node without a revision ends the walk at that point, so none of its descendants are
        /// recorded. An item id seen twice within one mount keeps the last revision walked.
        /// </summary>
        void WalkTree(TreeNode treeNode, MountPointId nodeMountId)
        {
            if (treeNode.RevInfo == null)
                return;

            Dictionary<long, RevisionInfo> items = GetItemsCache(nodeMountId);
            items[treeNode.RevInfo.ItemId] = treeNode.RevInfo;

            if (!treeNode.HasChildren)
                return;

            foreach (TreeNode childTreeNode in treeNode.Children)
                WalkTree(childTreeNode, GetMountId(childTreeNode, nodeMountId));
        }

        /// <summary>
        /// The xlink node itself is recorded under the new id, and so is everything below it. For
        /// root → xlink X → file, both X and the file go under the id built from X's GUID and the
        /// root id.
        /// </summary>
        MountPointId GetMountId(TreeNode treeNode, MountPointId parentMountId)
        {
            if (XlinkTreeNode.IsXlinkNode(treeNode))
            {
                return MountPointId.BuildForXlink(
                    XlinkTreeNode.GetXlink(treeNode).GUID, parentMountId);
            }

            return parentMountId;
        }

        Dictionary<long, RevisionInfo> GetItemsCache(MountPointId mountPointId)
        {
            Dictionary<long, RevisionInfo> result;
            if (!mItemsCache.TryGetValue(mountPointId, out result))
            {
                result = new Dictionary<long, RevisionInfo>();
                mItemsCache.Add(mountPointId, result);
            }
            return result;
        }

        bool mbInitialized = false;

        WorkspaceInfo mWkInfo;

        Dictionary<MountPointId, Dictionary<long, RevisionInfo>>
            mItemsCache = new Dictionary<MountPointId, Dictionary<long, RevisionInfo>>();
    }
}
