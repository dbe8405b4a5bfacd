/*
 * Removes the changes the user chose to ignore from a changed tree before checkin and returns the
 * pruned tree, or null when nothing is left. Filter walks the tree breadth-first, recording each
 * child's parent in a ParentNodeCache that IgnoredChanges.IsIgnored consults. Each ignored node
 * goes to FilterIgnoredChange, which removes it or, if it still has children, turns it into an
 * unchanged structure node. Moves are handled as pairs: both ends are dropped, or the destination
 * is moved back under the source's parent with its old name. When an ignored move leaves from a
 * deleted directory that is not itself ignored, that directory is added to the ignored set and an
 * error is added to ignoredErrors.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.CheckIn;
using Codice.LogWrapper;
using Codice.Client.Common;
using Codice.Client.Common.Tree;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.DataStore.Configuration;

namespace Codice.Client.GameUI.Checkin
{
    public static class IgnoredChangesFilter
    {
        /// <summary>
        /// The tree is changed in place; the result is either the same root or null.
        /// </summary>
        public static TreeChangedNode Filter(
            TreeChangedNode chgTree,
            IgnoredChanges ignoredChanges,
            List<ItemError> ignoredErrors)
        {
            // With nothing ignored, the tree is returned untouched without being walked.
            if (ignoredChanges.IsEmpty)
                return chgTree;

            if (chgTree == null)
                return null;

            ParentNodeCache<TreeChangedNode> parentsCache =
                new ParentNodeCache<TreeChangedNode>();

            // An ignored root drops the whole tree.
            if (ignoredChanges.IsIgnored<TreeChangedNode>(
                chgTree, parentsCache))
            {
                return null;
            }

            Queue<TreeChangedNode> nodesQueue = new Queue<TreeChangedNode>();
            nodesQueue.Enqueue(chgTree);

            while (nodesQueue.Count > 0)
            {
                TreeChangedNode node = nodesQueue.Dequeue();

                // Move sources are skipped here because each move is handled from its destination
                // node, which also removes or relocates the source.
                if (!node.MovedSrc && ignoredChanges.IsIgnored<TreeChangedNode>(node, parentsCache))
                {
                    chgTree = FilterIgnoredChange(
                        node, chgTree, ignoredChanges, ignoredErrors, parentsCache);
                }

                // A removal can prune empty structure nodes all the way up to the root, which
                // leaves no tree.
                if (chgTree == null)
                    return null;

                // Children of deleted nodes are not visited.
                if (!node.HasChildren || node.Deleted)
                    continue;

                foreach(TreeChangedNode child in node.Children)
                {
                    // The parent is recorded before the child is dequeued, so IsIgnored can check
                    // the child's ancestors.
                    parentsCache.SetNodeParent(child, node);
                    nodesQueue.Enqueue(child);
                }
            }

            return chgTree;
        }

        /// <summary>
        /// A root node (no parent) is never removed here. An added node first has the moves inside
        /// it filtered and then loses all its children, so nothing under it is checked in; any node
        /// still holding children becomes a structure node kept only as a path to them.
        /// </summary>
        static TreeChangedNode FilterIgnoredChange(
            TreeChangedNode chg,
            TreeChangedNode chgTree,
            IgnoredChanges ignoredChanges,
            List<ItemError> ignoredErrors,
            ParentNodeCache<TreeChangedNode> parentsCache)
        {
            if (chg.Parent == null)
                return chgTree;

            if (chg.Moved)
            {
                return FilterIgnoredMoved(
                    chg, chgTree, ignoredChanges, ignoredErrors, parentsCache);
            }

            if (chg.Added)
            {
                FilterMovedInsideDiscardedAdded(
                    chg, chgTree, ignoredChanges, ignoredErrors, parentsCache);
                chg.ClearChildren();
            }

            if (!chg.HasChildren)
                return RemoveNode(chg, chgTree);

            ConvertToStructureNode(chg);

            return PruneUnnededStructureNodes(chg, chgTree);
        }

        /// <summary>
        /// Example: a directory /a is deleted and /a/x was moved to /b/x, and the move is ignored.
        /// If /a (or its top deleted ancestor) is ignored too, both move nodes are just removed.
        /// Otherwise that deleted directory is added to the ignored set, an error records the
        /// discarded delete, both move nodes are removed, and the deleted directory is filtered
        /// like any other ignored change.
        /// </summary>
        static TreeChangedNode FilterIgnoredMoved(
            TreeChangedNode dstMv,
            TreeChangedNode chgTree,
            IgnoredChanges ignoredChanges,
            List<ItemError> ignoredErrors,
            ParentNodeCache<TreeChangedNode> parentsCache)
        {
            if (dstMv.Parent == null)
                return chgTree;

            TreeChangedNode srcMv = (TreeChangedNode)dstMv.GetMoveReference();

            TreeChangedNode srcParentNode = srcMv.Parent;

            if (srcParentNode.Deleted)
            {
                TreeChangedNode topDeletedParent = GetTopDeletedParent(
                    srcParentNode);

                if (ignoredChanges.IsIgnored<TreeChangedNode>(topDeletedParent, parentsCache))
                {
                    chgTree = RemoveNode(srcMv, chgTree);
                    return RemoveNode(dstMv, chgTree);
                }

                ignoredChanges.AddIgnoredItem(
                    TreeChangedMountPointResolver.GetMountPointId(topDeletedParent),
                    topDeletedParent.ItemId);

                ignoredErrors.Add(new ItemError(
                    topDeletedParent.GetCmPath(),
                    new CmClientException(
                        "DISCARDED_DELETED_WITH_DISCARDED_MOVED",
                        topDeletedParent.GetCmPath(),
                        srcMv.GetCmPath(),
                        dstMv.GetCmPath())));

                RemoveNode(srcMv, chgTree);
                RemoveNode(dstMv, chgTree);

                return FilterIgnoredChange(
                    topDeletedParent, chgTree, ignoredChanges, ignoredErrors, parentsCache);
            }

            // A move with no changes below it is dropped at both ends.
            if (!dstMv.HasChildren)
            {
                RemoveNode(srcMv, chgTree);
                return RemoveNode(dstMv, chgTree);
            }

            // A moved directory with changed children keeps those changes: the destination is
            // taken out, renamed back to the source name, set to normal, and put under the
            // source's parent, so the moved-back node replaces the source.
            RemoveNode(dstMv, chgTree);

            srcMv.Parent.RemoveChild(srcMv);

            dstMv.Name = srcMv.Name;

            SetWorkspaceChangedNodeToNormal.Set(dstMv);
            ConvertToStructureNode(dstMv);

            srcParentNode.AddChild(dstMv);
            return chgTree;
        }

        static void FilterMovedInsideDiscardedAdded(
            TreeChangedNode chg,
            TreeChangedNode chgTree,
            IgnoredChanges ignoredChanges,
            List<ItemError> ignoredErrors,
            ParentNodeCache<TreeChangedNode> parentsCache)
        {
            // Moves found inside an ignored added directory are undone before its children are
            // cleared, so their sources are not left without a destination.
            List<TreeChangedNode> movedInsideChg = FindMovedInsideChange(chg);

            if (movedInsideChg.Count == 0)
                return;

            foreach (TreeChangedNode movedInside in movedInsideChg)
                FilterIgnoredMoved(
                    movedInside, chgTree, ignoredChanges, ignoredErrors, parentsCache);
        }

        /// <summary>
        /// Breadth-first search that collects moved descendants and does not look inside them.
        /// </summary>
        static List<TreeChangedNode> FindMovedInsideChange(TreeChangedNode chg)
        {
            List<TreeChangedNode> movedToFilter = new List<TreeChangedNode>();

            if (!chg.HasChildren)
                return movedToFilter;

            Queue<TreeChangedNode> nodesQueue = new Queue<TreeChangedNode>();
            nodesQueue.Enqueue(chg);

            while (nodesQueue.Count > 0)
            {
                TreeChangedNode node = nodesQueue.Dequeue();

                foreach(TreeChangedNode child in node.Children)
                {
                    if (child.Moved)
                    {
                        movedToFilter.Add(child);
                        continue;
                    }

                    if (!child.HasChildren)
                        continue;

                    nodesQueue.Enqueue(child);
                }
            }

            return movedToFilter;
        }

        /// <summary>
        /// Climbs while the parent is deleted; Parent is read on each step, so some ancestor must
        /// be non-deleted.
        /// </summary>
        static TreeChangedNode GetTopDeletedParent(
            TreeChangedNode deletedChg)
        {
            while(deletedChg.Parent.Deleted)
            {
                deletedChg = deletedChg.Parent;
            }

            return deletedChg;
        }

        /// <summary>
        /// A node with no parent is not removed; otherwise its parent is pruned upward after the
        /// removal.
        /// </summary>
        static TreeChangedNode RemoveNode(
            TreeChangedNode chg,
            TreeChangedNode chgTree)
        {
            TreeChangedNode parentNode = chg.Parent;

            if (parentNode == null)
                return chgTree;

            parentNode.RemoveChild(chg);

            return  PruneUnnededStructureNodes(parentNode, chgTree);
        }

        /// <summary>
        /// A replaced node gets its replaced revision back. Protection and size are reset to -1,
        /// the hash is emptied, and the status is set to Normal, so it carries no change of its
        /// own.
        /// </summary>
        static void ConvertToStructureNode(TreeChangedNode chg)
        {
            if (chg.Replaced)
            {
                chg.UpdateRevisionInfo(chg.ReplacedRevInfo);
                chg.SetAsReplaced(null);
            }

            chg.ItemFSProtection = -1;
            chg.CheckedOut = false;
            chg.Status = TreeNodeStatus.Normal;

            if (chg.CheckinData == null)
                return;

            chg.CheckinData.ItemFSProtection = -1;
            chg.CheckinData.Hash = HashInfo.Empty;
            chg.CheckinData.Size = -1;
        }

        /// <summary>
        /// Example: root → a → b, all Normal, and b has just lost its last child: b is removed,
        /// then a becomes childless and is removed, then root is childless and null is returned.
        /// The walk stops at the first node that is changed or still has children.
        /// </summary>
        static TreeChangedNode PruneUnnededStructureNodes(
            TreeChangedNode chg,
            TreeChangedNode chgTree)
        {
            while (chg != null)
            {
                if (chg.Status != TreeNodeStatus.Normal)
                    return chgTree;

                if (chg.HasChildren)
                    return chgTree;

                if (chg == chgTree)
                    return null;

                TreeChangedNode parentNode = chg.Parent;
                parentNode.RemoveChild(chg);
                chg = parentNode;
            }

            return chgTree;
        }
    }
}
