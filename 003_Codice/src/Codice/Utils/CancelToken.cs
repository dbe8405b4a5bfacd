/*
 * A one-way cancellation flag shared between threads: once Cancel is called there is no way to
 * clear it, and the lock makes each read see the latest write.
 */
namespace Codice.Utils
{
    public class CancelToken
    {
        public bool IsCancelled()
        {
            lock(mSyncLock)
            {
                return mIsCancelled;
            }
        }

        public void Cancel()
        {
            lock (mSyncLock)
            {
                mIsCancelled = true;
            }
        }

        object mSyncLock = new object();
        bool mIsCancelled = false;
    }
}
