using Codice.CM.Common;

namespace Codice.Client.Commands.Merge
{
    public interface IStoreIncomingChangesProgress
    {
        void Start(WorkspaceInfo wkInfo);
        bool IsInProgress(WorkspaceInfo wkInfo);
    }
}
