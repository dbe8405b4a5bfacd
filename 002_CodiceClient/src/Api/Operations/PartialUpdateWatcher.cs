/*
 * Reports update progress by deriving a status from a shared UpdateProgress each time GetStatus is
 * called, rather than from a notifier. The status string checks cancellation first, then
 * calculating, then completion. The first recorded error, if any, becomes the message.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using System.Linq;

namespace Codice.Client.Api.Operations
{
    class PartialUpdateWatcher : IOperationWatcher
    {
        UpdateProgress mUpdateProgress;

        internal PartialUpdateWatcher(UpdateProgress updateProgress)
        {
            mUpdateProgress = updateProgress;
        }

        public OperationType GetOperationType()
        {
            return OperationType.Update;
        }

        public OperationStatus GetStatus()
        {
            if (mUpdateProgress == null)
                return new UpdateStatus();

            // Message is null when no errors have been recorded.
            return new UpdateStatus()
            {
                Status = GetStatusString(),
                TotalBytes = mUpdateProgress.SizeToDownload,
                UpdatedBytes = mUpdateProgress.DownloadedSize,
                UpdatedFiles = mUpdateProgress.DownloadedFiles,
                TotalFiles = mUpdateProgress.FilesToDownload,
                Message = mUpdateProgress.ErrorMessages.FirstOrDefault()?.Error
            };
        }

        /// <summary>
        /// Order matters: a canceled update reads Canceled even when every counter has caught up.
        /// Finished or Failed requires bytes, files and operations to have all caught up, so 100 of
        /// 100 bytes and 3 of 3 files with 4 of 5 operations still reads Running. Once the update
        /// is complete, any error turns Finished into Failed.
        /// </summary>
        string GetStatusString()
        {
            if (mUpdateProgress.IsCanceled)
                return UpdateStatus.CANCELED_STATUS;

            if (mUpdateProgress.IsCalculating)
                return UpdateStatus.CALCULATING_STATUS;

            if (mUpdateProgress.SizeToDownload == mUpdateProgress.DownloadedSize &&
                mUpdateProgress.FilesToDownload == mUpdateProgress.DownloadedFiles &&
                mUpdateProgress.OperationsToApply == mUpdateProgress.AppliedOperations)
            {
                if (mUpdateProgress.ErrorMessages.Any())
                    return UpdateStatus.FAILED_STATUS;

                return UpdateStatus.FINISHED_STATUS;
            }

            return UpdateStatus.RUNNING_STATUS;
        }

        public ICmdNotifier GetCmdNotifier()
        {
            return null;
        }
    }
}
