/*
 * Client error with message key CANNOT_PERFORM_PARTIAL_UNDO and no arguments.
 */
namespace Codice.Client.Common
{
    public class CannotPerformPartialUndoException : Common.CmClientException
    {
        public CannotPerformPartialUndoException() : base("CANNOT_PERFORM_PARTIAL_UNDO")
        {
        }
    }
}
