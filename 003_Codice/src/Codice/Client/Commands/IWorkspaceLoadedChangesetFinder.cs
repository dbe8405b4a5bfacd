/*
 * Contract returning a loaded changeset id for a workspace, either overall or for one mount.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.Commands
{
    public interface IWorkspaceLoadedChangesetFinder
    {
        long GetLoadedChangeset(WorkspaceInfo wkInfo);

        long GetLoadedChangeset(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount);
    }
}
