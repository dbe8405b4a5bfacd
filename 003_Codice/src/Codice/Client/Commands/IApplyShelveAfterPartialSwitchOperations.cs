/*
 * Applies a shelveset, given by id, to a workspace and repository, and returns a bool.
 */
using Codice.CM.Common;
using Codice.CM.WorkspaceServer;

namespace Codice.Client.Commands
{
    public interface IApplyShelveAfterPartialSwitchOperations
    {
        bool ApplyShelve(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            long shelvesetId);
    }
}
