/*
 * Static helpers that scan only a node's direct children in order and return the first match. They
 * return null when the node has no children or when nothing matches. Matching is by
 * PathHelper.IsSameName, by exact string equality, or by the item id resolved through
 * NodeItemIdResolver.
 */
using System;

using Codice.Client.Common;
using Codice.Client.Commands.WkTree;

namespace Codice.CM.WorkspaceServer.Tree.OperationsChecker
{
    internal static class ChildSearcher
    {
        internal static WorkspaceTreeNode GetChildByName(
            WorkspaceTreeNode node,
            string name)
        {
            if (!node.HasChildren)
                return null;

            foreach (WorkspaceTreeNode child in node.Children)
            {
                if (PathHelper.IsSameName(child.Name, name))
                    return child;
            }

            return null;
        }

        internal static WorkspaceTreeNode GetChildByNameWithSameCase(
            WorkspaceTreeNode node,
            string name)
        {
            if (!node.HasChildren)
                return null;

            foreach (WorkspaceTreeNode child in node.Children)
            {
                // Ordinal string equality, so names that differ only in letter case are not equal
                // here.
                if (child.Name == name)
                    return child;
            }

            return null;
        }

        internal static WorkspaceTreeNode GetChildByItem(WorkspaceTreeNode node, object itemId)
        {
            if (!node.HasChildren)
                return null;

            foreach (WorkspaceTreeNode child in node.Children)
            {
                // Equals is called on the argument, so itemId must not be null; boxed values
                // compare by type and value, so a long id only matches a resolved long of the same
                // value.
                if (itemId.Equals(NodeItemIdResolver.GetChildItemId(child)))
                    return child;
            }

            return null;
        }
    }
}
