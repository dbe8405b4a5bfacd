/*
 * Searches a workspace node's direct children for the first whose name matches according to
 * PathHelper.IsSameName, returning null when there are no children or no match.
 */
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;

namespace Codice.CM.WorkspaceServer.Tree.Checkin
{
    internal static class ChildByNameFinder
    {
        internal static WorkspaceTreeNode FindChildByName(
            string name,
            WorkspaceTreeNode node)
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
    }
}
