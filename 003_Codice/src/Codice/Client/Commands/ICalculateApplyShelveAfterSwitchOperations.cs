/*
 * Contract that turns a workspace, repository and shelveset id into an
 * IApplyShelveAfterSwitchOperations result.
 */
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public interface ICalculateApplyShelveAfterSwitchOperations
    {
        IApplyShelveAfterSwitchOperations CalculateApplyShelve(
            WorkspaceInfo wkInfo, RepositoryInfo repInfo, long shelvesetId);
    }
}
