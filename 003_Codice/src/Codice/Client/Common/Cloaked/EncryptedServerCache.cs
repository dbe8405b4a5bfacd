/*
 * Thread-safe set of server names flagged as needing encryption, compared case-insensitively, with
 * every read and write done under one lock.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.Common.Cloaked
{
    internal class EncryptedServerCache
    {
        internal bool IsEncryptedServer(string server)
        {
            lock (mSyncLock)
            {
                return mCache.Contains(server);
            }
        }

        /// <summary>
        /// Adding a server that is already present leaves the set unchanged.
        /// </summary>
        internal void SetEncryptedServer(string server)
        {
            lock (mSyncLock)
            {
                mCache.Add(server);
            }
        }

        object mSyncLock = new object();
        HashSet<string> mCache = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
    }
}
