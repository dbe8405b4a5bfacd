/*
 * Locks a workspace across processes with an exclusive lock file in its config location. A side
 * file with the ".operation" suffix records which operation holds the lock, so a process that
 * fails to lock can report the holder. The holder calls Lock and later Unlock on the same
 * instance.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer
{
    /// <summary>Provides advisory locking on a workspace.</summary>
    public class WorkspaceOperationLock
    {
        public WorkspaceOperationLock(WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
            string filePath = GetLockFilePath(mWkInfo);
            mFileLock = new FileLock(filePath);
            mOperationNamePath = filePath + OPERATION_FILENAME_SUFFIX;
        }

        public LockingOperationType Lock(LockingOperationType newOperationType)
        {
            // FileLock.Lock returns false when another handle holds the file, or when this
            // instance already holds it.
            bool lockedSuccessfully = mFileLock.Lock();

            if (!lockedSuccessfully)
            {
                // Opening the side file with OpenOrCreate creates it empty when absent. Text that
                // is empty or does not parse as an operation name reads back as None.
                LockingOperationType existingLockOperation = GetExistingLockOperation();
                mLog.ErrorFormat(
                    "Error trying to lock file {0}. Locked by process {1}",
                    GetLockFilePath(mWkInfo), LockingOperationName.Get(existingLockOperation));

                return existingLockOperation;
            }

            // The operation name is written only after the lock file is held, and under
            // FileShare.None while writing.
            SetExistingLockOperation(newOperationType);

            return LockingOperationType.None;
        }

        public void Unlock()
        {
            try
            {
                // The operation file is deleted before the lock file; the lock is released even
                // if that delete fails.
                try
                {
                    if (File.Exists(mOperationNamePath))
                        File.Delete(mOperationNamePath);
                }
                finally
                {
                    mFileLock.Unlock();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so Unlock never raises to its caller.
                mLog.WarnFormat("Error trying to remove lock file {0}. {1}",
                    GetLockFilePath(mWkInfo), ex.Message);
            }
        }

        LockingOperationType GetExistingLockOperation()
        {
            using (StreamReader operationReader = new StreamReader(
                    new FileStream(
                        mOperationNamePath,
                        FileMode.OpenOrCreate,
                        FileAccess.Read,
                        FileShare.Read)))
            {
                string operationString = operationReader.ReadToEnd();

                try
                {
                    // Enum.Parse expects the name text written by SetExistingLockOperation, which
                    // writes the value's ToString.
                    return (LockingOperationType)Enum.Parse(
                        typeof(LockingOperationType), operationString);
                }
                catch
                {
                }

                return LockingOperationType.None;
            }
        }

        void SetExistingLockOperation(LockingOperationType operationType)
        {
            using (StreamWriter operationNameWriter = new StreamWriter(
                    new FileStream(
                        mOperationNamePath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None)))
            {
                operationNameWriter.Write(operationType);
            }
        }

        static string GetLockFilePath(WorkspaceInfo wkInfo)
        {
            // The lock file is "plastic.lck" in the workspace config location; the operation file
            // is the same path plus ".operation".
            return WorkspaceConfigFile.GetWkConfigFile(
                wkInfo, "plastic.lck");
        }

        WorkspaceInfo mWkInfo;
        readonly string mOperationNamePath;

        volatile FileLock mFileLock = null;

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceOperationLock");

        const string OPERATION_FILENAME_SUFFIX = ".operation";
    }
}
