/*
 * A one-way finished flag shared between threads. SetFinished sets it under the writer lock and
 * IsFinished reads it under the shared reader lock, both waiting with no timeout. Nothing clears
 * the flag once it is set.
 */
using System.Threading;


namespace Codice.Utils
{
    class FinishedLock
    {
        ReaderWriterLock mLock = null;
        bool mbFinish;

        public FinishedLock()
        {
            mLock = new ReaderWriterLock();
            mbFinish = false;
        }

        internal bool IsFinished()
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return mbFinish;
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        internal void SetFinished()
        {
            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                mbFinish = true;
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }
    }
}
