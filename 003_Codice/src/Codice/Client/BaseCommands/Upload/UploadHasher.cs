/*
 * Runs a single thread that takes read fragments in queue order, feeds each one to its file's
 * HashProvider and forwards it to the compressors' queue. Intermediate segments only add bytes to
 * the running hash. The last segment finishes it and stores the file's hash under its revision id
 * in UploadedFilesHashes. Files whose hash is not wanted get HashInfo.Empty.
 */
using System;

using Codice.CM.Common;
using Codice.Utils.Buffers;

namespace Codice.Client.BaseCommands.Upload
{
    internal class UploadHasher
    {
        private UploadHasher(
            UploadedFilesHashes uploadedFilesHashes,
            FragmentQueue readFragments,
            FragmentQueue hashedFragments,
            FileUploadProgress progress)
        {
            // With one thread, a file's segments reach their shared HashProvider one at a time, in
            // the order they leave the queue.
            mHashersBarrier = new RunningThreadsBarrier(1);
            mUploadedFilesHashes = uploadedFilesHashes;
            mReadFragments = readFragments;
            mHashedFragments = hashedFragments;
            mProgress = progress;
        }

        internal static UploadHasher Build(
            UploadedFilesHashes uploadedFilesHashes,
            FragmentQueue readFragments,
            FragmentQueue hashedFragments,
            FileUploadProgress progress)
        {
            UploadHasher hasher = new UploadHasher(
                uploadedFilesHashes,
                readFragments,
                hashedFragments,
                progress);

            System.Threading.ThreadPool.QueueUserWorkItem(hasher.FileHasherThread);

            return hasher;
        }

        internal void WaitForThreadsFinish()
        {
            mHashersBarrier.WaitForThreadsFinish();
        }

        private void FileHasherThread(object state)
        {
            UploadFragment fragment = null;
            try
            {
                while ((fragment = mReadFragments.Dequeue()) != null)
                {
                    // On cancellation the dequeued fragment's buffer goes back to the pool, and
                    // the fragment is not forwarded.
                    if (mProgress.IsCancelled())
                    {
                        if (fragment != null)
                            FlexibleBufferPool.Shared.ReturnBuffer(fragment.DataInfo.Data);
                        break;
                    }

                    int updateTimerTimeStamp = Environment.TickCount;

                    // For a file without a hash, only segment 0 arrives here (see
                    // UploadFileReader.EnqueueFragment), so each such file records one empty hash.
                    if (fragment.HashProvider == null)
                    {
                        mHashedFragments.Enqueue(fragment);
                        mUploadedFilesHashes.AddHashForFile(fragment.NewRevId, HashInfo.Empty);
                        continue;
                    }

                    // For example, a file of three segments calls ComputeBytes for segments 0 and
                    // 1. GetHashCode with segment 2's data then produces the file's hash.
                    if (fragment.DataInfo.bLastSegment)
                    {
                        HashInfo hash = fragment.HashProvider.GetHashCode(
                            fragment.DataInfo.Data,
                            fragment.DataInfo.Length);

                        mUploadedFilesHashes.AddHashForFile(fragment.NewRevId, hash);
                    }
                    else
                    {
                        fragment.HashProvider.ComputeBytes(fragment.DataInfo.Data, fragment.DataInfo.Length);
                    }

                    // Drops the fragment's reference to the shared provider now that its bytes
                    // have been consumed.
                    fragment.HashProvider = null;

                    StatTimer.UpdateTimer(
                        StatTimer.KnownTimers.timerCalcHash,
                        updateTimerTimeStamp);

                    mHashedFragments.Enqueue(fragment);
                }
            }
            catch (Exception ex)
            {
                // The fragment in hand when the error occurred returns its buffer before the error
                // is recorded.
                if (fragment != null)
                {
                    FlexibleBufferPool.Shared.ReturnBuffer(fragment.DataInfo.Data);
                    fragment.DataInfo.Data = null;
                }
                FileUploaderLogger.Log.ErrorFormat("Error hashing segments: {0}. {1}", ex.Message, ex.StackTrace);
                mProgress.SetError(ex);
            }
            finally
            {
                mHashersBarrier.AddFinishedThread();
                CmCallContext.Current.Clean();
            }
        }

        RunningThreadsBarrier mHashersBarrier;

        UploadedFilesHashes mUploadedFilesHashes;

        FragmentQueue mReadFragments;
        FragmentQueue mHashedFragments;
        FileUploadProgress mProgress;
    }
}
