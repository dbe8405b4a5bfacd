using Codice.Client.Commands;

namespace Codice.Client.Api.Operations
{
    /// <summary>
    /// Follows one running workspace operation, so the API can report its status.
    /// </summary>
    public interface IOperationWatcher
    {
        OperationType GetOperationType();

        OperationStatus GetStatus();

        ICmdNotifier GetCmdNotifier();
    }
}
