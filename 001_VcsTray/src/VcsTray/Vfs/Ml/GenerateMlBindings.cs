/*
 * Runs a background thread that periodically turns recorded file accesses from registered
 * workspaces into binding files and uploads them. Each pass copies the list of recorders under a
 * lock and skips any recorder that had an access within the correlation window. It drains the rest
 * and, for each repository, builds pairs and writes them into files of at most 4 MiB in the
 * repository's cache directory. It then uploads those files and deletes every file in that
 * directory. Start must be called before Stop. Stop wakes the thread and waits for it, and the
 * thread then runs one last pass that also drains recorders still in use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.PlasticCacheServer;

using VcsTray.Vfs.Ml;
using VcsTray.Vfs.Writable;
using ItemAccessCollection = VcsTray.Vfs.Writable.RecordItemAccess.ItemAccessCollection;

using Path = System.IO.Path;

namespace VcsTray.Vfs.Ml
{
    internal class GenerateMlBindings
    {
        internal GenerateMlBindings(string baseDataPath, TimeSpan maxTimeToCorrelateFileAccesses,
            TimeSpan sleepBetweenWorkloads)
        {
            mBaseDataPath = baseDataPath;
            mMaxTimeToCorrelateFileAccesses = maxTimeToCorrelateFileAccesses;
            mSleepBetweenWorkloads = sleepBetweenWorkloads;

            mWorkspacesRecordItemAccess = new List<RecordItemAccess>();
        }

        /// <summary>
        /// Recorders can be added from any thread. The list is locked because the worker copies it
        /// on each pass.
        /// </summary>
        internal void AddRecordItemAccess(RecordItemAccess recordItemAccess)
        {
            SafeAddToCollection(mWorkspacesRecordItemAccess, recordItemAccess);
        }

        internal void Start()
        {
            // This is a background thread, so it doesn't keep the process alive if Stop is never
            // called.
            mThread = new Thread(ThreadLoop);
            mThread.IsBackground = true;
            mThread.Name = "GenerateMlBindings";
            mThread.Start();
        }

        internal void Stop()
        {
            lock (mSyncLock)
            {
                // Setting the flag and pulsing under the same lock as the wait wakes the sleeping
                // thread at once instead of letting it wait out the interval.
                mbIsFinished = true;
                Monitor.Pulse(mSyncLock);
            }

            mThread.Join();
            mThread = null;
        }

        void ThreadLoop()
        {
            // An exception in one pass is logged, and the loop goes on after the usual sleep.
            while (!IsFinished())
            {
                try
                {
                    GenerateBindings(false);

                    if (IsFinished())
                        break;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("There was an error generating bindings: {0}",
                        ex.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine,
                        ex.StackTrace);
                }

                SleepUntilNextWorkload();
            }

            try
            {
                // The final pass sets isThreadFinishing, so recently active workspaces are drained
                // too.
                GenerateBindings(true);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("There was an error generating bindings on application exit: {0}",
                    ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine,
                    ex.StackTrace);
            }
        }

        bool IsFinished()
        {
            lock (mSyncLock)
            {
                return mbIsFinished;
            }
        }

        void SleepUntilNextWorkload()
        {
            lock (mSyncLock)
            {
                // Returns early when Stop pulses the lock; otherwise returns after
                // mSleepBetweenWorkloads.
                Monitor.Wait(mSyncLock, mSleepBetweenWorkloads);
            }
        }

        void GenerateBindings(bool isThreadFinishing)
        {
            RecordItemAccess[] workspaceRecords =
                SafeCopyCollection(mWorkspacesRecordItemAccess);

            foreach (RecordItemAccess itemAccess in workspaceRecords)
            {
                DateTime now = DateTime.UtcNow;

                TimeSpan idleInactivityTime = now - itemAccess.GetLastRecordAccess();

                // A recorder still within the correlation window may receive accesses that pair
                // with ones already recorded, so it is left for a later pass.
                if (idleInactivityTime < mMaxTimeToCorrelateFileAccesses)
                {
                    if (!isThreadFinishing)
                    {
                        mLog.DebugFormat("Skipping vfs '{0}' since it is currently under read activity.",
                            itemAccess.VfsId);
                        continue;
                    }
                }

                List<ItemAccessCollection> recordCollection = itemAccess.DrainRecords();

                foreach (var collection in recordCollection)
                {
                    BindedItemsCollection bindedItems = GenerateBindingsCollection.ForRepository(
                        collection.GetItemAccessRecords(),
                        mMaxTimeToCorrelateFileAccesses);

                    // A repository with no pairs gets no directory lookup, no files and no upload.
                    if (bindedItems.Count == 0)
                        continue;

                    string repoDir = CacheRepositoryPath.Get(collection.Server,
                        collection.RepId,
                        mBaseDataPath);

                    List<string> filePaths = WriteToFiles(bindedItems, repoDir, now);

                    UploadBindings.FromFiles(
                        collection.Server,
                        collection.RepId,
                        filePaths);

                    // Deletes every file in the directory, including any not produced by this
                    // pass.
                    CleanUpDirectory(repoDir);
                }
            }
        }

        static List<string> WriteToFiles(
            BindedItemsCollection collection, string repoDir, DateTime utcNow)
        {
            List<string> paths = new List<string>();

            try
            {
                // Files share the timestamp and differ by part number, so two pages of pairs give
                // names ending in _0.bindings and _1.bindings.
                int partNumber = 0;
                int currentEntry = 0;

                while (currentEntry < collection.Count)
                {
                    string fileName = string.Format(
                        "{0:yyyy_MM_dd_HH_mm_ss_fff}_{1}.bindings",
                        utcNow, partNumber);

                    string filePath = Path.Combine(repoDir, fileName);

                    int entriesInFile;
                    WriteToFile(
                        collection,
                        filePath,
                        MaxBindingsFileSize,
                        currentEntry,
                        out entriesInFile);

                    paths.Add(filePath);

                    // A page with no entries ends the loop, since currentEntry would not advance.
                    if (entriesInFile == 0)
                        break;

                    currentEntry += entriesInFile;
                    partNumber++;
                }
            }
            catch (Exception ex)
            {
                // After a failure, the paths written so far are still returned and uploaded, and
                // the remaining pairs are dropped.
                mLog.ErrorFormat(
                    "There was an error saving binded items in '{0}'. "
                    + "Won't save the remaining bindings: {1}",
                    repoDir, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine,
                    ex.StackTrace);
            }

            return paths;
        }

        static void WriteToFile(BindedItemsCollection collection, string filePath,
            ulong maxBytes, int startIndex, out int serializedEntries)
        {
            serializedEntries = 0;

            try
            {
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                using (FileStream fs = File.Create(filePath))
                {
                    BindedItemsSerialization.SerializeToStream(
                        fs,
                        collection,
                        maxBytes,
                        startIndex,
                        out serializedEntries);
                }
            }
            catch
            {
                // The partly written file is deleted so it doesn't stay in the directory; the
                // exception then goes on to WriteToFiles.
                SafeDeleteFile(filePath);
                throw;
            }
        }

        static void CleanUpDirectory(string repoDir)
        {
            foreach (string filePath in Directory.GetFiles(repoDir))
                SafeDeleteFile(filePath);
        }

        static void SafeDeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error cleaning up a file '{0}'",
                    filePath);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine,
                    ex.StackTrace);
            }
        }

        static RecordItemAccess[] SafeCopyCollection(List<RecordItemAccess> collection)
        {
            RecordItemAccess[] result;
            // Locks the list itself, which is the same object SafeAddToCollection locks.
            lock (collection)
            {
                result = new RecordItemAccess[collection.Count];
                collection.CopyTo(result);
            }

            return result;
        }

        static void SafeAddToCollection(
            List<RecordItemAccess> collection, RecordItemAccess item)
        {
            lock (collection)
            {
                collection.Add(item);
            }
        }

        bool mbIsFinished = false;
        Thread mThread = null;

        readonly object mSyncLock = new object();

        readonly string mBaseDataPath;
        readonly TimeSpan mMaxTimeToCorrelateFileAccesses;
        readonly TimeSpan mSleepBetweenWorkloads;

        readonly List<RecordItemAccess> mWorkspacesRecordItemAccess;

        const int MB = 1048576;
        static readonly ILog mLog = LogManager.GetLogger("PredictiveDownloadGenerateMlBindings");
        /// <summary>
        /// The size limit for one bindings file is 4 × 1048576 = 4194304 bytes. Deserialization
        /// also uses it to cap the initial list capacity.
        /// </summary>
        internal const int MaxBindingsFileSize = 4 * MB;
    }
}
