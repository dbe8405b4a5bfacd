/*
 * Adapts a workspace tree to IRemoveWorkspaceNode by passing each removal request for a cm path to
 * that tree's RemoveWorkspaceItem.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.WorkspaceServer.Tree
{
    public sealed class RemoveWorkspaceNode : IRemoveWorkspaceNode
    {
        public RemoveWorkspaceNode(WorkspaceTree wkTree)
        {
            mWkTree = wkTree;
        }

        void IRemoveWorkspaceNode.ForCmPath(string cmPath)
        {
            mWkTree.RemoveWorkspaceItem(cmPath);
        }

        readonly WorkspaceTree mWkTree;
    }
}
