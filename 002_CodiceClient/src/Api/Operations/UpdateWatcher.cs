/*
 * Reports an update that runs with an UpdateNotifier. Each GetStatus call asks the notifier for a
 * fresh UpdateOperationStatus and converts it, and GetCmdNotifier exposes the same notifier. A
 * null notifier yields an empty UpdateStatus.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;

namespace Codice.Client.Api.Operations
{
    class UpdateWatcher : IOperationWatcher
    {
        UpdateNotifier mNotifier;

        internal UpdateWatcher(UpdateNotifier notifier)
        {
            mNotifier = notifier;
        }

        public OperationType GetOperationType()
        {
            return OperationType.Update;
        }

        public ICmdNotifier GetCmdNotifier()
        {
            return mNotifier;
        }

        public OperationStatus GetStatus()
        {
            if (mNotifier == null)
                return new UpdateStatus();

            UpdateOperationStatus updateStatus = mNotifier.GetUpdateStatus();
            return new UpdateStatus(updateStatus);
        }
    }
}
