/*
 * Collects item accesses from concurrent callers and hands them out grouped by repository.
 * RecordAccess pushes each access onto a lock-free queue and raises the stored latest access time
 * with a compare-and-swap loop. DrainRecords empties the queue into one collection per server and
 * repository id, and both can run while other threads keep recording.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

using Codice.Client.Common;
using Codice.CM.Common;

namespace VcsTray.Vfs.Writable
{
    public class RecordItemAccess
    {
        /// <summary>
        /// Lock-free queue shared by all recording threads; only DrainRecords removes entries.
        /// </summary>
        readonly ConcurrentQueue<ItemAccess> mAccesses =
            new ConcurrentQueue<ItemAccess>();

        internal RecordItemAccess(Guid vfsId)
        {
            VfsId = vfsId;
        }

        internal void RecordAccess(
            string server,
            RepId repId,
            long itemId,
            DateTime utcAccessTime)
        {
            UpdateDateIfNewer(ref mLastRecordAccessUtcTicks, utcAccessTime.Ticks);

            mAccesses.Enqueue(
                new ItemAccess(server, repId, itemId, utcAccessTime));
        }

        internal DateTime GetLastRecordAccess()
        {
            // Interlocked.Read returns the whole 64-bit value even in a 32-bit process. Before any
            // access the ticks are 0, which gives DateTime.MinValue.
            return new DateTime(Interlocked.Read(ref mLastRecordAccessUtcTicks));
        }

        internal List<ItemAccessCollection> DrainRecords()
        {
            Dictionary<RepositoryKey, ItemAccessCollection>
                itemAccessCollectionsByRepository =
                new Dictionary<RepositoryKey, ItemAccessCollection>(
                    RepositoryKeyComparer.Default);

            // Dequeues until the queue reports empty; accesses enqueued after that point stay for
            // the next drain. Within one repository, accesses keep their queue order.
            while (true)
            {
                ItemAccess itemAccess;

                if (!mAccesses.TryDequeue(out itemAccess))
                {
                    break;
                }

                // Accesses are grouped by server and repository id through RepositoryKeyComparer.
                RepositoryKey repKey = new RepositoryKey(
                    itemAccess.Server, itemAccess.RepId);

                ItemAccessCollection itemAccessCollection;

                if (!itemAccessCollectionsByRepository.TryGetValue(
                    repKey, out itemAccessCollection))
                {
                    itemAccessCollection = new ItemAccessCollection(
                        itemAccess.Server, itemAccess.RepId);

                    itemAccessCollectionsByRepository.Add(
                        repKey, itemAccessCollection);
                }

                itemAccessCollection.Add(itemAccess);
            }

            // An empty queue yields an empty list.
            return new List<ItemAccessCollection>(
                itemAccessCollectionsByRepository.Values);
        }

        /// <summary>
        /// Raises storedUtcTicks to newAccessUtcTicks only when the new value is larger, without a
        /// lock. CompareExchange returns the value it found; when that equals the expected one, the
        /// swap took place. Otherwise another thread changed it, and the loop retries with that
        /// value. Example: stored 100, new 150, and another thread sets 200 first; the exchange
        /// returns 200, the check 150 &gt; 200 fails, and 200 stays.
        /// </summary>
        static void UpdateDateIfNewer(
            ref long storedUtcTicks,
            long newAccessUtcTicks)
        {
            long oldestUtcTicks = Interlocked.Read(ref storedUtcTicks);

            while (newAccessUtcTicks > oldestUtcTicks)
            {
                long newestUtcTicks = Interlocked.CompareExchange(
                    ref storedUtcTicks, newAccessUtcTicks, oldestUtcTicks);

                if (newestUtcTicks == oldestUtcTicks)
                {
                    return;
                }

                oldestUtcTicks = newestUtcTicks;
            }
        }

        /// <summary>
        /// Immutable record of one access to one item.
        /// </summary>
        internal readonly struct ItemAccess
        {
            internal readonly string Server;
            internal readonly RepId RepId;
            internal readonly long ItemId;
            internal readonly DateTime AccessTime;

            internal ItemAccess(
                string server,
                RepId repId,
                long itemId,
                DateTime readAccessTime)
            {
                Server = server;
                RepId = repId;
                ItemId = itemId;
                AccessTime = readAccessTime;
            }
        }

        /// <summary>
        /// All drained accesses that share one server and repository id.
        /// </summary>
        internal class ItemAccessCollection
        {
            internal readonly string Server;
            internal readonly RepId RepId;

            readonly List<ItemAccess> mAccesses;

            internal ItemAccessCollection(string server, RepId repId)
            {
                Server = server;
                RepId = repId;

                mAccesses = new List<ItemAccess>();
            }

            internal void Add(ItemAccess itemAccess)
            {
                mAccesses.Add(itemAccess);
            }

            internal List<ItemAccess> GetItemAccessRecords()
            {
                // Returns the backing list itself, so changes made by the caller show up in this
                // collection.
                return mAccesses;
            }
        }

        public readonly Guid VfsId;

        /// <summary>
        /// Latest recorded access time as UTC ticks, read and written only through Interlocked
        /// calls.
        /// </summary>
        long mLastRecordAccessUtcTicks;
    }
}
