/*
 * Status record for an update operation, adding file and byte counts to OperationStatus. The
 * counts stay null unless the record is built from an UpdateOperationStatus, which also chooses
 * Finished, Calculating or Running. PartialUpdateWatcher uses the Canceled and Failed strings.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;

namespace Codice.Client.Api.Operations
{
    public class UpdateStatus : OperationStatus
    {
        internal const string FINISHED_STATUS = "Finished";
        internal const string CALCULATING_STATUS = "Calculating";
        internal const string RUNNING_STATUS = "Running";
        internal const string CANCELED_STATUS = "Canceled";
        internal const string FAILED_STATUS = "Failed";

        public long? TotalFiles { get; set; }
        public long? TotalBytes { get; set; }
        public long? UpdatedFiles { get; set; }
        public long? UpdatedBytes { get; set; }

        public UpdateStatus()
        {
            TotalFiles = null;
            TotalBytes = null;
            UpdatedFiles = null;
            UpdatedBytes = null;
        }

        public UpdateStatus(string errorMessage) : base(errorMessage)
        {
            TotalFiles = null;
            TotalBytes = null;
            UpdatedFiles = null;
            UpdatedBytes = null;
        }

        /// <summary>
        /// Message is not set here, so it stays null.
        /// </summary>
        public UpdateStatus(UpdateOperationStatus status)
        {
            Status = GetUpdateStatus(status);
            TotalBytes = status.TotalSize;
            TotalFiles = status.TotalFiles;
            UpdatedBytes = status.UpdatedSize;
            UpdatedFiles = status.UpdatedFiles;
        }

        /// <summary>
        /// Finished takes priority, so a status that is both finished and calculating reads
        /// Finished.
        /// </summary>
        string GetUpdateStatus(UpdateOperationStatus status)
        {
            if (status.IsFinished)
                return FINISHED_STATUS;

            if (status.IsCalculating)
                return CALCULATING_STATUS;

            return RUNNING_STATUS;
        }
    }
}
