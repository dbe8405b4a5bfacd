using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common.Tree;

namespace Codice.CM.WorkspaceServer.Tree
{
    /// <summary>
    /// Builds the changes-tree node that stands for a workspace tree node with no pending change:
    /// same name, revision and protection, and the xlink of an xlink node.
    /// </summary>
    public static class ChangedNodeBuilder
    {
        public static TreeChangedNode BuildFromWorkspaceTreeNode(WorkspaceTreeNode wkNode)
        {
            TreeChangedNode result = new TreeChangedNode(
                wkNode.Name, wkNode.RevInfo, TreeNodeStatus.Normal);

            result.ItemFSProtection = wkNode.ItemFsProtection;

            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(wkNode))
                result.Xlink = XlinkWorkspaceTreeNode.GetXlink(wkNode);

            return result;
        }
    }
}
