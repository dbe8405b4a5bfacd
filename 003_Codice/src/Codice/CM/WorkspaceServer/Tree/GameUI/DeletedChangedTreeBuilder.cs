/*
 * Marks a subtree of a changed-items tree as deleted, first completing it with workspace children
 * it lacks. BuildChangedTree matches workspace children by name and adds the missing ones as
 * changed nodes. SetChangedTreeAsDeleted then walks the subtree breadth-first. It removes added or
 * simply copied nodes and leaves deleted or move-source nodes alone. The rest become deleted, and
 * a move destination goes back under its source's parent with the source's name. When the same
 * item already has a deleted sibling, AvoidDuplicatedDeleted logs it and merges the two so only
 * one remains.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer.Tree.GameUI
{
    public static class DeletedChangedTreeBuilder
    {
        public static void BuildDeletedItemChangedTree(
            WorkspaceTreeNode wkNode, TreeChangedNode chgNode)
        {
            // A null or childless workspace node skips the fill step, and only the nodes already
            // in the changed tree are marked.
            if (wkNode != null && wkNode.HasChildren)
                BuildChangedTree(wkNode, chgNode);

            SetChangedTreeAsDeleted(chgNode);
        }

        static void BuildChangedTree(WorkspaceTreeNode wkNode, TreeChangedNode chgNode)
        {
            foreach (WorkspaceTreeNode child in wkNode.Children)
            {
                // An existing changed child is kept with its current status, so the deletion pass
                // can decide how to treat it.
                TreeChangedNode chgChild = chgNode.GetChildByName(child.Name) as TreeChangedNode;

                if (chgChild == null)
                {
                    chgChild = ChangedNodeBuilder.BuildFromWorkspaceTreeNode(child);
                    chgNode.AddChild(chgChild);
                }

                if (!child.HasChildren)
                    continue;

                BuildChangedTree(child, chgChild);
            }
        }

        static void SetChangedTreeAsDeleted(TreeChangedNode chgSubTree)
        {
            Queue<TreeChangedNode> pendingNodes = new Queue<TreeChangedNode>();
            pendingNodes.Enqueue(chgSubTree);

            while (pendingNodes.Count > 0)
            {
                TreeChangedNode chgNode = pendingNodes.Dequeue();

                // Children of skipped nodes are never enqueued, so already-deleted and move-source
                // subtrees stay unchanged.
                if (chgNode.Deleted)
                    continue;

                if (chgNode.MovedSrc)
                    continue;

                // Added or simply copied nodes are removed together with their subtree instead of
                // being marked deleted.
                if (chgNode.Added || chgNode.SimpleCopied)
                {
                    chgNode.Parent.RemoveChildByReference(chgNode);
                    continue;
                }

                // The duplicate lookup runs before conversion, against the node's current parent.
                TreeChangedNode existingDeleted = GetDeletedChildForItem(chgNode.Parent, chgNode.ItemId);

                chgNode = ConvertToDeleted(chgNode);
                AvoidDuplicatedDeleted(existingDeleted, chgNode);

                if (!chgNode.HasChildren)
                    continue;

                // Children are enqueued from the converted node, which for a move destination now
                // sits under the source's parent.
                foreach (TreeChangedNode child in chgNode.Children)
                    pendingNodes.Enqueue(child);
            }
        }

        static TreeChangedNode ConvertToDeleted(TreeChangedNode chgNode)
        {
            if (chgNode.MovedDst)
                return ConvertMovedToDeleted(chgNode);

            ConvertNormalToDeleted(chgNode);
            return chgNode;
        }

        /// <summary>
        /// The move-source node is removed. The destination node, reset to normal, renamed and
        /// marked deleted, takes its place under the source's parent and keeps its children.
        /// </summary>
        static TreeChangedNode ConvertMovedToDeleted(TreeChangedNode mvDst)
        {
            TreeChangedNode mvSrc = (TreeChangedNode)mvDst.GetMoveReference();
            TreeChangedNode srcParent = mvSrc.Parent;

            // The reset must come before ConvertNormalToDeleted so that the deleted status set
            // there is not overwritten.
            SetWorkspaceChangedNodeToNormal.Set(mvDst);
            mvDst.Name = mvSrc.Name;
            ConvertNormalToDeleted(mvDst);

            srcParent.RemoveChildByReference(mvSrc);

            // remove moveDst from its parent
            mvDst.Parent.RemoveChildByReference(mvDst);

            // and place it in the srcParent
            srcParent.AddChild(mvDst);

            return mvDst;
        }

        static void ConvertNormalToDeleted(TreeChangedNode chgNode)
        {
            // A replaced node falls back to the revision it replaced, and the replaced marker is
            // cleared with null.
            if (chgNode.Replaced)
            {
                chgNode.UpdateRevisionInfo(chgNode.ReplacedRevInfo);
                chgNode.SetAsReplaced(null);
            }

            // The protection it replaced is restored the same way.
            if (chgNode.IsReplacedFsProtection)
            {
                chgNode.ItemFSProtection = chgNode.ReplacedFsProtection;
                chgNode.CleanReplacedFsProtection();
            }

            chgNode.CheckedOut = false;
            chgNode.Status = TreeNodeStatus.Deleted;
        }

        /// <summary>
        /// Returns the first deleted child whose item id equals itemId, compared with Equals, or
        /// null if there is none.
        /// </summary>
        static TreeChangedNode GetDeletedChildForItem(TreeChangedNode node, object itemId)
        {
            foreach (TreeChangedNode child in node.Children)
            {
                if (!child.Deleted)
                    continue;

                if (child.ItemId.Equals(itemId))
                    return child;
            }

            return null;
        }

        /// <summary>
        /// Only one of the pair survives. A childless existing node is dropped; otherwise a
        /// childless new node is dropped. Otherwise the existing children are moved under the new
        /// node and the existing node is dropped.
        /// </summary>
        static void AvoidDuplicatedDeleted(TreeChangedNode existingDeleted, TreeChangedNode chgNode)
        {
            if (existingDeleted == null)
                return;

            mLog.ErrorFormat("The item {0} at '{1}' & '{2}' is deleted twice. " +
                "Duplicated avoided at '{2}'.",
                chgNode.ItemId, chgNode.GetCmPath(), existingDeleted.GetCmPath());

            if (!existingDeleted.HasChildren)
            {
                existingDeleted.Parent.RemoveChildByReference(existingDeleted);
                return;
            }

            if (!chgNode.HasChildren)
            {
                chgNode.Parent.RemoveChildByReference(chgNode);
                return;
            }

            // The moved children are added without checks, so they are not compared with the new
            // node's own children.
            foreach (TreeChangedNode child in existingDeleted.Children)
                chgNode.AddChildWithoutChecks(child);

            existingDeleted.Parent.RemoveChildByReference(existingDeleted);
        }

        static readonly ILog mLog = LogManager.GetLogger("TreeOperations");
    }
}
