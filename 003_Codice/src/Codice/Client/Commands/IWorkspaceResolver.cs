/*
 * Contract resolving a WorkspaceInfo from a path.
 */
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public interface IWorkspaceResolver
    {
        WorkspaceInfo GetWorkspaceFromPath(string path);
    }
}
