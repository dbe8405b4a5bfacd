using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;

namespace Codice.CM.WorkspaceServer.Tree
{
    /// <summary>
    /// The workspace tree operations that undoing a checkout needs, under the tree's reader lock.
    /// </summary>
    public interface IUncoTreeOperations
    {
        void AcquireWkReaderLock();
        void RelaseWkReaderLock();
        TreeChangedNode GetInternalChgRoot();
        WorkspaceTreeNode GetInternalWorkspaceNodeFromCmPath(string cmPath);
        void UndoChanged(TreeChangedNode internalChgNode);
    }
}
