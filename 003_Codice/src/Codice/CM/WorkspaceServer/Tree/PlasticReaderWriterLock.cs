/*
 * Forwards every call to one System.Threading.ReaderWriterLock per instance. The LockCookie
 * returned by an upgrade is wrapped in a PlasticLockCookie, which the caller keeps until the
 * downgrade. Timeouts are in milliseconds, and the underlying lock throws ApplicationException
 * when one expires.
 */
using System.Threading;

namespace Codice.CM.WorkspaceServer.Tree
{
    /// <summary>
    /// Reader/writer lock on top of System.Threading.ReaderWriterLock; a reader can upgrade to
    /// writer and downgrade back with the cookie it got.
    /// </summary>
    public class PlasticReaderWriterLock
    {
        public bool IsReaderLockHeld
        {
            get { return mLock.IsReaderLockHeld; }
        }

        public void AcquireReaderLock(int millisecondsTimeout)
        {
            mLock.AcquireReaderLock(millisecondsTimeout);
        }

        public void ReleaseReaderLock()
        {
            mLock.ReleaseReaderLock();
        }

        public void AcquireWriterLock(int millisecondsTimeout)
        {
            mLock.AcquireWriterLock(millisecondsTimeout);
        }

        public void ReleaseWriterLock()
        {
            mLock.ReleaseWriterLock();
        }

        /// <summary>
        /// Swaps the thread's reader lock for the writer lock; the returned cookie must later go to
        /// DowngradeFromWriterLock on the same thread.
        /// </summary>
        public PlasticLockCookie UpgradeToWriterLock(int millisecondsTimeout)
        {
            PlasticLockCookie result = new PlasticLockCookie();
            result.Cookie = mLock.UpgradeToWriterLock(millisecondsTimeout);
            return result;
        }

        public void DowngradeFromWriterLock(ref PlasticLockCookie lockCookie)
        {
            // Passed by ref because ReaderWriterLock takes the LockCookie by reference.
            mLock.DowngradeFromWriterLock(ref lockCookie.Cookie);
        }

        readonly ReaderWriterLock mLock = new ReaderWriterLock();
    }
}
