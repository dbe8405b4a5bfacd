/*
 * Pairs a root path with the workspace tree node added under it; the constructor's rootNode
 * argument becomes Node.
 */
namespace Codice.Client.Commands.WkTree
{
    public class AddWorkspaceTreeNode
    {
        public string RootPath;
        public WorkspaceTreeNode Node;

        public AddWorkspaceTreeNode(
            string rootPath,
            WorkspaceTreeNode rootNode)
        {
            RootPath = rootPath;
            Node = rootNode;
        }
    }
}
