/*
 * Records a workspace operation lock together with the lock types it holds, the operation that
 * took it and the managed thread that created the record.
 */
using Codice.CM.Common;
using System.Threading;

namespace Codice.CM.WorkspaceServer.WorkspaceLocks
{
    internal class WorkspaceLockInfo
    {
        internal WorkspaceLockInfo(
            WorkspaceOperationLock operationLock,
            WorkspaceLockTypes lockTypes,
            LockingOperationType lockOperation)
        {
            // Captured once here; IsHeldByThisThread compares it with the calling thread, so the
            // record stays bound to the thread that created it.
            mThreadId = GetCurrentThreadId();

            mOperationLock = operationLock;
            mLockTypes = lockTypes;
            mLockOperation = lockOperation;
        }

        internal WorkspaceOperationLock OperationLock
        {
            get { return mOperationLock; }
        }

        internal WorkspaceLockTypes LockTypes
        {
            get { return mLockTypes; }
            // The only mutable part, so the held types can change while the thread and operation
            // stay fixed.
            set { mLockTypes = value; }
        }

        internal LockingOperationType LockOperation
        {
            get { return mLockOperation; }
        }

        internal bool IsHeldByThisThread()
        {
            return mThreadId == GetCurrentThreadId();
        }

        long GetCurrentThreadId()
        {
            return Thread.CurrentThread.ManagedThreadId;
        }

        WorkspaceOperationLock mOperationLock;
        long mThreadId;
        WorkspaceLockTypes mLockTypes;
        LockingOperationType mLockOperation;
   }
}
