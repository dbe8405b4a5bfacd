/*
 * Base status for API operations: Status starts as "Not running", or as "Failed" with a given
 * message. Subclasses add their own fields and status strings.
 */
namespace Codice.Client.Api.Operations
{
    public class OperationStatus
    {
        protected const string FAILED_STATUS = "Failed";
        protected const string NOT_RUNNING_STATUS = "Not running";

        public string Status { get; set; }
        public string Message { get; set; }

        public OperationStatus()
        {
            Status = NOT_RUNNING_STATUS;
        }

        public OperationStatus(string errorMessage)
        {
            Status = FAILED_STATUS;
            Message = errorMessage;
        }
    }
}
