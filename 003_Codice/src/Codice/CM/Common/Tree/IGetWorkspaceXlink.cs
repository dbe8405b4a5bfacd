/*
 * Returns the workspace xlink found at a given repository path.
 */
namespace Codice.CM.Common.Tree
{
    public interface IGetWorkspaceXlink
    {
        Xlink ForCmPath(string cmPath);
    }
}
