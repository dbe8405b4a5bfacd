/*
 * Replaces the xlink held by the workspace node at a path.
 */
namespace Codice.CM.Common.Tree
{
    public interface IUpdateWorkspaceXlink
    {
        void Update(string cmPath, Xlink xlink);
    }
}
