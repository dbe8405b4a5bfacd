/*
 * Tracks which workspaces this process has locked, keyed by WorkspaceInfo. The first lock on a
 * workspace takes a cross-process WorkspaceOperationLock. Later requests from the holding thread
 * only add lock-type flags to the entry. UnlockWorkspace removes flags and releases the operation
 * lock once none remain. All state is guarded by mSyncRoot, and a null workspace is ignored by
 * every public method.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.WorkspaceServer.WorkspaceLocks;
using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer
{
    public static class WorkspaceLock
    {
        public static void LockWorkspace(
            WorkspaceInfo wkInfo,
            WorkspaceLockTypes lockType,
            LockingOperationType operationType)
        {
            if (wkInfo == null)
                return;

            lock (mSyncRoot)
            {
                WorkspaceLockInfo lockInfo;
                // When an entry exists, another thread's request fails with WORKSPACE_LOCKED,
                // naming the operation recorded in the entry. The holding thread's request only
                // merges types, and the operationType argument is not used on that path.
                if (mLocks.TryGetValue(wkInfo, out lockInfo))
                {
                    if (!lockInfo.IsHeldByThisThread())
                        throw BuildLockException(wkInfo, lockInfo.LockOperation);

                    AddLockTypes(wkInfo, lockInfo, lockType);
                    return;
                }

                // Throws if another process holds the lock file; otherwise it records a new entry
                // for this thread.
                TryToCreateLock(wkInfo, lockType, operationType);
            }
        }

        public static void UnlockWorkspace(
            WorkspaceInfo wkInfo,
            WorkspaceLockTypes lockType)
        {
            if (wkInfo == null)
                return;

            lock (mSyncRoot)
            {
                WorkspaceLockInfo lockInfo;
                // A missing entry, or one held by another thread, only logs a warning, so this
                // method never throws for an unheld lock.
                if (!mLocks.TryGetValue(wkInfo, out lockInfo) ||
                    !lockInfo.IsHeldByThisThread())
                {
                    mLog.WarnFormat(
                        "Error trying to unlock {0} because the lock is not held!!",
                        wkInfo.ClientPath);

                    return;
                }

                RemoveLockTypes(lockInfo, lockType);

                // The workspace stays locked until every type is removed. For example, a lock
                // taken with two types and unlocked with one keeps both the entry and the lock
                // file.
                if (!NeedUnLockWorkspace(lockInfo))
                    return;

                DoUnlock(wkInfo, lockInfo);
            }
        }

        /// <summary>
        /// Checks the recorded types whatever thread holds the entry. The result is false when this
        /// process has no entry for the workspace.
        /// </summary>
        public static bool AreAllLocksHeld(WorkspaceInfo wkInfo, WorkspaceLockTypes lockType)
        {
            if (wkInfo == null)
                return false;

            lock (mSyncRoot)
            {
                WorkspaceLockInfo lockInfo;
                if (!mLocks.TryGetValue(wkInfo, out lockInfo))
                    return false;

                return WorkspaceLockTypesOperator
                    .ContainsAll(lockInfo.LockTypes, lockType);
            }
        }

        public static bool IsAnyLockHeld(WorkspaceInfo wkInfo, WorkspaceLockTypes locks)
        {
            if (wkInfo == null)
                return false;

            lock (mSyncRoot)
            {
                WorkspaceLockInfo lockInfo;
                if (!mLocks.TryGetValue(wkInfo, out lockInfo))
                    return false;

                return WorkspaceLockTypesOperator
                    .ContainsAny(lockInfo.LockTypes, locks);
            }
        }

        static void AddLockTypes(
            WorkspaceInfo wkInfo,
            WorkspaceLockInfo wkLockInfo,
            WorkspaceLockTypes lockTypes)
        {
            if (WorkspaceLockTypesOperator.ContainsAll(wkLockInfo.LockTypes, lockTypes))
            {
                mLog.DebugFormat(
                    "Workspace {0} has already a lock for {1}.",
                    wkInfo.ClientPath,
                    lockTypes);

                return;
            }

            // The IsDebugEnabled guard skips computing the missing types unless debug logging is
            // on.
            if (mLog.IsDebugEnabled())
            {
                mLog.DebugFormat(
                    "Add lock for {0} for workspace {1}." +
                    "It doesn't lock the workspace, it is already locked.",
                    WorkspaceLockTypesOperator.GetMissingTypes(
                        wkLockInfo.LockTypes, lockTypes),
                    wkInfo.ClientPath);
            }

            wkLockInfo.LockTypes = WorkspaceLockTypesOperator.AddTypes(
                wkLockInfo.LockTypes, lockTypes);
        }

        /// <summary>
        /// WorkspaceOperationLock.Lock returns None when it gets the file lock; any other value is
        /// the holder's operation and becomes the exception. The entry is added only after success,
        /// so a failed attempt leaves no trace in mLocks.
        /// </summary>
        static void TryToCreateLock(
            WorkspaceInfo wkInfo,
            WorkspaceLockTypes lockTypes,
            LockingOperationType operationType)
        {
            WorkspaceOperationLock newLock = new WorkspaceOperationLock(wkInfo);
            LockingOperationType lockingProcess = newLock.Lock(operationType);

            if (lockingProcess != LockingOperationType.None)
            {
                throw BuildLockException(wkInfo, lockingProcess);
            }

            WorkspaceLockInfo wkLockInfo = new WorkspaceLockInfo(
                newLock,
                lockTypes,
                operationType);

            mLocks.Add(wkInfo, wkLockInfo);

            mLog.DebugFormat(
                "Workspace {0} locked by process {1}",
                wkInfo.ClientPath,
                LockingOperationName.Get(operationType));
        }

        static void RemoveLockTypes(
            WorkspaceLockInfo wkLockInfo,
            WorkspaceLockTypes lockTypes)
        {
            // Types not currently held are ignored rather than reported.
            if (!WorkspaceLockTypesOperator.ContainsAny(wkLockInfo.LockTypes, lockTypes))
                return;

            wkLockInfo.LockTypes = WorkspaceLockTypesOperator.RemoveTypes(
                wkLockInfo.LockTypes, lockTypes);
        }

        static bool NeedUnLockWorkspace(WorkspaceLockInfo wkLockInfo)
        {
            return WorkspaceLockTypesOperator.IsEmpty(wkLockInfo.LockTypes);
        }

        static void DoUnlock(WorkspaceInfo wkInfo, WorkspaceLockInfo wkLockInfo)
        {
            // The entry is removed before the file lock is released. WorkspaceOperationLock.Unlock
            // logs its own errors instead of raising them, so the entry is gone either way.
            mLocks.Remove(wkInfo);

            wkLockInfo.OperationLock.Unlock();

            mLog.DebugFormat(
                "Workspace {0} unlocked",
                wkInfo.ClientPath);
        }

        static CmException BuildLockException(
            WorkspaceInfo wkInfo,
            LockingOperationType operationType)
        {
            return new CmException(
                "WORKSPACE_LOCKED",
                wkInfo.Name,
                LockingOperationName.Get(operationType));
        }

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceLock");

        /// <summary>
        /// Holds one entry per workspace locked by this process; read and changed only under
        /// mSyncRoot.
        /// </summary>
        static Dictionary<WorkspaceInfo, WorkspaceLockInfo> mLocks =
            new Dictionary<WorkspaceInfo, WorkspaceLockInfo>();

        static object mSyncRoot = new object();
    }
}
