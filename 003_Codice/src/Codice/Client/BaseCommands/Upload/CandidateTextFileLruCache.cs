/*
 * Caches diff comparables by path up to a total Size, and evicts the least recently used first. A
 * doubly linked list runs from mLastUsed, the newest entry, through Next to mLeastRecentlyUsed,
 * while mIndex finds entries by path. Items larger than the per-item limit are never stored.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Client.Differences;

namespace Codice.Client.BaseCommands.Upload
{
    public class CandidateTextFileLruCache
    {
        public CandidateTextFileLruCache(int maxAllowedItemSize, int maxTotalCachedSize)
        {
            // The check keeps any single item able to fit within the total.
            if (maxAllowedItemSize > maxTotalCachedSize)
            {
                throw new NotSupportedException(
                    string.Format("The total size {0} cannot be smaller that "
                        + "the biggest allowed item size {1}",
                        maxTotalCachedSize, maxAllowedItemSize));
            }

            mMaxAllowedItemSize = maxAllowedItemSize;
            mMaxTotalCachedSize = maxTotalCachedSize;
        }

        public bool TryGetTextFile(string path, out IFileDiffComparable file)
        {
            CacheEntry entry;
            if (!mIndex.TryGetValue(path, out entry))
            {
                file = null;
                return false;
            }

            MoveToLastUsed(entry);

            file = entry.File;
            return true;
        }

        public void SetTextFile(string path, IFileDiffComparable file)
        {
            // Never cache more than the biggest allowed item size
            if (file.Size > mMaxAllowedItemSize)
                return;

            // The new size is added first; for an existing path the old size is then taken off.
            // For example, with a limit of 10, holding 8, replacing a size-3 entry with size 5
            // gives 8 + 5 - 3 = 10, so nothing is evicted.
            mCurrentCachedSize += file.Size;

            CacheEntry entry;
            if (mIndex.TryGetValue(path, out entry))
            {
                // Update because it's already cached
                mCurrentCachedSize -= entry.File.Size;
                entry.File = file;
                MoveToLastUsed(entry);

                if (mCurrentCachedSize > mMaxTotalCachedSize)
                    ReduceCacheSize();

                return;
            }

            // Try to reuse to reduce allocations
            if (mCurrentCachedSize > mMaxTotalCachedSize)
            {
                entry = mLeastRecentlyUsed;
                ReduceCacheSize();
                entry.Previous = null;
                entry.Next = null;
            }
            else
                entry = new CacheEntry();

            entry.Path = path;
            entry.File = file;

            mIndex.Add(path, entry);

            MoveToLastUsed(entry);

            // The first entry becomes both ends of the list.
            if (mLeastRecentlyUsed != null)
                return;

            mLeastRecentlyUsed = mLastUsed;
        }

        /// <summary>
        /// Drops entries from the least recently used end until the total fits. Each removal also
        /// removes the path from mIndex.
        /// </summary>
        void ReduceCacheSize()
        {
            while (mCurrentCachedSize > mMaxTotalCachedSize)
            {
                mCurrentCachedSize -= mLeastRecentlyUsed.File.Size;
                mIndex.Remove(mLeastRecentlyUsed.Path);
                mLeastRecentlyUsed = mLeastRecentlyUsed.Previous;
                mLeastRecentlyUsed.Next = null;
            }
        }

        /// <summary>
        /// Unlinks the entry from its neighbours and puts it at the front. If it was the tail, its
        /// former previous neighbour becomes the new tail.
        /// </summary>
        void MoveToLastUsed(CacheEntry entry)
        {
            // The most used already
            if (entry == mLastUsed)
                return;

            CacheEntry next = entry.Next;
            CacheEntry previous = entry.Previous;

            if (next != null)
                next.Previous = entry.Previous;

            if (previous != null)
                previous.Next = entry.Next;

            entry.Previous = null;
            entry.Next = mLastUsed;

            if (mLastUsed != null)
                mLastUsed.Previous = entry;

            mLastUsed = entry;

            if (mLeastRecentlyUsed != entry)
                return;

            mLeastRecentlyUsed = previous;
        }

        int mMaxAllowedItemSize;
        int mMaxTotalCachedSize;

        /// <summary>
        /// The sum of File.Size over all cached entries, in the same units as the limits.
        /// </summary>
        int mCurrentCachedSize = 0;

        CacheEntry mLeastRecentlyUsed;
        CacheEntry mLastUsed;

        Dictionary<string, CacheEntry> mIndex =
            new Dictionary<string, CacheEntry>();

        class CacheEntry
        {
            internal CacheEntry Previous;
            internal CacheEntry Next;
            internal IFileDiffComparable File;
            internal string Path;
        }
    }
}
