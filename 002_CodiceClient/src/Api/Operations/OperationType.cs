/*
 * The operation kinds that IOperationWatcher.GetOperationType can report: Update and Checkin.
 */
namespace Codice.Client.Api.Operations
{
    public enum OperationType
    {
        Update,
        Checkin
    }
}
