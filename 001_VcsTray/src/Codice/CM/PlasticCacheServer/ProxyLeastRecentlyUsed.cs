/*
 * Tracks cached revision segments as a least-recently-used index shared by many threads without a
 * global lock. Each entry is keyed by server, repository, revision and segment, and holds a fixed
 * size and a last-use time that only moves forward. The index also keeps a running byte total and
 * the latest use time of any entry. Use records hits, Free evicts the oldest entries to reach a
 * byte target, CombineContent merges a copy loaded from disk, and the remove methods drop entries.
 * A replacement removes the old entry first, re-checks its timestamp and puts it back if a newer
 * use slipped in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Codice.CM.Common;

namespace Codice.CM.PlasticCacheServer
{
    public class ProxyLeastRecentlyUsed
    {
        /// <summary>
        /// Equality and hashing come from KeyEqualityComparer, not from the struct's default.
        /// </summary>
        internal readonly struct Key
        {
            public readonly string Server;
            public readonly RepId RepId;
            public readonly long RevId;
            public readonly long Segment;

            internal Key(string server, RepId repId, long revId, long segment)
            {
                Server = server;
                RepId = repId;
                RevId = revId;
                Segment = segment;
            }
        }
        public class Entry
        {
            public string Server { get { return Key.Server; } }
            public RepId RepId { get { return Key.RepId; } }
            public long RevId { get { return Key.RevId; } }
            public long Segment { get { return Key.Segment; } }

            /// <summary>
            /// The size is fixed per entry, so a new size for the same key is stored as a new
            /// entry.
            /// </summary>
            internal readonly Key Key;
            internal readonly long SizeInBytes;

            long mLastUtcUseTicks;

            internal long LastUtcUseTicks
            {
                // Interlocked.Read keeps the 64-bit value from tearing in 32-bit processes.
                get { return Interlocked.Read(ref mLastUtcUseTicks); }
            }

            internal Entry(Key key, long lastUtcUsedTicks, long sizeInbytes)
            {
                Key = key;
                mLastUtcUseTicks = lastUtcUsedTicks;
                SizeInBytes = sizeInbytes;
            }

            /// <summary>
            /// Never moves the time backward; an older value is ignored.
            /// </summary>
            internal void Update(long lastUtcUsedTicks)
            {
                UpdateLastUtcUseTicksIfNewer(ref mLastUtcUseTicks, lastUtcUsedTicks);
            }
        }


        /// <summary>
        /// Starts at MinValue and moves forward on uses, merges and frees.
        /// AutoSaveStoreProxyLeastRecentlyUsed compares it with its last save time.
        /// </summary>
        public DateTime LastUtcUse { get
            {
                return new DateTime(Interlocked.Read(ref mLastUtcUseTicks), DateTimeKind.Utc);
            } }

        public void Use(
            string server,
            RepId repId,
            long revId,
            long segment,
            DateTime utcNow,
            long sizeInBytes)
        {
            Key key = new Key(
                server,
                repId,
                revId,
                segment);

            long utcNowTicks = utcNow.Ticks;

            // The index-wide time advances even when the entry itself is left unchanged below.
            UpdateLastUtcUseTicksIfNewer(ref mLastUtcUseTicks, utcNowTicks);

            Entry existingEntry;
            if (mData.TryGetValue(key, out existingEntry))
            {
                // When the size is the same, only the timestamp moves forward.
                if (existingEntry.SizeInBytes == sizeInBytes)
                {
                    existingEntry.Update(utcNowTicks);
                    return;
                }

                // if the size is different, we can try to update - hoping that the file is still there

                // avoid reverting back in time
                if (existingEntry.LastUtcUseTicks > utcNowTicks)
                    return;

                // Example: an entry of 100 bytes used at tick 10 and a Use of 120 bytes at tick
                // 20. The old entry is removed here and 100 is subtracted, then a new entry is
                // added with 120, for a net change of +20.
                if (mData.TryRemove(key, out existingEntry))
                {
                    // bail out if the existing entry was already updated
                    if (existingEntry.LastUtcUseTicks >= utcNowTicks)
                    {
                        // add the entry back
                        mData.TryAdd(existingEntry.Key, existingEntry);
                        return;
                    }

                    // update the total size in bytes
                    Interlocked.Add(ref mDataTotalBytes, -existingEntry.SizeInBytes);
                }
            }

            Entry newEntry = new Entry(
                key,
                utcNowTicks,
                sizeInBytes);

            // Another thread may have added the key after the removal above. In that case its
            // entry is kept, only its time is bumped, and its size is counted once.
            existingEntry = mData.GetOrAdd(key, newEntry);

            if (!object.ReferenceEquals(existingEntry, newEntry))
            {
                existingEntry.Update(utcNowTicks);
            }
            else
            {
                // We did add a new entry, we need to update the total size in bytes
                Interlocked.Add(ref mDataTotalBytes, existingEntry.SizeInBytes);
            }
        }

        public bool Contains(
            string server,
            RepId repId,
            long revId,
            long segment)
        {
            Key key = new Key(
               server,
               repId,
               revId,
               segment);

            return mData.ContainsKey(key);
        }

        public List<Entry> Free(long sizeInBytes)
        {
            if (sizeInBytes <= 0)
                return new List<Entry>(0);

            // The ticks are captured in the snapshot so that a later use of an entry can be
            // detected.
            var candidates = mData.Values
                .Select(e => new { Entry = e, Ticks = e.LastUtcUseTicks })
                .OrderBy(c => c.Ticks).ToList();

            // Taken before the loop. If anything is freed it becomes the index's last-use time, so
            // the next save notices the eviction.
            long utcNowTicks = DateTime.UtcNow.Ticks;
            long totalFreed = 0;
            var freed = new List<Entry>();

            foreach (var snapshot in candidates)
            {
                Entry candidate = snapshot.Entry;
                Entry removedEntry;

                if (!mData.TryRemove(candidate.Key, out removedEntry))
                {
                    // There is a race condition: someone removed the candidate between
                    // the creation of the candidate list and this loop iteration.
                    continue;
                }

                if (removedEntry.LastUtcUseTicks != snapshot.Ticks)
                {
                    // If it's different it means that someone used the file between
                    // the creation of the candidate list and the current iteration.
                    // Put it back in the cache data and don't free it
                    mData.TryAdd(removedEntry.Key, removedEntry);
                    continue;
                }

                freed.Add(candidate);
                totalFreed += candidate.SizeInBytes;

                // Example: asking for 150 bytes with oldest sizes 100, 80 and 50 removes the first
                // two, frees 180 and stops. If the request exceeds everything, every entry that
                // was not reused is removed.
                if (totalFreed >= sizeInBytes)
                    break;
            }

            if (freed.Count == 0)
                return freed;

            UpdateLastUtcUseTicksIfNewer(ref mLastUtcUseTicks, utcNowTicks);
            Interlocked.Add(ref mDataTotalBytes, -totalFreed);

            return freed;
        }

        /// <summary>
        /// Merges an index read from disk into this one and reports whether anything changed. Local
        /// entries last used before baseDate and absent from the disk copy are dropped; newer ones
        /// stay. Example with baseDate 10:00: local A, used at 09:00 and missing on disk, is
        /// removed. Local B, used at 10:30, stays. Disk C at 11:00, over local C at 10:45 of the
        /// same size, moves C to 11:00.
        /// </summary>
        public bool CombineContent(ProxyLeastRecentlyUsed diskLruContent, DateTime baseDate)
        {
            // The disk copy's latest use carries over, so the merged index is at least as recent
            // as the saved one.
            UpdateLastUtcUseTicksIfNewer(ref mLastUtcUseTicks, diskLruContent.LastUtcUse.Ticks);

            long totalSizeDiff = 0;
            bool lruContentChanged = false;
            long baseDateTicks = baseDate.Ticks;

            //remove entries that doesn't exist on the disk
            List<Entry> entriesToAnalyzeForRemove = mData.Values
                .Where(e => e.LastUtcUseTicks < baseDateTicks).ToList();
           
            foreach(Entry entry in entriesToAnalyzeForRemove)
            {
                // An entry still present on disk was not evicted elsewhere, so it stays.
                if (diskLruContent.mData.ContainsKey(entry.Key)) // check race condition
                    continue;

                Entry removedEntry;
                if (!mData.TryRemove(entry.Key, out removedEntry))
                    continue;

                // A use that arrived after the filter ran keeps the entry.
                if (removedEntry.LastUtcUseTicks > baseDateTicks) // check race
                {
                    mData.TryAdd(entry.Key, entry); // return to the old value
                    continue;
                }

                lruContentChanged = true;
                totalSizeDiff -= entry.SizeInBytes;
            }

            //update entries that changed and add missing entries
            foreach (Entry entry in diskLruContent.mData.Values)
            {
                Entry currentEntry;
                if (mData.TryGetValue(entry.Key, out currentEntry))
                {
                    // The local copy is as new or newer, so the disk data adds nothing.
                    if (currentEntry.LastUtcUseTicks >= entry.LastUtcUseTicks)
                        continue;

                    if (currentEntry.SizeInBytes == entry.SizeInBytes)
                    {
                        currentEntry.Update(entry.LastUtcUseTicks);
                        lruContentChanged = true;
                        continue;
                    }

                    //remove the current values
                    if (!mData.TryRemove(entry.Key, out currentEntry))
                        continue;

                    // the value was changed and later available again - put it again  
                    if (currentEntry.LastUtcUseTicks >= entry.LastUtcUseTicks)
                    { 
                        mData.TryAdd(currentEntry.Key, currentEntry);
                        continue;
                    }

                    // The old entry is gone, so its size leaves the total and the disk entry is
                    // added below.
                    totalSizeDiff -= currentEntry.SizeInBytes;
                }

                // The disk entry object itself is inserted. If another thread added the key first,
                // that entry wins and nothing is counted.
                currentEntry = mData.GetOrAdd(entry.Key, entry);
                if (!object.ReferenceEquals(currentEntry, entry))
                    continue;

                lruContentChanged = true;
                totalSizeDiff += entry.SizeInBytes;
            };

            // Size changes are summed locally and applied in one atomic add.
            if (totalSizeDiff != 0)
                Interlocked.Add(ref mDataTotalBytes, totalSizeDiff);

            return lruContentChanged;
        }

        internal void Remove(
            string server,
            RepId repId,
            long revId,
            long segment)
        {
            Entry removedEntry;

            // Keys that are not present are ignored, and the total is left alone.
            if (!mData.TryRemove(
                    new Key(
                        server,
                        repId,
                        revId,
                        segment),
                    out removedEntry))
                return;

            Interlocked.Add(ref mDataTotalBytes, -removedEntry.SizeInBytes);
        }

        internal void RemoveRevEntries(
            string server,
            RepId repId,
            HashSet<long> revIds)
        {
            // Scans every key, so all segments of the listed revisions on that server and
            // repository are collected.
            List<Key> keysToRemove = mData.Keys.Where(
                k => k.RepId.Equals(repId) &&
                revIds.Contains(k.RevId) &&
                k.Server.Equals(server)).ToList();

            if (keysToRemove.Count == 0)
                return;

            long totalFreed = 0;

            foreach (Key key in keysToRemove)
            {
                if (!mData.TryRemove(key, out Entry removedEntry))
                {
                    // There is a race condition: someone removed the entry between
                    // the creation of the candidate list and this loop iteration.
                    continue;
                }

                totalFreed += removedEntry.SizeInBytes;
            }

            if (totalFreed == 0)
                return;

            Interlocked.Add(ref mDataTotalBytes, -totalFreed);
        }

        public List<Entry> GetEntries()
        {
            lock (mData)
            {
                // Returns a copy ordered oldest first, the same order in which Free evicts.
                return mData.Values.OrderBy(e => e.LastUtcUseTicks).ToList();
            }
        }

        public long GetTotalSizeInBytes()
        {
            lock(mData)
            {
                return mDataTotalBytes;
            }
        }

        /// <summary>
        /// A compare-and-swap loop that only raises the value. Example: the stored value is 50 and
        /// the new one is 55, but another thread stores 60 in between. The swap fails and returns
        /// 60, 55 is not greater, and 60 stays.
        /// </summary>
        static void UpdateLastUtcUseTicksIfNewer(ref long lastUtcTicks, long newLastUtcUseTicks)
        {
            long lastUtcUseTicksRead = Interlocked.Read(ref lastUtcTicks);

            while (newLastUtcUseTicks > lastUtcUseTicksRead)
            {
                long initialValue = Interlocked.CompareExchange(
                    ref lastUtcTicks,
                    newLastUtcUseTicks,
                    lastUtcUseTicksRead);

                if (initialValue == lastUtcUseTicksRead)
                    break;

                lastUtcUseTicksRead = initialValue;
            }
        }

        /// <summary>
        /// Holds one entry per key. Membership changes go through TryRemove, TryAdd and GetOrAdd,
        /// so concurrent callers take no lock for them.
        /// </summary>
        readonly ConcurrentDictionary<Key, Entry> mData =
            new ConcurrentDictionary<Key, Entry>(new KeyEqualityComparer());
        /// <summary>
        /// Running sum of entry sizes, changed only with Interlocked.Add alongside each successful
        /// add or remove.
        /// </summary>
        long mDataTotalBytes = 0;
        /// <summary>
        /// MinValue.Ticks is 0, so any use dated after year 1 counts as newer.
        /// </summary>
        long mLastUtcUseTicks = DateTime.MinValue.Ticks;

        class KeyEqualityComparer : IEqualityComparer<Key>
        {
            bool IEqualityComparer<Key>.Equals(Key x, Key y)
            {
                // The cheap numeric fields are compared before the server string.
                if (x.RevId != y.RevId)
                    return false;

                if (x.Segment != y.Segment)
                    return false;

                if(!x.RepId.Equals(y.RepId))
                    return false;

                return x.Server.Equals(y.Server);
            }

            int IEqualityComparer<Key>.GetHashCode(Key obj)
            {
                int result = obj.RevId.GetHashCode();
                // (result << 5) + result is result * 33, mixed in with xor. Overflow just wraps in
                // the default unchecked context.
                result = ((result << 5) + result) ^ obj.Segment.GetHashCode();
                result = ((result << 5) + result) ^ obj.RepId.GetHashCode();
                return ((result << 5) + result) ^ obj.Server.GetHashCode();
            }
        }
    }
}
