/*
 * Moves a workspace node from one repository path to another.
 */
namespace Codice.CM.Common.Tree
{
    public interface IMoveWorkspaceNode
    {
        void Move(string cmSrcPath, string cmDstPath);
    }
}
