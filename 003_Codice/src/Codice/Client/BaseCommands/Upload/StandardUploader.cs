/*
 * Runs a configured number of thread-pool workers that pull blocks of compressed fragments from a
 * queue. Each worker sends a block to the server in one SetObjectsData call and then returns the
 * fragments' pooled buffers. Progress is the total from finished blocks plus, for each block in
 * flight, the bytes the connection has sent since that block started; these are tracked per worker
 * index under one lock. With one worker it also fills a CurrentUploadBlock describing the block
 * being sent, and with several it only reports how many blocks are in flight. WaitForFinish
 * returns once every worker has left its loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Interfaces;
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Utils.Buffers;

namespace Codice.Client.BaseCommands.Upload
{
    public class StandardUploader : IDataUploader
    {
        /// <summary>
        /// The uploader is fully built before its workers are queued. Each worker gets its index i
        /// as state, and that index keys its entry in mIndexedUploaderInfo.
        /// </summary>
        internal static IDataUploader BuildStandardUploader(
            RepositoryInfo repInfo,
            FragmentQueue compressedFragments,
            FileUploadProgress progress,
            CmCallContext callContext)
        {
            int numUploaders = ClientConfig.Get().GetUploadDataThreadCount();

            StandardUploader uploader = new StandardUploader(
                repInfo, compressedFragments,
                progress, callContext, numUploaders);

            for (int i = 0; i < numUploaders; i++)
                ThreadPool.QueueUserWorkItem(uploader.UploadDataThread, i);

            return uploader;
        }

        /// <summary>
        /// Finished blocks contribute their fragments' uncompressed sizes. In-flight blocks
        /// contribute the bytes sent so far, capped at the block's byte count.
        /// </summary>
        long IDataUploader.GetUploadedSize()
        {
            long result = Interlocked.Read(ref mCompletedUploadedSize);

            lock (mSyncLock)
            {
                foreach (UploaderInfo uploader in mIndexedUploaderInfo.Values)
                    result += uploader.GetUploadedSize();
            }

            return result;
        }

        CurrentUploadBlock IDataUploader.GetCurrentUploadBlock()
        {
            // With several workers there is no single current block, so a fresh object carries
            // only the number of blocks in flight.
            if (mbIsParallelUpload)
            {
                CurrentUploadBlock result = new CurrentUploadBlock();

                lock (mSyncLock)
                {
                    result.SetMultiThreadUploadInfo(mIndexedUploaderInfo.Count);
                }

                return result;
            }

            lock (mSyncLock)
            {
                // BlockSize stays 0 until the first block is set, so nothing is reported as
                // uploaded yet.
                if (mCurrentUploadBlock.BlockSize == 0)
                {
                    mCurrentUploadBlock.UploadedSize = 0;
                    return mCurrentUploadBlock;
                }

                UploaderInfo uploaderInfo;
                // With one worker its index is 0. A present entry means the block is still being
                // sent. An absent one means SetObjectsData returned, so the whole block counts as
                // uploaded.
                if (mIndexedUploaderInfo.TryGetValue(0, out uploaderInfo))
                    mCurrentUploadBlock.UploadedSize = (int)uploaderInfo.GetUploadedSize();
                else
                    mCurrentUploadBlock.UploadedSize = mCurrentUploadBlock.BlockSize;

                return mCurrentUploadBlock;
            }
        }

        void IDataUploader.WaitForFinish()
        {
            mUploaderThreadsBarrier.WaitForThreadsFinish();
        }

        private StandardUploader(
            RepositoryInfo repInfo,
            FragmentQueue compressedFragments,
            FileUploadProgress progress,
            CmCallContext callContext,
            int numUploaders)
        {
            mRepInfo = repInfo;
            mCompressedFragments = compressedFragments;
            mProgress = progress;

            mUploaderThreadsBarrier = new RunningThreadsBarrier(numUploaders);
            mbIsParallelUpload = numUploaders > 1;

            mCurrentCallContext = callContext;
        }

        private void UploadDataThread(object state)
        {
            int workIndex = (int)state;

            // A thread-pool thread may lack the caller's context, so it is given the one captured
            // at build time.
            if (!CmCallContext.Current.IsInitialized())
                CmCallContext.Current.Set(mCurrentCallContext);

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(mRepInfo.Server);

            List<UploadFragment> chunk = null;

            try
            {
                while ((chunk = mCompressedFragments.DequeueBlock(BaseServices.MAX_FRAGMET_SIZE)) != null)
                {
                    // On cancellation the dequeued block is not sent: its buffers go back to the
                    // pool and the queue is disabled before the worker leaves.
                    if (mProgress.IsCancelled())
                    {
                        ReturnBuffers(chunk);
                        mCompressedFragments.Disable();
                        break;
                    }

                    int updateTimerTimeStamp = Environment.TickCount;

                    UploadData(chunk, workIndex, itemHandler);

                    StatTimer.UpdateTimer(
                        StatTimer.KnownTimers.timerSetRevisionData,
                        updateTimerTimeStamp);
                }
            }
            catch (Exception ex)
            {
                // A failure records the exception, which disables all queues and makes the other
                // workers stop at their next IsCancelled check.
                ReturnBuffers(chunk);
                FileUploaderLogger.Log.ErrorFormat("Error uploading data: {0}{1}{2}",
                    ex.Message, Environment.StackTrace, ex.StackTrace);
                mProgress.SetError(ex);
            }
            finally
            {
                // Always counts this worker as finished, so WaitForFinish cannot hang after an
                // error or a cancellation.
                mUploaderThreadsBarrier.AddFinishedThread();
                CmCallContext.Current.Clean();
            }
        }

        static void ReturnBuffers(List<UploadFragment> block)
        {
            if (block == null)
                return;

            foreach (var fragment in block)
            {
                FlexibleBufferPool.Shared.ReturnBuffer(fragment.DataInfo.Data);
                fragment.DataInfo.Data = null;
            }
        }

        /// <summary>
        /// Copies the chunk into the three parallel arrays the server call takes and registers an
        /// UploaderInfo whose baseline is the connection's sent-byte counter before the call. It
        /// then sends, returns the buffers, and moves the block's uncompressed size into the
        /// completed total.
        /// </summary>
        private void UploadData(List<UploadFragment> chunk, int workIndex, IItemHandler itemHandler)
        {
            if (chunk.Count == 0)
                return;

            long[] revIds = new long[chunk.Count];
            BaseObjectDataInfo[] dataInfos = new BaseObjectDataInfo[chunk.Count];
            ulong[] segments = new ulong[chunk.Count];

            long physicalBytesToUpload = 0;
            int bytesToSend = 0;

            bool bNotifyEvent = true;
            for (int i = 0; i < chunk.Count; i++)
            {
                UploadFragment fragment = chunk[i];

                revIds[i] = fragment.NewRevId;
                dataInfos[i] = fragment.DataInfo;
                segments[i] = fragment.Segment;

                bytesToSend += fragment.DataInfo.Length;
                physicalBytesToUpload += fragment.UncompressedSize;

                FileUploaderLogger.Log.DebugFormat(
                    "SetObjectsData: objId:{0}, segment:{1}, bLast: {2}",
                    fragment.NewRevId, fragment.Segment, fragment.DataInfo.bLastSegment);

                // Parallel uploads never describe a single file, so the same-file check is
                // skipped.
                if (mbIsParallelUpload)
                    continue;

                // bNotifyEvent stays true only when every fragment has the same revision id. For
                // example, ids 7,7,7 show the block as one file with its path and total size,
                // while ids 7,8 show a block with FileCount 2 and no path.
                if (i > 0 && revIds[i] != revIds[i - 1])
                   bNotifyEvent = false;
            }

            lock (mSyncLock)
            {
                if (!mbIsParallelUpload)
                {
                    SetCurrentBlock(chunk.Count, bytesToSend,
                                     bNotifyEvent ? chunk[0] : null);
                }

                // Replaces any earlier entry for this worker index. The UploaderInfo constructor
                // reads the current sent-byte count as its baseline.
                mIndexedUploaderInfo[workIndex] = new UploaderInfo(itemHandler, bytesToSend);
            }

            if (CmCallContext.Current.Get() == null)
                CmCallContext.Current.Set(mCurrentCallContext);

            itemHandler.SetObjectsData(mRepInfo.Id, revIds, dataInfos, segments);

            ReturnBuffers(chunk);

            FileUploaderLogger.Log.DebugFormat("SetObjectsData call finished: {0} count", revIds.Length);

            lock (mSyncLock)
            {
                mIndexedUploaderInfo.Remove(workIndex);
            }
            Interlocked.Add(ref mCompletedUploadedSize, physicalBytesToUpload);
        }


        /// <summary>
        /// Called under mSyncLock. BlockNumber grows by one per block sent. A null fragment means
        /// the block mixes several files, so Path is empty and FileSize is 0.
        /// </summary>
        void SetCurrentBlock(int numFiles, int bytesToSend, UploadFragment bigFileFragment)
        {
            mCurrentUploadBlock.BlockSize = bytesToSend;
            mCurrentUploadBlock.BlockNumber++;

            if (bigFileFragment == null)
            {
                mCurrentUploadBlock.FileCount = numFiles;
                mCurrentUploadBlock.Path = string.Empty;
                mCurrentUploadBlock.FileSize = 0;
                return;
            }

            mCurrentUploadBlock.FileCount = 1;
            mCurrentUploadBlock.FileSize = bigFileFragment.TotalFileSize;
            mCurrentUploadBlock.Path = bigFileFragment.Path;
        }


        /// <summary>
        /// Measures one in-flight block's progress from the handler's sent-byte counter, relative
        /// to the count when the block started.
        /// </summary>
        private class UploaderInfo
        {
            internal long GetUploadedSize()
            {
                // The ulong difference wraps when the counter is below the baseline, and the cast
                // to long turns it negative. For example, baseline 1000 and counter 900 give -100,
                // which is reported as 0. A counter of 1500 with a 400-byte block reports 400.
                long bytes = (long)(CmConnection.GetSentBytes(mHandler) - mProxyUploadedBytesAtTheStart);

                if (bytes < 0)
                    return 0;

                if (bytes > mBlockSize)
                    return mBlockSize;

                return bytes;
            }

            internal UploaderInfo(IItemHandler handler, long blockSize)
            {
                mHandler = handler;
                mProxyUploadedBytesAtTheStart = CmConnection.GetSentBytes(handler);
                mBlockSize = blockSize;
            }

            IItemHandler mHandler;
            ulong mProxyUploadedBytesAtTheStart;
            long mBlockSize;
        }

        /// <summary>
        /// Holds the uncompressed bytes of blocks whose SetObjectsData call returned. It is updated
        /// with Interlocked outside mSyncLock.
        /// </summary>
        long mCompletedUploadedSize = 0;
        object mSyncLock = new object();

        readonly RepositoryInfo mRepInfo;
        readonly FragmentQueue mCompressedFragments;

        readonly FileUploadProgress mProgress;

        readonly RunningThreadsBarrier mUploaderThreadsBarrier;

        readonly CmCallContext mCurrentCallContext;
        readonly bool mbIsParallelUpload;

        /// <summary>
        /// Keyed by worker index. An entry is added before a block's SetObjectsData call and
        /// removed after the call returns.
        /// </summary>
        Dictionary<int, UploaderInfo> mIndexedUploaderInfo = new Dictionary<int, UploaderInfo>();
        CurrentUploadBlock mCurrentUploadBlock = new CurrentUploadBlock();
    }
}
