/*
 * Adapts a running checkin operation to IOperationWatcher so its progress can be polled. Each
 * GetStatus call asks the operation for a fresh CheckinStatus and wraps it in an ApiCheckinStatus.
 */
using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;

namespace Codice.Client.Api.Operations
{
    internal class CheckinWatcher : IOperationWatcher
    {
        internal CheckinWatcher(ICheckinOperation checkinOperation)
        {
            mCheckinOperation = checkinOperation;
        }

        public OperationType GetOperationType()
        {
            return OperationType.Checkin;
        }

        public OperationStatus GetStatus()
        {
            // Without an operation, it reports an empty status with null sizes.
            if (mCheckinOperation == null)
                return new ApiCheckinStatus();

            CheckinStatus status = mCheckinOperation.GetCheckinStatus();
            return new ApiCheckinStatus(status);
        }

        public ICmdNotifier GetCmdNotifier()
        {
            // Progress is exposed only through GetStatus; no command notifier is offered.
            return null;
        }

        private ICheckinOperation mCheckinOperation;
    }
}
