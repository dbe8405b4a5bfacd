/*
 * Downloads a requested revision into the file cache on the caller's thread. It then asks the
 * prediction engine for the items most often bound to that one and queues their revisions for a
 * background prefetch. While the background thread runs, Download maps the item to a file-index
 * position and gets the top predictions. It then finds, under the workspace read lock, the tree
 * nodes whose revisions carry those item IDs and adds one request per node to a deduplicating set.
 * The thread started by Start waits on mSyncLock, snapshots the set, downloads each revision still
 * missing into a unique temp file, moves finished files into the cache and marks them used.
 * mRequests and mbIsFinished are shared and guarded by mSyncLock; Stop sets the flag, wakes the
 * thread, disposes the prediction engines and joins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Update;

using Codice.LogWrapper;

using VcsTray.Vfs.Writable;
using VcsTray.Vfs.Writable.SharedCache;
using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Ml
{
    /// <summary>
    /// Downloads revisions and the correlated ones, writing them to the shared cache.
    /// </summary>
    internal class MlFileDownloader : FileCache.IFileDownloader
    {
        /// <summary>
        /// Predicate for WalkTree.FindAll that accepts a node when its revision's item ID is in the
        /// predicted set. Nodes without ControlledInfo never match, and only the item ID is
        /// compared, not the repository or server.
        /// </summary>
        internal sealed class NodeMatchesItemIdCondition
        {
            private readonly HashSet<uint> mItemIds;

            internal NodeMatchesItemIdCondition(HashSet<uint> itemIds)
            {
                mItemIds = itemIds;
            }

            internal bool Condition(Node node)
            {
                Node.Controlled controlledNode = node.ControlledInfo;

                if (controlledNode == null)
                {
                    return false;
                }

                RevisionInfo revInfo = controlledNode.RevInfo;

                // ItemId is cast to uint because the set holds the uint IDs taken from the file
                // index; e.g. a node whose revision has item 42 matches when 42 is in mItemIds.
                return mItemIds.Contains((uint)revInfo.ItemId);
            }
        }

        /// <summary>
        /// Does nothing if the thread already exists or there are no prediction engines; in the
        /// latter case Download only fetches the requested file. The thread is a background thread,
        /// so it does not keep the process alive.
        /// </summary>
        void FileCache.IFileDownloader.Start()
        {
            if (mThread != null)
            {
                return;
            }

            if (mTrainEngines == null)
            {
                mLog.Warn("TrainPredictionEngines is null, won't start downloader thread.");
                return;
            }

            mThread = new Thread(ThreadLoop);
            mThread.IsBackground = true;
            mThread.Name = "MlFileDownloader";
            mThread.Start();
        }

        /// <summary>
        /// The flag is set and pulsed under the lock so a waiting ThreadLoop wakes and returns,
        /// then the engines are disposed and Join blocks until the loop ends. Calling Stop before
        /// Start, or a second time, returns at the first check.
        /// </summary>
        void FileCache.IFileDownloader.Stop()
        {
            if (mThread == null)
            {
                return;
            }

            lock (mSyncLock)
            {
                mbIsFinished = true;
                Monitor.Pulse(mSyncLock);
            }

            mTrainEngines?.Dispose();
            mThread.Join();
            mThread = null;
        }

        /// <summary>
        /// Fetches the requested revision first, so the caller gets its file even when prediction
        /// is off or fails. Prediction runs only while the background thread is alive, since
        /// otherwise nothing would serve the queued requests. Errors from queuing are logged and
        /// swallowed; errors from the direct download reach the caller.
        /// </summary>
        void FileCache.IFileDownloader.Download(
            string server,
            RepId repId,
            long revId,
            long size,
            HashInfo hashInfo,
            EnumRevisionType dataType,
            long itemId,
            string outputFile)
        {
            DownloadFile(server, repId, revId, size, hashInfo, dataType, outputFile);

            if (mThread == null || !mThread.IsAlive || mTrainEngines == null)
            {
                return;
            }

            try
            {
                EnqueueCorrelatedItemsToDownload(
                    mFileCache, server, repId, itemId);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error enqueing download requests: {0}",
                    ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Immutable description of one prefetch: where the revision comes from, the cache path it
        /// must end up at, and a temp path it is downloaded to first.
        /// </summary>
        internal sealed class DownloadRequest
        {
            internal readonly string Server;
            internal readonly RepId RepId;
            internal readonly long RevId;
            internal readonly long Size;
            internal readonly HashInfo HashInfo;
            internal readonly EnumRevisionType DataType;
            internal readonly string OutputFile;
            internal readonly string TempFile;

            public static DownloadRequest Build(
                Node.Controlled controlledNode,
                FileCache fileCache)
            {
                string outputFile = fileCache.GetFilePath(
                    controlledNode.RepSpec.Server,
                    controlledNode.RevInfo.RepId,
                    controlledNode.RevInfo.Id);

                // A fresh GUID name in the system temp folder gives each request its own temp
                // file, so downloads in one batch never share a path; the file reaches OutputFile
                // only after DownloadAll finishes.
                string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

                return new DownloadRequest(
                    controlledNode.RepSpec.Server,
                    controlledNode.RevInfo.RepId,
                    controlledNode.RevInfo.Id,
                    controlledNode.RevInfo.Size,
                    controlledNode.RevInfo.Hash,
                    controlledNode.RevInfo.Type,
                    outputFile,
                    tempFile);
            }

            DownloadRequest(
                string server,
                RepId repId,
                long revId,
                long size,
                HashInfo hashInfo,
                EnumRevisionType dataType,
                string outputFile,
                string tempFile)
            {
                Server = server;
                RepId = repId;
                RevId = revId;
                Size = size;
                HashInfo = hashInfo;
                DataType = dataType;
                OutputFile = outputFile;
                TempFile = tempFile;
            }
        }

        /// <summary>
        /// Two requests are equal when revision ID, repository and server (case-insensitive) match,
        /// so the same revision predicted twice is queued once. Size, hash, type and file paths are
        /// ignored, and the temp path differs on every Build.
        /// </summary>
        internal sealed class DownloadRequestEqualityComparer
            : IEqualityComparer<DownloadRequest>
        {
            bool IEqualityComparer<DownloadRequest>.Equals (
                DownloadRequest x, DownloadRequest y)
            {
                if (ReferenceEquals (x, y))
                    return true;

                return x.RevId == y.RevId
                    && x.RepId.Equals (y.RepId)
                    && x.Server.Equals (y.Server, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Mixes the low and high halves of RevId, then RepId.Id. Server is not mixed in, so
            /// server names that differ only in case cannot change the hash. For RevId 7 the high
            /// half is 0, so the second step mixes in 0.
            /// </summary>
            int IEqualityComparer<DownloadRequest>.GetHashCode (DownloadRequest obj)
            {
                unchecked
                {
                    uint hash = 2166136261; // FNV-1a offset basis
                    hash = (hash ^ (uint)obj.RevId) * 16777619; // FNV-1a prime
                    hash = (hash ^ (uint)(obj.RevId >> 32)) * 16777619;
                    hash = (hash ^ obj.RepId.Id) * 16777619;
                    return (int)hash;
                }
            }
        }

        /// <param name="workspaceContent">
        /// WorkspaceContent of the WorkspaceTree associated with the PredictiveDownloadFileOperations
        /// that is using this downloader. Used just to read items in the workspace tree.
        /// Not to control its lifecycle.
        /// </param>
        /// <param name="downloaderThreadsCount">
        /// Threads of the inner <see cref="FileDownloader"/> used to download the files.
        /// </param>
        internal MlFileDownloader(
            WorkspaceContent workspaceContent,
            FileCache fileCache,
            TrainPredictionEngines trainPredictionEngines,
            int maxPredictedFiles,
            short downloaderThreadsCount)
        {
            // Only stores references; no thread starts until Start. The inner FileDownloader, with
            // downloaderThreadsCount threads, is reused by ThreadLoop for every batch, unlike
            // DownloadFile, which builds its own on each call.
            mWkContent = workspaceContent;
            mFileCache = fileCache;
            mTrainEngines = trainPredictionEngines;
            mMaxPredictedFiles = maxPredictedFiles;
            mFileDownloader = new FileDownloader(
                downloaderThreadsCount,
                false,
                true,
                null);
        }

        /// <summary>
        /// Runs on the caller's thread after the direct download. The engine snapshot is released
        /// in the finally block, so a model swap during the query cannot free the engine in use.
        /// Each lookup that misses (no engine yet, repository or item unknown to the index, no
        /// predictions) logs and returns without queuing anything.
        /// </summary>
        void EnqueueCorrelatedItemsToDownload(
            FileCache fileCache,
            string server,
            RepId repId,
            long itemId)
        {
            if (!mTrainEngines.TryAcquireEngine(server, repId, out EngineSnapshot engineSnapshot))
            {
                mLog.InfoFormat(
                    "Could not get prediction engine for rep {0}@{1}", repId, server);
                return;
            }

            try
            {
                FileIndex fileIndex = engineSnapshot.FileIndex;
                FilePredictionEngine engine = engineSnapshot.Engine;

                // The file index numbers repositories with a byte-sized location index, and items
                // are keyed by that index plus the uint item ID; both must be present for the item
                // to have a row in the model.
                if (!fileIndex.TryGetItemLocationIndex(new ItemLocation(repId, server), out byte itemLocationIndex))
                {
                    mLog.Info("ItemLocation was not in the FileIndex. Won't download correlated items.");
                    return;
                }

                if(!fileIndex.TryGetItemIndex(new Item(itemLocationIndex, (uint)itemId), out uint itemIndex))
                {
                    mLog.Info("Item was not in the FileIndex. Won't download correlated items.");
                    return;
                }

                // Returns up to mMaxPredictedFiles file-index positions ordered by score; e.g.
                // with a limit of 3 and scores for five other items, the three highest come back.
                List<uint> bestPredictedFileIndexes = QueryFiles.GetBest(engine, fileIndex.Count(), itemIndex, mMaxPredictedFiles);
                if (bestPredictedFileIndexes == null || bestPredictedFileIndexes.Count == 0)
                {
                    mLog.Info("No predictions found. Won't download correlated items.");
                    return;
                }

                if (mLog.IsInfoEnabled()) mLog.InfoFormat("Predicted {0} correlated items", bestPredictedFileIndexes.Count);
                // Converts index positions back to items; their item IDs form the set the tree
                // walk matches against.
                List<Item> predictedItems = fileIndex.GetItemsByIndex(bestPredictedFileIndexes);

                var condition = new NodeMatchesItemIdCondition(
                    new HashSet<uint>(predictedItems.Select(obj => obj.ItemId)));

                // The one-minute timeout makes this step give up rather than block the download
                // caller indefinitely behind a writer; the finally block releases the lock even if
                // the walk throws.
                if (!mWkContent.ReaderWriterLock.TryEnterReadLock(TimeSpan.FromMinutes(1)))
                {
                    mLog.Warn("Could not acquire WkContent read lock");
                    return;
                }

                List<Node> matchedNodes;
                try
                {
                    matchedNodes = WalkTree.FindAll(
                        mWkContent.GetTree(), condition.Condition);
                }
                finally
                {
                    mWkContent.ReaderWriterLock.ExitReadLock();
                }

                if (mLog.IsInfoEnabled()) mLog.InfoFormat("Found {0} matching nodes in the tree", matchedNodes.Count);

                // HashSet.Add with DownloadRequestEqualityComparer drops revisions already queued
                // or still in progress, and Pulse wakes ThreadLoop if it is waiting.
                lock (mSyncLock)
                {
                    foreach (Node node in matchedNodes)
                    {
                        Node.Controlled cinfo = node.ControlledInfo;

                        mRequests.Add(DownloadRequest.Build(node.ControlledInfo, fileCache));
                    }
                    Monitor.Pulse(mSyncLock);
                }
            }
            finally
            {
                engineSnapshot.Release();
            }
        }

        /// <summary>
        /// Loops until Stop sets mbIsFinished. Each pass copies the requests under the lock and
        /// works outside it, so Download can keep queuing while files are fetched. Requests stay in
        /// mRequests until their batch ends, which keeps duplicates out in the meantime. They are
        /// removed both on success and on error, so this loop does not retry a failing request.
        /// </summary>
        void ThreadLoop()
        {
            while (true)
            {
                DownloadRequest[] copiedRequests = null;

                try
                {
                    lock (mSyncLock)
                    {
                        // Waits only when there is nothing to do. A pulse with nothing queued,
                        // such as a search that matched no nodes, falls through to the checks
                        // below, which either exit or continue back to waiting.
                        if (mRequests.Count == 0 && !mbIsFinished)
                        {
                            Monitor.Wait(mSyncLock);
                        }

                        if (IsFinished())
                            return;

                        if (mRequests.Count == 0)
                        {
                            continue;
                        }

                        copiedRequests = new DownloadRequest[mRequests.Count];
                        mRequests.CopyTo (copiedRequests, 0);
                    }

                    // Checked again after leaving the lock, so a Stop that arrives during the copy
                    // skips the batch.
                    if (IsFinished())
                        return;

                    if (mLog.IsDebugEnabled())
                    {
                        mLog.DebugFormat("Going to attend {0} requests",
                            copiedRequests.Length);
                    }

                    foreach (DownloadRequest request in copiedRequests)
                    {
                        // Revisions already in the cache, such as ones fetched directly by
                        // Download in the meantime, are skipped and get no download into their
                        // temp file.
                        if (mFileCache.Contains(
                            request.Server, request.RepId, request.RevId))
                        {
                            continue;
                        }

                        // The cache subfolder is created here because MoveTempFiles moves the temp
                        // file into OutputFile, and File.Move needs the target folder to exist.
                        Directory.CreateDirectory(Path.GetDirectoryName(request.OutputFile));

                        // Only queues the file; the inner FileDownloader runs the whole batch when
                        // DownloadAll is called. Item handlers come from mItemHandlerCache, one
                        // per server.
                        mFileDownloader.Download(
                            request.Server,
                            request.RepId,
                            request.RevId,
                            request.Size,
                            request.HashInfo,
                            request.DataType,
                            request.TempFile,
                            mItemHandlerCache.Get(request.Server));
                    }

                    mFileDownloader.DownloadAll();
                    // One timestamp is used for every file in the batch when marking cache usage.
                    MoveTempFiles(copiedRequests, mFileCache, DateTime.UtcNow);

                    lock (mSyncLock)
                    {
                        foreach (DownloadRequest request in copiedRequests)
                        {
                            mRequests.Remove(request);
                        }
                    }
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "There was an error attending download requests: {0}",
                        ex.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);

                    if (copiedRequests != null)
                    {
                        lock (mSyncLock)
                        {
                            foreach (DownloadRequest request in copiedRequests)
                            {
                                mRequests.Remove(request);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the flag under mSyncLock so this thread sees the value Stop set.
        /// </summary>
        bool IsFinished()
        {
            lock (mSyncLock)
            {
                return mbIsFinished;
            }
        }

        /// <summary>
        /// Synchronous path used by Download: builds a FileDownloader sized by the client's
        /// download pool setting, writes straight to outputFile and returns once DownloadAll
        /// returns.
        /// </summary>
        static void DownloadFile(
            string server,
            RepId repId,
            long revId,
            long size,
            HashInfo hashInfo,
            EnumRevisionType dataType,
            string outputFile)
        {
            var fileDownloader = new FileDownloader(
                ClientConfig.Get().GetDownloadPoolSize(),
                true,
                false,
                null);

            fileDownloader.Download(
                server,
                repId,
                revId,
                size,
                hashInfo,
                dataType,
                outputFile,
                CmConnection.Get().GetItemHandler(server));

            fileDownloader.DownloadAll();
        }

        /// <summary>
        /// If OutputFile already exists, the temp copy is discarded. Otherwise the temp file
        /// becomes the cache file and is marked as used with its size. A failure on one request is
        /// logged and its temp file deleted, and the loop goes on with the rest.
        /// </summary>
        static void MoveTempFiles(
            DownloadRequest[] request,
            FileCache fileCache,
            DateTime utcNow)
        {
            foreach (DownloadRequest req in request)
            {
                try
                {
                    if (File.Exists(req.OutputFile))
                    {
                        DeleteFile(req.TempFile);
                        continue;
                    }

                    File.Move(req.TempFile, req.OutputFile);
                    fileCache.MarkRevisionAsUsed(
                        req.Server, req.RepId, req.RevId, req.Size, utcNow);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "There was an error moving the file to its final location '{0}': {1}",
                        req.OutputFile, ex.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);

                    DeleteFile(req.TempFile);
                }
            }
        }

        /// <summary>
        /// Deletion errors are only logged, so cleanup never interrupts the batch.
        /// </summary>
        static void DeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error deleting a temporal file: {0}",
                    ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }
        }

        bool mbIsFinished;
        Thread mThread;
        /// <summary>
        /// Pending and in-progress prefetches, deduplicated by DownloadRequestEqualityComparer and
        /// guarded by mSyncLock.
        /// </summary>
        readonly HashSet<DownloadRequest> mRequests =
            new HashSet<DownloadRequest>(new DownloadRequestEqualityComparer());
        readonly WorkspaceContent mWkContent;
        readonly FileCache mFileCache;
        readonly TrainPredictionEngines mTrainEngines;
        readonly FileDownloader mFileDownloader;
        readonly ItemHandlerCache mItemHandlerCache = new ItemHandlerCache();
        /// <summary>
        /// Guards mRequests and mbIsFinished and is the monitor used for Wait and Pulse between
        /// Download, Stop and ThreadLoop.
        /// </summary>
        readonly object mSyncLock = new object();
        static readonly ILog mLog = LogManager.GetLogger("MlFileDownloader");
        readonly int mMaxPredictedFiles;
    }
}
