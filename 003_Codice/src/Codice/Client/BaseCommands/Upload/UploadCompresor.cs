/*
 * Runs a configured number of thread-pool workers that take hashed fragments and compress each
 * fragment's data with its requested compression type. They encrypt the data when an encryptor is
 * present and pass the fragment to the queue read by the uploaders. Both steps work through the
 * shared buffer pool, so a fragment's Data and Length are replaced after each one. Compression
 * runs before encryption, and the encryption flag is OR-ed into CompressionType, so the fragment
 * records both.
 */
using System;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Encryption;
using Codice.Client.Common;
using Codice.Client.Common.Encryption;
using Codice.Utils.Buffers;

namespace Codice.Client.BaseCommands.Upload
{
    internal class UploadCompresor
    {
        internal static UploadCompresor Build(
            RepositoryInfo repInfo,
            bool bIsEncryptionNeeded,
            FragmentQueue hashedFragments,
            FragmentQueue compressedFragments,
            FileUploadProgress progress)
        {
            // The same count sizes the barrier, so WaitForFinish waits for every queued worker.
            int numberOfAllowedCompressors = ClientConfig.Get().GetUploadCompressionSize();

            FileUploaderLogger.Log.InfoFormat("Using {0} upload compressors", numberOfAllowedCompressors);

            UploadCompresor compressors = new UploadCompresor(
                new RunningThreadsBarrier(numberOfAllowedCompressors),
                GetEncryptor(repInfo.Server, bIsEncryptionNeeded),
                hashedFragments, compressedFragments,
                progress);

            for (int i = 0; i < numberOfAllowedCompressors; i++)
                ThreadPool.QueueUserWorkItem(compressors.FileCompressorThread);

            return compressors;
        }

        internal void WaitForFinish()
        {
            mCompressorsBarrier.WaitForThreadsFinish();
        }

        static AesEncryptionService GetEncryptor(string server, bool bIsEncryptionNeeded)
        {
            return ClientEncryptionServiceProvider.GetEncryptionService(
                server,
                bIsEncryptionNeeded,
                CmConnection.Get().GetBuildPlasticServer());
        }

        private UploadCompresor(
            RunningThreadsBarrier compressorBarrier,
            AesEncryptionService encryptor,
            FragmentQueue hashedFragments,
            FragmentQueue compressedFragments,
            FileUploadProgress progress)
        {
            mCompressorsBarrier = compressorBarrier;
            mEncryptor = encryptor;
            mHashedFragments = hashedFragments;
            mCompressedFragments = compressedFragments;
            mProgress = progress;
        }

        private void FileCompressorThread(object state)
        {
            UploadFragment fragment = null;
            try
            {
                while ((fragment = mHashedFragments.Dequeue()) != null)
                {
                    // A dequeued fragment that will not be processed gives its buffer back to the
                    // pool before the worker stops.
                    if (mProgress.IsCancelled())
                    {
                        if (fragment != null)
                        {
                            FlexibleBufferPool.Shared.ReturnBuffer(fragment.DataInfo.Data);
                            fragment.DataInfo.Data = null;
                        }
                        break;
                    }

                    int updateTimerTimeStamp = Environment.TickCount;
                    CompressRevisionData(fragment.DataInfo);
                    StatTimer.UpdateTimer(
                        StatTimer.KnownTimers.timerCompress,
                        updateTimerTimeStamp);

                    EncryptRevisionData(fragment.DataInfo, mEncryptor);

                    mCompressedFragments.Enqueue(fragment);
                }
            }
            catch (Exception ex)
            {
                // The fragment being processed when the error occurred returns its buffer.
                // SetError then stops the other stages.
                if (fragment != null)
                {
                    FlexibleBufferPool.Shared.ReturnBuffer(fragment.DataInfo.Data);
                    fragment.DataInfo.Data = null;
                }
                FileUploaderLogger.Log.ErrorFormat("Error compressing segments: {0}. {1}", ex.Message, ex.StackTrace);
                mProgress.SetError(ex);
            }
            finally
            {
                mCompressorsBarrier.AddFinishedThread();
                CmCallContext.Current.Clean();
            }
        }

        /// <summary>
        /// When TryCompressUsingBufferPool reports failure, CompressionType is set to None. Data
        /// and Length are taken from the ref arguments either way.
        /// </summary>
        private static void CompressRevisionData(
            ObjectDataInfoWithSize data)
        {
            byte[] bytes = data.Data;
            int length = data.Length;

            if (!Compression.TryCompressUsingBufferPool(
                data.CompressionType,
                ref bytes,
                ref length,
                FlexibleBufferPool.Shared))
            {
                data.CompressionType = EnumCompressionType.None;
            }
            data.Data = bytes;
            data.Length = length;
        }

        static void EncryptRevisionData(
            ObjectDataInfoWithSize data,
            AesEncryptionService encryptor)
        {
            // A null encryptor means this upload is not encrypted, and the fragment passes through
            // unchanged.
            if (encryptor == null)
                return;

            byte[] bytes = data.Data;
            int length = data.Length;

            EncryptData.EncryptUsingBufferPool(
                ref bytes,
                ref length,
                encryptor,
                FlexibleBufferPool.Shared);

            // Adds the encryptor's type to the compression flags rather than replacing them, so a
            // fragment can be both compressed and encrypted.
            data.CompressionType |= encryptor.EncryptionType;
            data.Data = bytes;
            data.Length = length;
        }

        RunningThreadsBarrier mCompressorsBarrier;
        AesEncryptionService mEncryptor;

        FragmentQueue mHashedFragments;
        FragmentQueue mCompressedFragments;
        FileUploadProgress mProgress;
    }
}
