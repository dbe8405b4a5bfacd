/*
 * Removes the workspace node at a given repository path.
 */
namespace Codice.CM.Common.Tree
{
    public interface IRemoveWorkspaceNode
    {
        void ForCmPath(string cmPath);
    }
}
