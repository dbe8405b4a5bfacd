/*
 * Thread-safe registry of download queues, keyed by server and RepId, that also remembers
 * repositories whose queue could not be built. A lookup returns a cached queue, rethrows the
 * stored build failure, or returns false so the caller can build one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Download
{
    public class DownloadQueuesCache
    {
        readonly ConcurrentDictionary<RepositoryKey, DownloadQueue> mQueues = new ConcurrentDictionary<RepositoryKey, DownloadQueue>(
            RepositoryKeyComparer.Default);
        readonly ConcurrentDictionary<RepositoryKey, Exception> mNotAvailableQueues = new ConcurrentDictionary<RepositoryKey, Exception>(
            RepositoryKeyComparer.Default);

        /// <summary>
        /// Successful queues are checked first. A recorded failure is thrown again on every later
        /// lookup for that key instead of retrying.
        /// </summary>
        internal bool TryGetQueue(string server, RepId repId, out DownloadQueue queue)
        {
            RepositoryKey key = new RepositoryKey(server, repId);

            if (mQueues.TryGetValue(key, out queue))
                return true;

            if (mNotAvailableQueues.TryGetValue(key, out Exception ex))
                throw ex;

            return false;
        }

        /// <summary>
        /// First add wins; if the key is already present it returns false and keeps the existing
        /// queue.
        /// </summary>
        internal bool TryAddQueue(string server, RepId repId, DownloadQueue queue)
        {
            return mQueues.TryAdd(new RepositoryKey(server, repId), queue);
        }

        internal bool TryAddNotAvailableQueue(string server, RepId repId, Exception error)
        {
            return mNotAvailableQueues.TryAdd(new RepositoryKey(server, repId), error);
        }

        /// <summary>
        /// Returns a snapshot copy, so callers can iterate while other threads add queues.
        /// </summary>
        internal List<DownloadQueue> GetAvailableQueuesCopy()
        {
            return new List<DownloadQueue>(mQueues.Values);
        }
    }
}
