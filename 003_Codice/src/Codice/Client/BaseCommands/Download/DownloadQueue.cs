/*
 * Feeds one repository's file downloads into a DownloaderThreadPool in three shapes. Raw files go
 * as a single segment. Big files go as one segment per chunk, and those segments share a writer
 * and a counter. Small files wait in mQueue until adding another would reach
 * BaseServices.MAX_FRAGMET_SIZE, or until Flush is called, and the batch then goes to the pool.
 * Results and missing files are read back from the IDownloader's DownloadedFiles. Flush dispatches
 * the last batch and waits on the pool, so it comes before GetMissingFileSources or
 * SetMissingFilesAsErrors.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Download
{
    public sealed class DownloadQueue
    {
        readonly IDownloader mDownloader;
        readonly DownloaderThreadPool mPool;
        readonly EolConversionFilter mEolConversionFilter;

        readonly string mServer;
        readonly RepId mRepId;

        /// <summary>
        /// Guards mQueue and mTotalSize together, so the running size always matches the queued
        /// files.
        /// </summary>
        readonly object mLock = new object();
        readonly Queue<DownloadFileInfo> mQueue = new Queue<DownloadFileInfo>();
        /// <summary>
        /// Sum of Size over the files now in mQueue. Flush resets it to zero, and cutting a batch
        /// resets it to the new file's size.
        /// </summary>
        long mTotalSize = 0;

        public DownloadQueue(
            string server, RepId repId,
            IDownloader downloader,
            EolConversionFilter eolConversionFilter,
            short downloadThreadsCountPerRepository)
        {
            mServer = server;
            mRepId = repId;

            mDownloader = downloader;
            mEolConversionFilter = eolConversionFilter;

            // The pool receives the credentials and organization of the call context that is
            // current on the constructing thread, not of whichever thread later calls
            // DownloadFile.
            mPool = new DownloaderThreadPool(
                mDownloader,
                downloadThreadsCountPerRepository,
                CmCallContext.Current.GetCredentials(),
                CmCallContext.Current.GetOrganization());
        }

        public List<DownloadFileInfo> GetDownloadedFileInfos()
        {
            return mDownloader.DownloadedFiles.GetDownloadedFileInfos();
        }

        public List<DownloadFileInfo> GetAndClearDownloadedFileInfos()
        {
            return mDownloader.DownloadedFiles.GetAndClearDownloadedFileInfos();
        }

        public List<string> GetDownloadedFiles()
        {
            return mDownloader.DownloadedFiles.GetDownloadedFiles();
        }

        public void DownloadFile(DownloadFileInfo fileInfo)
        {
            // Elapsed time is added to the download timer in the finally block, so the raw and big
            // file early returns are timed too.
            int iStart = StatTimer.GetTime();

            try
            {
                if (fileInfo.IsRawMode)
                {
                    // A raw file becomes one segment at index 0 with no segment counter.
                    mPool.DownloadSegment(DownloadSegmentInfo.BuildForRawFile(fileInfo, ObjectDataWriter.Build(
                        fileInfo, mEolConversionFilter)));
                    return;
                }

                if (fileInfo.IsBigFile)
                {
                    // All segments of one big file share a single writer and
                    // DownloadSegmentCounter, so every pool thread handling a segment of this file
                    // writes through and counts into the same objects.
                    ObjectDataWriter writer = ObjectDataWriter.Build(fileInfo, mEolConversionFilter);
                    DownloadSegmentCounter segmentCounter = new DownloadSegmentCounter();

                    // Segments are numbered from 0 to GetTotalSegments() - 1, and a count of zero
                    // queues nothing.
                    ulong numSegments = (ulong)fileInfo.GetTotalSegments();
                    for (ulong i = 0; i < numSegments; i++)
                    {
                        mPool.DownloadSegment(
                            DownloadSegmentInfo.BuildForBigFile(fileInfo, i, writer, segmentCounter));
                    }
                    return;
                }

                DownloadFileInfo[] elementsToProcess;
                lock (mLock)
                {
                    // The test is strict less-than. With 7 units queued, a limit of 10 and a
                    // 3-unit file, 7 + 3 is not below 10, so the 7 queued units go to the pool and
                    // the 3-unit file starts the next batch with mTotalSize = 3.
                    if (mTotalSize + fileInfo.Size < BaseServices.MAX_FRAGMET_SIZE)
                    {
                        mTotalSize += fileInfo.Size;

                        mQueue.Enqueue(fileInfo);
                        return;
                    }

                    // We have to download the elements first
                    elementsToProcess = new DownloadFileInfo[mQueue.Count];
                    int count = 0;
                    while (mQueue.Count > 0)
                        elementsToProcess[count++] = mQueue.Dequeue();

                    // The new file is not sent now; it seeds the next batch, even if its own size
                    // already reaches the limit.
                    mTotalSize = fileInfo.Size;
                    mQueue.Enqueue(fileInfo);
                }

                // Dispatch happens outside the lock, so other callers can keep queueing while this
                // batch is handed over.
                mPool.DownloadSmallFiles(elementsToProcess);
            }
            finally
            {
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerDownload, iStart);
            }
        }

        public void Flush()
        {
            int iStart = StatTimer.GetTime();

            DownloadFileInfo[] elementsToProcess;
            lock (mLock)
            {
                elementsToProcess = new DownloadFileInfo[mQueue.Count];
                int count = 0;
                while (mQueue.Count > 0)
                    elementsToProcess[count++] = mQueue.Dequeue();

                mTotalSize = 0;
            }

            // An empty queue sends nothing to the pool, but WaitToFinish is still called for work
            // dispatched earlier.
            if (elementsToProcess.Length != 0)
                mPool.DownloadSmallFiles(elementsToProcess);

            // The timer is updated before WaitToFinish, so time spent waiting on the pool is not
            // counted in timerDownload.
            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerDownload, iStart);

            mPool.WaitToFinish();
        }

        internal void EnableStopOnException()
        {
            mDownloader.EnableStopOnException();
        }

        internal void DisableStopOnException()
        {
            mDownloader.DisableStopOnException();
        }

        /// <summary>
        /// Takes and clears the downloader's missing files, asks DownloadMissingInfoCalculator for
        /// other sources, and registers those sources with the downloader. Returns null when
        /// nothing was missing; otherwise it returns the sources even if some files have no
        /// available data.
        /// </summary>
        internal List<DownloadMissingFilesDataSource> GetMissingFileSources()
        {
            List<DownloadFileInfo> missingFiles = mDownloader.DownloadedFiles.GetAndClearMissingFiles();
            if (missingFiles.Count == 0)
                return null;

            DownloadMissingInfoCalculator.Result missingFilesInfo =
                DownloadMissingInfoCalculator.CalculateMissingInfo(
                    mServer, mRepId, missingFiles, mDownloader.IsStopOnExceptionEnabled);

            mDownloader.AddMissingFilesToDownload(missingFilesInfo.MissingFilesSources);

            if (missingFilesInfo.MissingFilesWithoutAvailableData.Count == 0)
                return missingFilesInfo.MissingFilesSources;

            // With stop-on-exception, the first file lacking data aborts with its error text.
            // Otherwise those files are handed back to the downloader and the sources are still
            // returned.
            if (mDownloader.IsStopOnExceptionEnabled)
                throw new Exception(
                    missingFilesInfo.MissingFilesWithoutAvailableData[0].error);

            mDownloader.AddMissingFilesWithoutAvailableData(
                missingFilesInfo.MissingFilesWithoutAvailableData);

            return missingFilesInfo.MissingFilesSources;
        }

        /// <summary>
        /// Second-pass counterpart of GetMissingFileSources: anything still missing gets a
        /// not-found error message on its DownloadFileInfo instead of another lookup.
        /// </summary>
        internal void SetMissingFilesAsErrors()
        {
            List<DownloadFileInfo> missingFiles = mDownloader.DownloadedFiles.GetAndClearMissingFiles();
            if (missingFiles.Count == 0)
                return;

            // TryGet falls back to the RepId text if the name lookup fails, so building the
            // message does not fail here.
            string repName = GetRepositoryName.TryGet(mServer, mRepId);

            // With stop-on-exception, only the first missing file is reported, as a thrown
            // exception. Otherwise every missing file gets its own error and nothing is thrown.
            if (mDownloader.IsStopOnExceptionEnabled)
            {
                throw new Exception(
                    DownloadMissingFileErrorMessageBuilder.GetNotFoundOnSourceError(
                        mServer, repName, missingFiles[0].RequestedRevId, missingFiles[0].outputfile));
            }

            foreach (DownloadFileInfo missingInfo in missingFiles)
            {
                missingInfo.error = DownloadMissingFileErrorMessageBuilder.GetNotFoundOnSourceError(
                    mServer, repName, missingInfo.RequestedRevId, missingInfo.outputfile);
            }
        }
    }
}
