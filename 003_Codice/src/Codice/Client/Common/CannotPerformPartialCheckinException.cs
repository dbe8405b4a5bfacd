/*
 * Client error with message key CANNOT_PERFORM_PARTIAL_CHECKIN and no arguments.
 */
namespace Codice.Client.Common
{
    public class CannotPerformPartialCheckinException : Common.CmClientException
    {
        public CannotPerformPartialCheckinException() : base("CANNOT_PERFORM_PARTIAL_CHECKIN")
        {
        }
    }
}
