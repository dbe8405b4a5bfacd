/*
 * Replaces directory revisions in a workspace's loaded tree and in its changes tree with revisions
 * taken from supplied trees. The constructor pairs each mount point with the tree at the same
 * index and flattens that tree into a per-mount map from item id to revision.
 * OverrideDirectoryRevisions then walks both workspace trees under the writer lock and tracks the
 * current mount id as it crosses xlinks. A directory gets a new revision only when its item id is
 * in that mount's map with a different revision id. Everything under a mount that has no map is
 * skipped.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.BaseCommands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;

namespace Codice.CM.WorkspaceServer.Tree
{
    internal class WorkspaceTreesOverrider
    {
        internal WorkspaceTreesOverrider(
            IList<MountPoint> mountPoints,
            IList<TreeNode> tree)
        {
            // tree must have at least as many entries as mountPoints. Trees for a repeated mount
            // id merge into one map, and later trees overwrite entries with the same item id.
            for (int i = 0; i < mountPoints.Count; i++)
            {
                BuildTreeCache(mountPoints[i].Id, tree[i]);
            }
        }

        internal void OverrideDirectoryRevisions(
            WorkspaceInfo wkInfo,
            bool bPreserveCheckouts)
        {
            WorkspaceTree workspaceTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            WorkspaceTree.WriterLockInfo wLock = workspaceTree.AcquireWriterLock();

            try
            {
                WorkspaceTreeNode rootNode = workspaceTree.UnsafeGetInternalRootNode();

                OverrideInWorkspaceTree(
                    MountPointId.WORKSPACE_ROOT, rootNode, bPreserveCheckouts);

                // The changes tree is optional; when there is none, only the workspace tree is
                // updated.
                TreeChangedNode changesTree =
                    workspaceTree.UnsafeGetInternalChangesTree(false);
                if (changesTree == null)
                    return;

                OverrideInChangesTree(MountPointId.WORKSPACE_ROOT, changesTree);
            }
            finally
            {
                workspaceTree.ReleaseWriterLock(ref wLock);
            }
        }

        void OverrideInWorkspaceTree(
            MountPointId mountId,
            WorkspaceTreeNode wkTreeNode,
            bool bPreserveCheckouts)
        {
            // Crossing an xlink switches to the mount id built from its GUID and the enclosing
            // mount, so lookups inside the xlink use that mount's map.
            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(wkTreeNode))
            {
                mountId = MountPointId.BuildForXlink(
                    XlinkWorkspaceTreeNode.GetXlink(wkTreeNode).GUID,
                    mountId);
            }

            if (!mCache.ContainsKey(mountId))
                return;

            // Files are never overridden, and a node without revision info ends the walk at this
            // point.
            if (!IsDirectory(wkTreeNode.RevInfo))
                return;

            if (TryGetNewRevision(mountId, wkTreeNode.RevInfo, out RevisionInfo newRevInfo))
                UpdateWorkspaceRevision(wkTreeNode, newRevInfo, bPreserveCheckouts);

            if (!wkTreeNode.HasChildren)
                return;

            foreach (WorkspaceTreeNode child in wkTreeNode.Children)
            {
                if (!IsDirectory(child.RevInfo))
                    continue;

                OverrideInWorkspaceTree(mountId, child, bPreserveCheckouts);
            }
        }

        /// <summary>
        /// When bPreserveCheckouts is set, a checked-out directory stays checked out: the new
        /// revision goes through TreeOperations.CheckoutRevision with the node's current branch id.
        /// Otherwise the new revision is stored through the TreeRevisionInfoCacheFactory cache for
        /// the node's repository, and the value that call returns is assigned.
        /// </summary>
        static void UpdateWorkspaceRevision(
            WorkspaceTreeNode wkTreeNode,
            RevisionInfo newRevInfo,
            bool bPreserveCheckouts)
        {
            if (bPreserveCheckouts &&
                wkTreeNode.RevInfo.CheckedOut)
            {
                WorkspaceTreeNode.Update.UpdateRevisionInfo(
                    wkTreeNode,
                    TreeOperations.CheckoutRevision(
                        newRevInfo, wkTreeNode.RevInfo.BranchId));
                return;
            }

            WorkspaceTreeNode.Update.UpdateRevisionInfo(
                wkTreeNode,
                TreeRevisionInfoCacheFactory.Get().Add(
                    wkTreeNode.RepSpec, newRevInfo));
        }

        void OverrideInChangesTree(MountPointId mountId, TreeChangedNode changedNode)
        {
            // Xlinks are handled the same way as in the workspace tree walk. The root changed node
            // is also updated when it has a revision, whatever its type.
            if (changedNode.Xlinked)
                mountId = MountPointId.BuildForXlink(changedNode.Xlink.GUID, mountId);

            if (!mCache.ContainsKey(mountId))
                return;

            UpdateChangedTreeNodeIfNeeded(mountId, changedNode);

            if (!changedNode.HasChildren)
                return;

            foreach (TreeChangedNode child in changedNode.Children)
            {
                if (!IsDirectory(child.RevInfo))
                    continue;

                OverrideInChangesTree(mountId, child);
            }
        }

        void UpdateChangedTreeNodeIfNeeded(
            MountPointId mountId, TreeChangedNode changedNode)
        {
            if (changedNode.RevInfo == null)
                return;

            if (!TryGetNewRevision(
                    mountId, changedNode.RevInfo,
                    out RevisionInfo newRevInfo))
                return;

            changedNode.UpdateRevisionInfo(newRevInfo);
        }

        void BuildTreeCache(MountPointId mountId, TreeNode tree)
        {
            if (!mCache.TryGetValue(mountId, out Dictionary<long, RevisionInfo> mountCache))
            {
                mountCache = new Dictionary<long, RevisionInfo>();
                mCache[mountId] = mountCache;
            }

            BuildTreeCache(mountCache, tree);
        }

        /// <summary>
        /// A node without revision info ends its branch, so none of its descendants are indexed.
        /// </summary>
        void BuildTreeCache(Dictionary<long, RevisionInfo> cache, TreeNode tree)
        {
            if (tree.RevInfo == null)
                return;

            cache[tree.RevInfo.ItemId] = tree.RevInfo;

            if (!tree.HasChildren)
                return;

            foreach (TreeNode child in tree.Children)
            {
                BuildTreeCache(cache, child);
            }
        }

        bool IsDirectory(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return false;

            return revInfo.Type == EnumRevisionType.enDirectory;
        }

        /// <summary>
        /// Returns true only when the item is in the mount's map with a different revision id. For
        /// example, a node at revision 10 whose item maps to 12 gets 12, while a map entry also at
        /// 10 leaves the node unchanged. newRevInfo can be set even when the result is false.
        /// </summary>
        bool TryGetNewRevision(
            MountPointId mountId,
            RevisionInfo revInfo,
            out RevisionInfo newRevInfo)
        {
            newRevInfo = null;

            if (revInfo == null)
                return false;

            if (!mCache.TryGetValue(mountId, out Dictionary<long, RevisionInfo> mountCache))
                return false;

            if (!mountCache.TryGetValue(revInfo.ItemId, out newRevInfo))
                return false;

            return revInfo.Id != newRevInfo.Id;
        }

        /// <summary>
        /// Mount id to a map from item id to the supplied revision, filled once in the constructor.
        /// </summary>
        Dictionary<MountPointId, Dictionary<long, RevisionInfo>> mCache =
            new Dictionary<MountPointId, Dictionary<long, RevisionInfo>>();
    }
}
