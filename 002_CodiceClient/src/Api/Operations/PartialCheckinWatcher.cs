/*
 * Reports checkin progress by reading a CheckinProgress on each GetStatus call. Without a progress
 * object it returns an empty ApiCheckinStatus. GetCmdNotifier returns null because this watcher
 * has no command notifier.
 */
using Codice.Client.Commands;
using Codice.Client.GameUI.Checkin;

namespace Codice.Client.Api.Operations
{
    class PartialCheckinWatcher : IOperationWatcher
    {
        CheckinProgress mCheckinProgress;

        internal PartialCheckinWatcher(CheckinProgress checkinProgress)
        {
            mCheckinProgress = checkinProgress;
        }

        public OperationType GetOperationType()
        {
            return OperationType.Checkin;
        }

        public OperationStatus GetStatus()
        {
            if (mCheckinProgress == null)
                return new ApiCheckinStatus();

            // A fresh snapshot is built on every call, so the values reflect the progress at the
            // time of the call.
            return new ApiCheckinStatus()
            {
                Status = mCheckinProgress.GetStatusStringForCheckin(),
                TotalSize = mCheckinProgress.SizeToUpload,
                TransferredSize = mCheckinProgress.UploadedSize
            };
        }

        public ICmdNotifier GetCmdNotifier()
        {
            return null;
        }
    }
}
