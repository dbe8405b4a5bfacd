/*
 * Holds the error and cancellation state shared by the reader, hasher, compressor and uploader
 * threads of one upload, and stops the whole pipeline by disabling its four queues. Workers call
 * IsCancelled before each item and SetError when they fail. The first recorded error wins, and
 * from then on every IsCancelled call returns true.
 */
using System;

namespace Codice.Client.BaseCommands.Upload
{
    internal class FileUploadProgress
    {
        internal FileUploadProgress(
            UploadReaderQueue pendingToReadFiles,
            FragmentQueue readFragments,
            FragmentQueue hashedFragments,
            FragmentQueue compressedFragments,
            ICancellableOperation operationCancel)
        {
            mPendingToReadFiles = pendingToReadFiles;
            mReadFragments = readFragments;
            mHashedFragments = hashedFragments;
            mCompressedFragments = compressedFragments;
            mOperationCancel = operationCancel;
        }

        /// <summary>
        /// Returns true if an error was recorded or the external operation reports cancellation. In
        /// the second case it also disables the queues, so blocked workers wake up and leave their
        /// loops.
        /// </summary>
        internal bool IsCancelled()
        {
            lock (mErrorLock)
            {
                if (mError != null)
                    return true;
            }

            if (mOperationCancel == null)
                return false;

            if (!mOperationCancel.IsCancelled())
                return false;

            Cancel();

            return true;
        }

        internal bool HasFailed()
        {
            lock (mErrorLock)
            {
                return mError != null;
            }
        }

        internal Exception GetException()
        {
            lock (mErrorLock)
            {
                return mError;
            }
        }

        /// <summary>
        /// Only the first exception is kept; later calls return without disabling the queues again.
        /// Cancel runs outside the lock.
        /// </summary>
        internal void SetError(Exception ex)
        {
            lock (mErrorLock)
            {
                if (mError != null)
                    return;

                mError = ex;
            }

            Cancel();
        }

        internal void Cancel()
        {
            mPendingToReadFiles.Disable();
            mReadFragments.Disable();
            mHashedFragments.Disable();
            mCompressedFragments.Disable();
        }

        Exception mError;
        object mErrorLock = new object();

        readonly UploadReaderQueue mPendingToReadFiles;
        readonly FragmentQueue mReadFragments;
        readonly FragmentQueue mHashedFragments;
        readonly FragmentQueue mCompressedFragments;
        readonly ICancellableOperation mOperationCancel;
    }
}
