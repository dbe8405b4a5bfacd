/*
 * Holds the process-wide set of descriptors whose previews are in progress, reached through Get.
 * Writers take an exclusive lock and readers a shared one, both waiting without timeout (-1). Keys
 * use PreviewDescriptor equality, so two descriptors with the same hash count as one running
 * preview.
 */
using System.Collections.Generic;
using System.Threading;

using ImagesGui.ItemPreview.Descriptors;

namespace ImagesGui.ItemPreview
{
    public class RunningPreviewTable
    {
        public static RunningPreviewTable Get()
        {
            if (mInstance == null)
            {
                mInstance = new RunningPreviewTable();
            }
            return mInstance;
        }

        public void AddRunningPreview(PreviewDescriptor descriptor)
        {
            mLock.AcquireWriterLock(-1);

            try
            {
                // Dictionary.Add throws ArgumentException when an equal descriptor is already
                // present. The finally block still releases the lock.
                mRunningPreviews.Add(descriptor, null);
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        public void RemoveRunningPreview(PreviewDescriptor descriptor)
        {
            mLock.AcquireWriterLock(-1);

            try
            {
                // Removing a descriptor that is not present does nothing.
                mRunningPreviews.Remove(descriptor);
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        public bool IsRunning(PreviewDescriptor descriptor)
        {
            mLock.AcquireReaderLock(-1);

            try
            {
                return mRunningPreviews.ContainsKey(descriptor);
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        static RunningPreviewTable mInstance;

        /// <summary>
        /// Used as a set: the values are always null.
        /// </summary>
        Dictionary<PreviewDescriptor, object> mRunningPreviews = new Dictionary<PreviewDescriptor, object>();
        System.Threading.ReaderWriterLock mLock = new System.Threading.ReaderWriterLock();
    }
}
