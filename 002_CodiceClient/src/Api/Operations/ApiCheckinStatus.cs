/*
 * Reports checkin progress to API clients by copying the status text and byte counts from a
 * CheckinStatus. The other two constructors leave both sizes null, and the startup's
 * NullValueHandling.Ignore then omits them from the JSON.
 */
using Codice.Client.Commands.CheckIn;

namespace Codice.Client.Api.Operations
{
    public class ApiCheckinStatus : OperationStatus
    {
        public ApiCheckinStatus()
        {
            TotalSize = null;
            TransferredSize = null;
        }

        public ApiCheckinStatus(string errorMessage) : base(errorMessage)
        {
            TotalSize = null;
            TransferredSize = null;
        }

        public ApiCheckinStatus(CheckinStatus checkinStatus)
        {
            Status = checkinStatus.StatusString;
            TotalSize = checkinStatus.TotalSize;
            TransferredSize = checkinStatus.TransferredSize;
        }

        public long? TotalSize { get; set; }
        public long? TransferredSize { get; set; }
    }
}
