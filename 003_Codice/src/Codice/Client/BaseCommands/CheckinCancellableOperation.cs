/*
 * A cancellation flag that can be set from one thread and polled from another. Every read and
 * write takes the same lock, and once set the flag stays set.
 */
using Codice.Client.Commands.CheckIn;


namespace Codice.Client.BaseCommands
{
    class CheckinCancellableOperation : ICancellableOperation
    {
        internal CheckinCancellableOperation()
        {
            mbCancelled = false;
        }

        public bool IsCancelled()
        {
            lock (mLock)
            {
                return mbCancelled;
            }
        }

        public void Cancel()
        {
            lock (mLock)
            {
                mbCancelled = true;
            }
        }

        bool mbCancelled;
        object mLock = new object();
    }
}
