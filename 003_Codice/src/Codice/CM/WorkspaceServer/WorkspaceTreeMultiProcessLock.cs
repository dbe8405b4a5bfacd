/*
 * Serializes access to a workspace's tree data across processes through a FileLock on a lock file,
 * by default "plastic.trees.lck" in the workspace config location. AcquireLock polls until a
 * deadline and then reports a busy workspace. ReleaseLock logs missing-file and I/O errors instead
 * of raising them.
 */
using System;
using System.IO;
using System.Threading;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.CM.WorkspaceServer
{
    /// <summary>
    /// Gives advisory locking over the .trees file
    /// Writing of .trees lock and .trees path must be synchronized at call site.
    /// </summary>
    public class WorkspaceTreeMultiProcessLock
    {
        public WorkspaceTreeMultiProcessLock(WorkspaceInfo wkInfo, string lockFilePath)
        {
            mWkInfo = wkInfo;
            mLockFilePath = lockFilePath;
            mFsLock = new FileLock(mLockFilePath);
        }

        internal WorkspaceTreeMultiProcessLock(WorkspaceInfo wkInfo)
            : this(wkInfo, WorkspaceConfigFile.GetWkConfigFile(
                wkInfo, "plastic.trees.lck"))
        {
        }

        /// <summary>
        /// maxWaitTime is in milliseconds, since Environment.TickCount counts milliseconds. The
        /// do-while tries at least once, even for zero. With 100 ms the lock is tried about seven
        /// times, 15 ms apart, before BUSY_WORKSPACE. The FileLock is not reentrant, so calling
        /// this again while holding it runs out the wait.
        /// </summary>
        public void AcquireLock(int maxWaitTime)
        {
            int maxWaitTimeMS = (Environment.TickCount + maxWaitTime);

            do
            {
                if (mFsLock.Lock())
                    return;

                mLog.DebugFormat("The trees cannot be locked for workspace '{0}'.", mWkInfo.ClientPath);

                Thread.Sleep(15);
            }
            while (Environment.TickCount < maxWaitTimeMS);

            throw new CmClientException(
                "BUSY_WORKSPACE",
                mWkInfo.ClientPath);
        }

        public void ReleaseLock()
        {
            try
            {
                mFsLock.Unlock();
            }
            catch (FileNotFoundException)
            {
                mLog.DebugFormat("The lock '{0}' has been removed at the same time on a different process.", mLockFilePath);
            }
            catch (IOException ex)
            {
                mLog.DebugFormat("Error trying to remove the trees lock for workspace '{0}'. Error: {1}", mWkInfo.ClientPath, ex.Message);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceDataStore");

        readonly WorkspaceInfo mWkInfo;
        readonly string mLockFilePath;
        readonly FileLock mFsLock;
    }
}
