/*
 * Serializes access to one repository's sync storage folder across threads and processes. Get
 * hands out a single shared StorageLock per folder path from a static dictionary guarded by a
 * static lock. Lock holds a per-instance Monitor and opens "storage.lock" with FileShare.None, so
 * another open of that file fails while the lock is held. On success Lock may write a message to
 * "storage.lock.msg", and a failing caller reports that message in its exception. Release deletes
 * the message file, closes the stream and exits the Monitor.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class StorageLock
    {
        /// <summary>
        /// The folder path is the dictionary key, so callers resolving to the same folder share one
        /// instance and one Monitor.
        /// </summary>
        public static StorageLock Get(string type, string organization, Guid repGuid)
        {
            string repStorageFolder = SyncStorageFolder.GetRepositoryStorageFolder(
                type, organization, repGuid);

            lock (mLock)
            {
                StorageLock storageLock;
                if (!mLocks.TryGetValue(repStorageFolder, out storageLock))
                {
                    storageLock = new StorageLock(repStorageFolder);
                    mLocks.Add(repStorageFolder, storageLock);
                }
                return storageLock;
            }
        }

        /// <summary>
        /// Lock does not wait: it either succeeds at once or throws with the current holder's
        /// message.
        /// </summary>
        public void Lock(string lockMessage)
        {
            string lockInfoFile = GetLockMessageFilePath(mRepStorageFolder);

            if (mMultiProcessLock.Lock())
            {
                if (string.IsNullOrEmpty(lockMessage))
                {
                    return;
                }

                File.WriteAllText(lockInfoFile, lockMessage);
                return;
            }

            // If the holder wrote no message, a generic text naming the folder is used; if reading
            // fails, the message is empty.
            string message = TryReadCurrentLockMessage(
                mRepStorageFolder, lockInfoFile);

            throw new Exception(message);
        }

        /// <summary>
        /// The message file is removed first, while the file lock is still held, so a new holder
        /// cannot have its message deleted.
        /// </summary>
        public void Release()
        {
            TryDeleteLockMessage(mRepStorageFolder);

            mMultiProcessLock.Release();
        }

        public class MultiProcessLock
        {
            private readonly string mLockFilePath;
            private volatile FileStream mStream;
            private object mLock = new object();

            public MultiProcessLock(string file)
            {
                mLockFilePath = file;
            }

            /// <summary>
            /// TryEnter without a timeout returns immediately. Monitor is reentrant, so a second
            /// Lock on the owning thread gets past it; mStream is then non-null, and the method
            /// exits once and throws.
            /// </summary>
            public bool Lock()
            {
                if (!System.Threading.Monitor.TryEnter(mLock))
                {
                    return false;
                }

                if (mStream != null)
                {
                    System.Threading.Monitor.Exit(mLock);
                    throw new Exception("The FileMutex is already acquired.");
                }

                try
                {
                    // FileShare.None makes a concurrent open of the same file fail, and the
                    // exception is caught below, so false covers both "other process holds it" and
                    // other I/O errors.
                    mStream = new FileStream(
                        mLockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return true;
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat("Failed to get the file lock for file {0}. Error: {1}",
                        mLockFilePath,
                        ex.Message);

                    if (mStream != null)
                        ReleaseStream();

                    // The Monitor is released on failure so a later Lock can retry.
                    System.Threading.Monitor.Exit(mLock);
                    return false;
                }
            }

            /// <summary>
            /// Monitor.Exit must run on the thread that acquired the lock; the finally exits it
            /// even if closing the stream throws.
            /// </summary>
            public void Release()
            {
                try
                {
                    ReleaseStream();
                }
                finally
                {
                    System.Threading.Monitor.Exit(mLock);
                }
            }

            /// <summary>
            /// The lock file is only closed, not deleted, so it persists between locks.
            /// </summary>
            private void ReleaseStream()
            {
                mStream.Close();
                mStream = null;
            }
        }

        private StorageLock(string repStorageFolder)
        {
            mRepStorageFolder = repStorageFolder;
            mMultiProcessLock = new MultiProcessLock(Path.Combine(mRepStorageFolder, "storage.lock"));
        }

        private readonly string mRepStorageFolder;
        private readonly MultiProcessLock mMultiProcessLock;

        /// <summary>
        /// Failures are logged instead of thrown so Release still goes on to free the file lock.
        /// </summary>
        static void TryDeleteLockMessage(string folder)
        {
            string lockMsgFile = GetLockMessageFilePath(folder);

            try
            {
                if (!File.Exists(lockMsgFile))
                    return;

                File.Delete(lockMsgFile);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Failed to remove the lock info file {0}. Error: {1}",
                    lockMsgFile, ex.Message);
            }
        }

        static string TryReadCurrentLockMessage(
            string folder, string lockMsgFile)
        {
            try
            {
                if (!File.Exists(lockMsgFile))
                    return string.Format(
                        "The storage folder '{0}' is locked by another GitSync or GitServer operation "+
                        "and cannot be accessed right now ", folder);

                using (StreamReader reader = StreamBuilder.BuildStreamReader(lockMsgFile))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Failed to get the lock info from file {0}. Error: {1}",
                    lockMsgFile, ex.Message);
                return string.Empty;
            }
        }

        private static string GetLockMessageFilePath(string folder)
        {
            return Path.Combine(folder, "storage.lock.msg");
        }

        /// <summary>
        /// Guards mLocks, so concurrent Get calls for one folder cannot create two instances.
        /// </summary>
        static object mLock = new object();
        static Dictionary<string, StorageLock> mLocks = new Dictionary<string, StorageLock>();

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
