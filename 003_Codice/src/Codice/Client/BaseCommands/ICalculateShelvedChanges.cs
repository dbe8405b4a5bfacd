/*
 * Contract with one method returning ShelvedChangesInfo for a given workspace.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public interface ICalculateShelvedChanges
    {
        ShelvedChangesInfo GetShelvedChanges(WorkspaceInfo wkInfo);
    }
}
