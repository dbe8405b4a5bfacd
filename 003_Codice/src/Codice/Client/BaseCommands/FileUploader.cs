/*
 * Runs a four-stage upload pipeline: files waiting to be read are read into fragments, then
 * hashed, compressed and sent by a data uploader. Each stage is linked to the next by a
 * FragmentQueue with a byte limit. Callers add work with UploadFile or UploadObjectDataInfo and
 * then call Flush once. Flush closes each queue in pipeline order and waits for the stage that
 * reads it. A single FileUploadProgress, built over all the queues, holds cancellation and any
 * failure, which Cancelled and Flush rethrow. Flush returns the hashes collected per revision id
 * in UploadedFilesHashes.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Upload;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Checkin;
using Codice.CM.Common.CloudRegion;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class FileUploader
    {
        UploadReaderQueue mPendingToReadFiles;
        FragmentQueue mReadFragments;
        FragmentQueue mHashedFragments;
        FragmentQueue mCompressedFragments;
        UploadFileReader mReaders;
        UploadHasher mHasher;
        UploadCompresor mCompressor;
        IDataUploader mDataUploader;
        FileUploadProgress mProgress;

        /// <summary>
        /// Each revision id is recorded here when it is queued, and the object is handed to the
        /// hasher. Flush reads the ordered hash list from it.
        /// </summary>
        readonly UploadedFilesHashes mUploadedFilesHashes = new UploadedFilesHashes();
        /// <summary>
        /// Captured on the thread that builds the uploader. It is passed to the data uploader, and
        /// Flush restores it on the calling thread if that thread has no context set.
        /// </summary>
        readonly CmCallContext mCurrentCallContext;

        /// <summary>
        /// Private, so instances are only created by Build, which wires every field before
        /// returning.
        /// </summary>
        FileUploader()
        {
            mCurrentCallContext = CmCallContext.Current.Get();
        }

        /// <summary>
        /// Uses default compression, the given hash algorithm with no override, the configured read
        /// pool size and no cancellable operation.
        /// </summary>
        public static FileUploader BuildBasicUploader(RepositoryInfo repInfo, HashAlgorithmType hashAlgorithmType)
        {
            return Build(
                repInfo,
                CompressionFilter.BuildWithDefaultCompression(),
                HashAlgorithmFilter.BuildNoOverride(hashAlgorithmType),
                ClientConfig.Get().GetUploadReadPoolSize(),
                null);
        }

        internal static FileUploader BuildCheckinUploader(
            RepositoryInfo repInfo,
            CompressionFilter compressionFilter,
            HashAlgorithmFilter hashAlgorithmFilter,
            ICancellableOperation operationCancel)
        {
            return Build(
                repInfo,
                compressionFilter,
                hashAlgorithmFilter,
                ClientConfig.Get().GetUploadReadPoolSize(),
                operationCancel);
        }

        /// <summary>
        /// Runs a single reader thread instead of the configured pool size.
        /// </summary>
        internal static FileUploader BuildImportUploader(
            RepositoryInfo repInfo,
            CompressionFilter compressionFilter,
            HashAlgorithmType hashAlgorithmType)
        {
            return Build(
                repInfo,
                compressionFilter,
                HashAlgorithmFilter.BuildNoOverride(hashAlgorithmType),
                1,
                null);
        }

        /// <summary>
        /// Creates the queues first, then each stage over the queue it reads and the queue it
        /// writes. All stages also share one progress object.
        /// </summary>
        static FileUploader Build(
            RepositoryInfo repInfo,
            CompressionFilter compressionFilter,
            HashAlgorithmFilter hashAlgorithmFilter,
            int numReaders,
            ICancellableOperation operationCancel)
        {
            bool isEncrypted = false;
            CloudOrganizationRegion region = null;

            // If the server has no cloud organization region, isEncrypted stays false for the
            // compressor.
            if (CmConnection.Get().TryGetCloudOrganizationRegion(repInfo.Server, out region))
                isEncrypted = region.IsEncrypted;

            FileUploader uploader = new FileUploader();

            // One limit, in bytes, is shared by all three fragment queues, so each of them can
            // hold up to this many bytes of buffers.
            long fragmentsQueuesMaxSize = ClientConfig.Get().GetCheckinQueuesSize();

            FileUploaderLogger.Log.DebugFormat(
                "Using a queue size of {0} bytes", fragmentsQueuesMaxSize);

            uploader.mPendingToReadFiles = new UploadReaderQueue();

            uploader.mReadFragments = new FragmentQueue(
                "Read", fragmentsQueuesMaxSize);
            uploader.mHashedFragments = new FragmentQueue(
                "Hash", fragmentsQueuesMaxSize);
            uploader.mCompressedFragments = new FragmentQueue(
                "Compress", fragmentsQueuesMaxSize);
            uploader.mProgress = new FileUploadProgress(
                uploader.mPendingToReadFiles,
                uploader.mReadFragments, uploader.mHashedFragments,
                uploader.mCompressedFragments, operationCancel);

            // The readers are given both the read and hashed queues, as
            // UploadFileReader.EnqueueFragment is in UploadObjectDataInfo.
            uploader.mReaders = UploadFileReader.Build(
                numReaders, compressionFilter, hashAlgorithmFilter,
                uploader.mPendingToReadFiles,
                uploader.mReadFragments, uploader.mHashedFragments,
                uploader.mProgress);

            uploader.mHasher = UploadHasher.Build(
                uploader.mUploadedFilesHashes,
                uploader.mReadFragments, uploader.mHashedFragments, uploader.mProgress);

            uploader.mCompressor = UploadCompresor.Build(
                repInfo,
                isEncrypted,
                uploader.mHashedFragments, uploader.mCompressedFragments,
                uploader.mProgress);

            uploader.mDataUploader = StandardUploader.BuildStandardUploader(
                repInfo, uploader.mCompressedFragments, uploader.mProgress,
                uploader.mCurrentCallContext);

            return uploader;
        }

        /// <summary>
        /// Returns false while not cancelled. When cancellation came from a failure, it throws the
        /// stored exception instead of returning true.
        /// </summary>
        internal bool Cancelled()
        {
            if (!mProgress.IsCancelled())
                return false;

            if (mProgress.HasFailed())
                throw mProgress.GetException();

            return true;
        }

        public List<HashInfo> Flush()
        {
            try
            {
                // A finished, empty queue makes Dequeue return null, which ends its consumer. Each
                // queue is therefore finished only after every stage writing into it has stopped;
                // otherwise fragments still arriving could be left behind.
                mPendingToReadFiles.SetFinished();
                mReaders.WaitForThreadsFinish();

                mReadFragments.SetFinished();
                mHasher.WaitForThreadsFinish();

                mHashedFragments.SetFinished();
                mCompressor.WaitForFinish();

                mCompressedFragments.SetFinished();
                mDataUploader.WaitForFinish();

                // A cancelled upload returns null instead of hashes, or throws if the cancellation
                // came from a failure. Stats are not logged in either case.
                if (mProgress.IsCancelled())
                {
                    if (mProgress.HasFailed())
                        throw mProgress.GetException();

                    return null;
                }

                List<HashInfo> hashes = mUploadedFilesHashes.GetOrderedHashes();

                WriteStats();

                return hashes;
            }
            finally
            {
                // Runs even when an exception is thrown, and only sets the context when the
                // current thread has none.
                if (CmCallContext.Current.Get() == null)
                    CmCallContext.Current.Set(mCurrentCallContext);
            }
        }

        public void UploadFile(
            string path, long fileSize, long newRevId, EnumRevisionType revType,
            bool bCalculateHash)
        {
            FileUploaderLogger.Log.DebugFormat(
                "Going to upload {0} with revId {1}", path, newRevId);

            // The revision id is registered before the file is queued, so it is recorded before
            // any reader thread can take the file.
            mUploadedFilesHashes.AddFileToUpload(newRevId);

            mPendingToReadFiles.Enqueue(new UploadFileInfo(
                path, fileSize, newRevId, revType, bCalculateHash));
        }

        /// <summary>
        /// Skips the file reader. The data already in memory becomes a fragment with an empty path
        /// and goes straight into the pipeline.
        /// </summary>
        public void UploadObjectDataInfo(long revId, ObjectDataInfoWithSize data,
            ulong segment, HashProvider hashProvider, long fileSize)
        {
            // Only segment 0 registers the revision, so a file sent as segments 0, 1 and 2 is
            // registered once.
            if (segment == 0)
                mUploadedFilesHashes.AddFileToUpload(revId);

            UploadFragment fragment = new UploadFragment(
                revId, string.Empty, fileSize, data, hashProvider, segment);

            UploadFileReader.EnqueueFragment(fragment, mReadFragments, mHashedFragments);
        }

        public void Cancel()
        {
            // Sets the shared progress state that Cancelled and Flush check.
            mProgress.Cancel();
        }

        internal CurrentUploadBlock GetCurrentUploadBlock()
        {
            return mDataUploader.GetCurrentUploadBlock();
        }

        internal long GetUploadedSize()
        {
            return mDataUploader.GetUploadedSize();
        }

        /// <summary>
        /// Logs the accumulated read, hash, compress and set-data timers, in milliseconds. It is
        /// only reached after a Flush that was not cancelled.
        /// </summary>
        static void WriteStats()
        {
            FileUploaderLogger.Log.DebugFormat(
                "Read time: {0} ms reading",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerReadFile));

            FileUploaderLogger.Log.DebugFormat(
                "Hash time: {0} ms hashing",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerCalcHash));

            FileUploaderLogger.Log.DebugFormat(
                "Compress time: {0} ms compressing",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerCompress));

            FileUploaderLogger.Log.DebugFormat(
                "SetData time: {0} ms uploading",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerSetRevisionData));
        }
    }
}
