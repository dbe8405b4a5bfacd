/*
 * Collects the per-file hashes produced by the hasher thread and returns them in the order files
 * were registered, whatever order the hashes arrive in. All members lock one object, so readers,
 * the hasher and the caller can share an instance.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Upload
{
    public class UploadedFilesHashes
    {
        internal void AddFileToUpload(long revId)
        {
            lock (mSyncLock)
            {
                mUploadedFilesOnOrder.Add(revId);
            }
        }

        internal void AddHashForFile(long revId, HashInfo hash)
        {
            lock (mSyncLock)
            {
                // A later hash for the same revision id replaces the earlier one.
                mHashByFile[revId] = hash;
            }
        }

        internal List<HashInfo> GetOrderedHashes()
        {
            lock (mSyncLock)
            {
                List<HashInfo> hashesResult = new List<HashInfo>(mUploadedFilesOnOrder.Count);
                foreach (long revId in mUploadedFilesOnOrder)
                {
                    HashInfo hash;
                    // Throws if any registered file has no hash yet, so calling this before every
                    // file has been hashed fails. A revision id registered twice appears twice in
                    // the result.
                    if (!mHashByFile.TryGetValue(revId, out hash))
                    {
                        throw new NotSupportedException(
                            string.Format("Hash for {0} not found", revId));
                    }

                    hashesResult.Add(hash);
                }

                return hashesResult;
            }
        }

        internal void Clear()
        {
            lock (mSyncLock)
            {
                mUploadedFilesOnOrder.Clear();
                mHashByFile.Clear();
            }
        }

        readonly List<long> mUploadedFilesOnOrder = new List<long>();
        readonly Dictionary<long, HashInfo> mHashByFile = new Dictionary<long, HashInfo>();
        readonly object mSyncLock = new object();
    }
}
