/*
 * Contract with one method that answers whether the operation was cancelled.
 */
namespace Codice.Client.BaseCommands
{
    public interface ICancellableOperation
    {
        bool IsCancelled();
    }
}
