/*
 * Argument checks for a pair of changed tree nodes, one from the workspace and one from the
 * checkin, plus a checkin result node. The helpers require the changed nodes to be present and the
 * result node to be absent. When a rule is broken they throw, with the path and item id of
 * whichever node is available.
 */
using System;

using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;

namespace Codice.CM.WorkspaceServer.Tree.Changes
{
    internal static class ChangesRemoverChecker
    {
        /// <summary>
        /// The checkin node is always required; the workspace node may be null only when the
        /// checkin node's data marks it as a transformed missing parent.
        /// </summary>
        internal static void CheckNotNullChangedNodes(
            TreeChangedNode wkChangedNode,
            TreeChangedNode ciChangedNode,
            TreeNode ciResultNode)
        {
            if (ciChangedNode == null)
                throw BuildMissingNodeException("ciChangedNode",
                    wkChangedNode, ciChangedNode, ciResultNode);

            if (wkChangedNode != null)
                return;

            if (IsMissingParentNode(ciChangedNode))
                return;

            throw BuildMissingNodeException("wkChangedNode",
                wkChangedNode, ciChangedNode, ciResultNode);
        }

        /// <summary>
        /// Passes only when ciResultNode is null; otherwise it throws ArgumentException with the
        /// path and item id of the first available node.
        /// </summary>
        internal static void CheckNullResultNode(
            TreeChangedNode wkChangedNode,
            TreeChangedNode ciChangedNode,
            TreeNode ciResultNode)
        {
            if (ciResultNode == null)
                return;

            throw new ArgumentException("resultNode", string.Format(
                "The result node '{0}' (ItemId:{1}) must be null",
                GetCmPath(wkChangedNode, ciChangedNode, ciResultNode),
                GetItemId(wkChangedNode, ciChangedNode, ciResultNode)));
        }

        /// <summary>
        /// A node whose checkin data is not ClientCheckinItemData, null data included, is never
        /// treated as a missing parent.
        /// </summary>
        static bool IsMissingParentNode(TreeChangedNode node)
        {
            ClientCheckinItemData checkinItemData = node.CheckinData as ClientCheckinItemData;

            if (checkinItemData == null)
                return false;

            return checkinItemData.bIsTrasnsformedMissingParent;
        }

        /// <summary>
        /// The workspace path wins and is tagged "wk:", then the checkin path tagged "ci:"; the
        /// result node never supplies a path, so with both changed nodes null the path is empty.
        /// </summary>
        static string GetCmPath(
            TreeChangedNode wkChangedNode,
            TreeChangedNode ciChangedNode,
            TreeNode ciResultNode)
        {
            if (wkChangedNode != null)
                return "wk:" + wkChangedNode.GetCmPath();

            if (ciChangedNode == null)
                return string.Empty;

            return "ci:" + ciChangedNode.GetCmPath();
        }

        /// <summary>
        /// Takes the item id from the first non-null node, in the order workspace, checkin, result,
        /// and falls back to an empty string.
        /// </summary>
        static object GetItemId(
            TreeChangedNode wkChangedNode,
            TreeChangedNode ciChangedNode,
            TreeNode ciResultNode)
        {
            if (wkChangedNode != null)
                return wkChangedNode.ItemId;

            if (ciChangedNode != null)
                return ciChangedNode.ItemId;

            if (ciResultNode == null)
                return string.Empty;

            return ciResultNode.ItemId;
        }

        /// <summary>
        /// The parameter name in the exception shows which changed node was missing.
        /// </summary>
        static Exception BuildMissingNodeException(
            string nodeType,
            TreeChangedNode wkChangedNode,
            TreeChangedNode ciChangedNode,
            TreeNode ciResultNode)
        {
            return new ArgumentNullException(nodeType, string.Format(
                "The changed node '{0}' (ItemId:{1}) cannot be null",
                GetCmPath(wkChangedNode, ciChangedNode, ciResultNode),
                GetItemId(wkChangedNode, ciChangedNode, ciResultNode)));
        }
    }
}
