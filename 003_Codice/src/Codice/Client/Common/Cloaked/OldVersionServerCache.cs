/*
 * Remembers for a limited time which servers lack the cloaked-tree method. Entries are keyed
 * case-insensitively by server name, guarded by one lock, and store the Environment.TickCount
 * value at which they expire.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.Common.Cloaked
{
    internal class OldVersionServerCache
    {
        /// <summary>
        /// Expired entries are removed on lookup. Example: a server set at tick 1000 reads as old
        /// until tick 1801000 and is then dropped.
        /// </summary>
        internal bool IsOldVersionServer(string server)
        {
            lock (mSyncLock)
            {
                int invalidTime;
                if (!mCache.TryGetValue(server, out invalidTime))
                    return false;

                if (invalidTime > Environment.TickCount)
                    return true;

                mCache.Remove(server);
                return false;
            }
        }

        internal void SetOldVersionServer(string server)
        {
            lock (mSyncLock)
            {
                mCache[server] = Environment.TickCount + INVALID_TIME;
            }
        }

        /// <summary>
        /// In milliseconds, like Environment.TickCount, so 1800000 is thirty minutes.
        /// </summary>
        const int INVALID_TIME = 1800000;
        object mSyncLock = new object();
        Dictionary<string, int> mCache = new Dictionary<string, int>(
            StringComparer.OrdinalIgnoreCase);
    }
}
