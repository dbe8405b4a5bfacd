/*
 * Finds items that exist in the head tree of a directory but not in the local tree, and records
 * them as additions in OutOfDateItems. AddNewItems compares the direct children and checks each
 * missing name against local changes. ExplodeNewItems then walks each missing subtree recursively.
 * Items absent locally but present in the changed cache produce warnings instead of additions.
 * Conflicts between head items and local changes are logged and, when a warnings list was given,
 * appended to it. Every item visited, keyed by mount and item id, is remembered for the lifetime
 * of the instance, so calls made on the same instance never add an item twice.
 */
using System;
using System.Collections.Generic;
using Codice.LogWrapper;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;


namespace Codice.CM.Common.Update.Partial
{
    class SearchNewItemsInsideDirectory
    {
        /// <summary>
        /// Warnings may be null; then issues are only logged. nameComparison is used to match item
        /// names against local changes.
        /// </summary>
        internal SearchNewItemsInsideDirectory(
            string workspacePath,
            LazyTreeNodeCache localTreeCache, 
            ChangedCache<WorkspaceTreeChangedNode> changedCache,
            List<ErrorMessage> warnings, 
            System.StringComparison nameComparison)
        {
            mWorkspacePath = workspacePath;
            mLocalTreeCache = localTreeCache;
            mChangedCache = changedCache;
            mWarnings = warnings;
            mNameComparison = nameComparison;
        }

        /// <summary>
        /// Compares the direct children of headNode with those of localNode. Each head child
        /// missing locally is expanded with its whole subtree, unless a local change already uses
        /// its name. localNode must not be null, and it needs revision info whenever a head child
        /// is missing locally.
        /// </summary>
        internal void AddNewItems(
            MountPointWithPath mount,
            TreeNode localNode,
            TreeNode headNode,
            string relativeCmPath,
            OutOfDateItems outOfDate)
        {
            if (headNode == null)
                return;

            if (!headNode.HasChildren)
                return;

            // Children match by item id, and xlinks match by the GUID of their xlink. So an item
            // renamed or changed locally still counts as present.
            HashSet<TreeNode> localNodes = new HashSet<TreeNode>(
                new ChildByItemEquilityComparer());

            if (localNode.HasChildren)
            {
                foreach (TreeNode localChild in localNode.Children)
                    localNodes.Add(localChild);
            }

            foreach (TreeNode headChild in headNode.Children)
            {
                if (localNodes.Contains(headChild))
                    continue;

                string itemCmPath = CmPath.Combine(relativeCmPath, headChild.Name);
                MountPointWithPath itemMount = mount;

                if (headChild is XlinkTreeNode)
                {
                    itemMount = BuildXlinkMountPointWithPath.Build(
                        ((XlinkTreeNode)headChild).Xlink, itemCmPath, mount);

                    // An xlinked child starts a new mount, so its path inside that mount is the
                    // root.
                    itemCmPath = "/";
                }

                // The lookup uses the parent mount and the local parent's item id, because the
                // name clash is checked in the directory where the child would appear.
                if (HasCollisionWithChangedItem(
                    mount.Id, localNode, itemMount.Id, headChild))
                {
                    continue;
                }

                ExplodeNewItems(
                    itemMount, itemCmPath, headChild, mount, headNode, outOfDate);
            }
        }

        /// <summary>
        /// Returns true when the head child must not be added because a local change occupies its
        /// name under the same parent. It reports a warning when the clash is a different item or a
        /// different revision.
        /// </summary>
        bool HasCollisionWithChangedItem(
            MountPointId parentMountId, TreeNode localParentNode,
            MountPointId childMountId, TreeNode headChild)
        {
            WorkspaceTreeChangedNode changedChild;

            if (!mChangedCache.IsNameUsedByChanged(
                headChild.Name, parentMountId, 
                localParentNode.RevInfo.ItemId, mNameComparison, out changedChild))
            {
                return false;
            }
            
            // The change is the source side of a move, so the name is being vacated and the head
            // item may take it.
            if (changedChild.MovedSrc)
                return false;

            if (!AreSameItems(headChild, changedChild))
            {
                ReportIssueWithChangedNode(changedChild,
                    CommonLocalization.Name.ItemPathAlreadyUsedByChange);

                return true;
            }

            // Same item but another revision: the item is skipped, and the user is told it is
            // already changed locally.
            if (AreDifferentRevisions(headChild, changedChild))
            {
                ReportIssueWithChangedNode(changedChild,
                    CommonLocalization.Name.ItemAlreadyChanged);
            }

            // Same item at the same revision is also skipped, but silently, since the local change
            // already holds it.
            return true;
        }

        /// <summary>
        /// Adds headNode if it is missing locally, then recurses into its children. Children that
        /// already exist locally are not re-added, but their subtrees are still searched for
        /// missing items.
        /// </summary>
        void ExplodeNewItems(
            MountPointWithPath mount, string relativeCmPath,
            TreeNode headNode, MountPointWithPath parentMount,
            TreeNode headParent, OutOfDateItems outOfDate)
        {
            if (headNode.RevInfo == null)
                return;

            // HashSet.Add returns false for a pair already seen, which stops repeats when the same
            // item is reached along two paths.
            if (!mAlreadyProcessed.Add(new MountItemId(mount.Id, headNode.RevInfo.ItemId)))
                return;

            TreeNode localNode;
            bool bLocalExists = mLocalTreeCache.Cache.TryGetNode(
                mount.Id, headNode.RevInfo.ItemId, out localNode);

            bool bChanged = IsChanged(mount.Id, headNode);

            // Absent from the local tree but recorded as changed: the change is analysed and
            // reported instead, and its subtree is not walked.
            if (!bLocalExists && bChanged)
            {
                ProcessNewItemLocallyDeleted(
                    mount.Id, headNode, parentMount.Id, headParent);

                return;
            }

            if (!bLocalExists)
                AddNewItem(
                    mount, relativeCmPath, headNode, parentMount, headParent, outOfDate);

            if (!headNode.HasChildren)
                return;

            // For an existing item, children are placed under its local path. This may differ from
            // the head path if the item was moved or renamed locally.
            if (bLocalExists)
                relativeCmPath = mLocalTreeCache.Cache.GetMountRelativeCmPath(localNode);

            // An xlink missing locally marks its whole mount as added, so that mount is created
            // before its contents.
            if (XlinkTreeNode.IsXlinkNode(headNode))
            {
                if (!bLocalExists)
                    outOfDate.AddAddedMount(mount);
            }

            foreach (TreeNode headChild in headNode.Children)
            {
                string itemCmPath = CmPath.Combine(relativeCmPath, headChild.Name);
                MountPointWithPath itemMount = mount;

                if (headChild is XlinkTreeNode)
                {
                    itemMount = BuildXlinkMountPointWithPath.Build(
                        ((XlinkTreeNode)headChild).Xlink, itemCmPath, mount);

                    itemCmPath = "/";
                }

                ExplodeNewItems(
                    itemMount, itemCmPath, headChild, mount, headNode, outOfDate);
            }
        }

        /// <summary>
        /// Records a regular item as an Added diff in its own mount. An xlink is recorded as a
        /// DiffXlinkChanged in the parent mount. headParent must have revision info.
        /// </summary>
        static void AddNewItem(
            MountPointWithPath mount, string cmPath,
            TreeNode headNode, MountPointWithPath parentMount,
            TreeNode headParent, OutOfDateItems outOfDate)
        {
            if (!XlinkTreeNode.IsXlinkNode(headNode))
            {
                outOfDate.AddAdded(mount, new DiffChanged(
                    headNode.RevInfo,
                    headNode.ItemFSProtection,
                    cmPath,
                    headParent.RevInfo.ItemId,
                    Difference.DiffNodeStatus.Added));
            }
            else
            {
                // cmPath is "/" for an xlink, so its location is taken from the xlink mount's path
                // relative to the parent mount.
                DiffXlinkChanged diff = new DiffXlinkChanged(
                    ((XlinkTreeNode)headNode).Xlink,
                    headNode.ItemFSProtection,
                    parentMount.GetRelativeCmPath(mount.MountPath),
                    headParent.RevInfo.ItemId,
                    Difference.DiffNodeStatus.Added);

                diff.SetRevisionInfo(headNode.RevInfo);

                outOfDate.AddAdded(parentMount, diff);
            }
        }

        /// <summary>
        /// Reports an item present in head but absent locally while a local change exists for it. A
        /// directory or xlink is always reported. A file is reported only when its local parent or
        /// name differs from head, which points to a local move.
        /// </summary>
        void ProcessNewItemLocallyDeleted(
            MountPointId mountId, TreeNode headNode,
            MountPointId parentMountId, TreeNode headParent)
        {
            WorkspaceTreeChangedNode changedNode = mChangedCache.GetChangedNode(
                mountId, headNode.RevInfo.ItemId);

            if (XlinkTreeNode.IsXlinkNode(headNode) || headNode.IsDirectory())
            {
                ReportIssueWithChangedNode(changedNode, 
                    CommonLocalization.Name.ItemAlreadyChanged);

                return;
            }

            // Check if file was moved outside of Gluon's view

            WorkspaceTreeChangedNode localParentChanged;
            if (!mChangedCache.TryGetParentChangedNode(
                changedNode, out localParentChanged))
            {
                return;
            }

            TreeNode localParent;
            // If the lookup fails, localParent stays null, AreSameItems returns false, and the
            // move warning is reported.
            mLocalTreeCache.Cache.TryGetNode(
                parentMountId, localParentChanged.RevInfo.ItemId, out localParent);

            if (changedNode.Name.Equals(headNode.Name, mNameComparison) &&
                AreSameItems(localParent, headParent))
            {
                return;
            }

            ReportIssueWithChangedNode(changedNode, 
                CommonLocalization.Name.MoveItemAlreadyChanged);
        }

        /// <summary>
        /// Turns the changed node into a workspace-relative path, builds the localized message from
        /// it, and reports it under the full workspace path.
        /// </summary>
        void ReportIssueWithChangedNode(
            WorkspaceTreeChangedNode changedNode, 
            CommonLocalization.Name issueKey)
        {
            string relativeWkPath = mChangedCache.GetRelativeWkPath(changedNode);

            string message = CommonLocalization.GetString(issueKey, relativeWkPath);

            ReportMessage(GetWorkspacePath(relativeWkPath), message);
        }

        /// <summary>
        /// Joins the workspace path and a relative path. It picks '/' as the separator when the
        /// workspace path contains one, and '\\' otherwise. A root "/" or a trailing separator
        /// avoids doubling it. Example: "/home/ws" and "a/b" give "/home/ws/a/b".
        /// </summary>
        string GetWorkspacePath(string relativeWkPath)
        {
            if (mWorkspacePath == "/")
                return mWorkspacePath + relativeWkPath;

            char separator = mWorkspacePath.IndexOf('/') != -1 ? '/' : '\\';
            if (mWorkspacePath[mWorkspacePath.Length - 1] == separator)
                return mWorkspacePath + relativeWkPath;

            return mWorkspacePath + separator + relativeWkPath;
        }

        /// <summary>
        /// Compares item ids. A missing revision on either side counts as different items.
        /// </summary>
        bool AreSameItems(TreeNode node, WorkspaceTreeChangedNode changed)
        {
            if (node.RevInfo == null || changed.RevInfo == null)
                return false;

            return node.RevInfo.ItemId == changed.RevInfo.ItemId;
        }

        /// <summary>
        /// Callers reach this only after AreSameItems returned true, so both revision infos are
        /// present.
        /// </summary>
        bool AreDifferentRevisions(TreeNode node, WorkspaceTreeChangedNode changed)
        {
            return node.RevInfo.Id != changed.RevInfo.Id;
        }

        /// <summary>
        /// Null-tolerant: a missing node or missing revision info on either side counts as
        /// different items.
        /// </summary>
        bool AreSameItems(TreeNode local, TreeNode head)
        {
            if (head == null || local == null || local.RevInfo == null || head.RevInfo == null)
                return false;

            return local.RevInfo.ItemId == head.RevInfo.ItemId;
        }

        /// <summary>
        /// A node without revision info counts as unchanged.
        /// </summary>
        bool IsChanged(MountPointId mountId, TreeNode headNode)
        {
            if (headNode.RevInfo == null)
                return false;

            return mChangedCache.IsChanged(mountId, headNode.RevInfo.ItemId);
        }

        /// <summary>
        /// Every message is logged, whether or not a warnings list was supplied.
        /// </summary>
        void ReportMessage(string path, string message)
        {
            mLog.InfoFormat("{0}. Path: {1}", message, path);

            if (mWarnings == null)
                return;

            mWarnings.Add(new ErrorMessage(path, message));
        }

        /// <summary>
        /// Lets a HashSet of local children be probed with head children. Xlinks compare by xlink
        /// GUID and other nodes by item id, and an xlink never equals a non-xlink. Non-xlink nodes
        /// must have revision info.
        /// </summary>
        class ChildByItemEquilityComparer : IEqualityComparer<TreeNode>
        {
            bool IEqualityComparer<TreeNode>.Equals(
                TreeNode x, TreeNode y)
            {
                if (x == y)
                    return true;

                if (x == null || y == null)
                    return false;

                if (x is XlinkTreeNode)
                {
                    if (!(y is XlinkTreeNode))
                        return false;

                    return ((XlinkTreeNode)x).Xlink.GUID == ((XlinkTreeNode)y).Xlink.GUID;
                }

                if (y is XlinkTreeNode)
                    return false;

                return x.RevInfo.ItemId == y.RevInfo.ItemId;
            }

            /// <summary>
            /// Hashes the same key that Equals compares, so equal nodes always land in the same
            /// bucket.
            /// </summary>
            int IEqualityComparer<TreeNode>.GetHashCode(
                TreeNode obj)
            {
                if (obj is XlinkTreeNode)
                    return ((XlinkTreeNode)obj).Xlink.GUID.GetHashCode();

                return obj.RevInfo.ItemId.GetHashCode();
            }
        }

        /// <summary>
        /// Identifies an item within a particular mount, since the same item id can occur under
        /// different mounts.
        /// </summary>
        struct MountItemId
        {
            internal MountItemId(MountPointId mountId, long itemId)
            {
                MountId = mountId;
                ItemId = itemId;
            }
            internal MountPointId MountId;
            internal long ItemId;
        }

        class MountItemIdEqualityComparer : IEqualityComparer<MountItemId>
        {
            public bool Equals(MountItemId x, MountItemId y)
            {
                return x.ItemId == y.ItemId && x.MountId.Equals(y.MountId);
            }

            /// <summary>
            /// Only the item id is hashed. Equal item ids in different mounts share a bucket, and
            /// Equals still tells them apart.
            /// </summary>
            public int GetHashCode(MountItemId obj)
            {
                return obj.ItemId.GetHashCode();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Update");

        string mWorkspacePath;
        List<ErrorMessage> mWarnings;
        StringComparison mNameComparison;
        LazyTreeNodeCache mLocalTreeCache;
        ChangedCache<WorkspaceTreeChangedNode> mChangedCache;
        /// <summary>
        /// Persists across AddNewItems calls on the same instance, so an item reached from two
        /// directories is added once.
        /// </summary>
        HashSet<MountItemId> mAlreadyProcessed = new HashSet<MountItemId>(
            new MountItemIdEqualityComparer());
    }
}
