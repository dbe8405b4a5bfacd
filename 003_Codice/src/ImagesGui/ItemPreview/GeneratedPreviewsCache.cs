/*
 * Stores finished previews by descriptor, guarded by a lock on the dictionary itself. Retrieval is
 * take-once: a hit removes the entry. Keys match through PreviewDescriptor equality, so
 * descriptors with the same hash share one entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace ImagesGui.ItemPreview
{
    public class GeneratedPreviewsCache<T>
    {
        public void AddGeneratedPreview(Descriptors.PreviewDescriptor descriptor, Preview<T> preview)
        {
            lock (mGeneratedPreviews)
            {
                // The indexer replaces any preview already stored for an equal descriptor.
                mGeneratedPreviews[descriptor] = preview;
            }
        }

        public bool HasPreview(Descriptors.PreviewDescriptor descriptor)
        {
            if (descriptor == null)
                return false;

            lock (mGeneratedPreviews)
            {
                return mGeneratedPreviews.ContainsKey(descriptor);
            }
        }

        public List<Preview<T>> GetGeneratedPreviews()
        {
            lock (mGeneratedPreviews)
            {
                // Returns a copy, so the caller can iterate it outside the lock.
                return mGeneratedPreviews.Values.ToList();
            }
        }

        public Preview<T> GetGeneratedPreview(Descriptors.PreviewDescriptor descriptor)
        {
            if (descriptor == null)
                return null;

            lock (mGeneratedPreviews)
            {
                Preview<T> preview = null;
                mGeneratedPreviews.TryGetValue(descriptor, out preview);
                // A stored null preview is treated the same as a missing one.
                if (preview == null)
                {
                    // A miss discards every stored preview, including those for other descriptors.
                    mGeneratedPreviews.Clear();
                    return null;
                }

                mGeneratedPreviews.Remove(descriptor);
                return preview;
            }
        }

        Dictionary<Descriptors.PreviewDescriptor, Preview<T>> mGeneratedPreviews = new Dictionary<Descriptors.PreviewDescriptor, Preview<T>>();
    }
}
