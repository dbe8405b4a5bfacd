/*
 * Maps Git SHA strings to revision ids and back using two paged disk stores under one folder, a
 * SHA index and an id index, each split into 5000 pages. Lookups that miss are remembered in two
 * negative caches so repeated misses skip the disk. Saving a mapping removes its entries from
 * them, and FlushCaches clears them along with writing both stores.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class GitRevisionStorage
    {
        public static GitRevisionStorage Build(string storagePath)
        {
            BytesIdStorage newShaIdStorage = new BytesIdStorage(
                Path.Combine(storagePath, SHA_INDEX),
                DEFAULT_NUMBER_OF_SHA_INDEX_PAGES);

            IntBytesStorage newIdShaStorage = new IntBytesStorage(
                Path.Combine(storagePath, ID_INDEX),
                DEFAULT_NUMBER_OF_ID_INDEX_PAGES);

            return new GitRevisionStorage(newShaIdStorage, newIdShaStorage);
        }

        public void FlushCaches()
        {
            mShaIdStorage.FlushCaches();
            mIdShaStorage.FlushCaches();
            mMissingRevsIds.Clear();
            mMissingShas.Clear();
        }

        public void SaveRevisionMapping(long revId, string sha)
        {
            // Drop any remembered miss first, or later lookups would keep answering "not found"
            // for this mapping.
            mMissingRevsIds.Remove(revId);
            mMissingShas.Remove(sha);

            byte[] bytes = ShaConverter.GetBytes(sha);
            // The id-to-SHA side is always overwritten, while the SHA-to-id side keeps the first
            // id stored for a SHA.
            mIdShaStorage.Set((int)revId, bytes);

            if (mShaIdStorage.Contains(bytes))
                return;

            mShaIdStorage.Set(bytes, (int)revId);
        }

        internal string GetForeignRevision(long id)
        {
            if (mMissingRevsIds.ContainsKey(id))
                return ForeignRevision.NO_REVISION;

            byte[] sha;
            if (!mIdShaStorage.Get((int)id, out sha))
            {
                mMissingRevsIds.Add(id, null);
                return ForeignRevision.NO_REVISION;
            }

            return ShaConverter.GetSha(sha);
        }

        internal long GetRevisionId(string sha)
        {
            if (mMissingShas.ContainsKey(sha))
                return -1;

            // One buffer serves every lookup; this works because Get and LoadPage only read the
            // key and keep no reference to it.
            ShaConverter.GetBytes(sha, mConversionBuffer);

            int revisionId;
            if (!mShaIdStorage.Get(mConversionBuffer, out revisionId))
            {
                mMissingShas.Add(sha, null);
                return -1;
            }

            return revisionId;
        }

        internal bool NeedToFlushCaches()
        {
            if (mIdShaStorage == null)
                return false;

            // Only the id index size is checked; more than 2,000,000 cached entries asks the
            // caller to flush.
            return mIdShaStorage.CacheCount > MAX_LOADED_MAPPINGS;
        }

        readonly byte[] mConversionBuffer = new byte[ShaConverter.RAW_SIZE];

        readonly Dictionary<long, object> mMissingRevsIds = new Dictionary<long, object>();
        readonly Dictionary<string, object> mMissingShas = new Dictionary<string, object>();

        private GitRevisionStorage(
            BytesIdStorage shaIdStorage,
            IntBytesStorage idShaStorage)
        {
            mShaIdStorage = shaIdStorage;
            mIdShaStorage = idShaStorage;
        }

        readonly BytesIdStorage mShaIdStorage;

        readonly IntBytesStorage mIdShaStorage;
        const string ID_INDEX = "id-index";

        const string SHA_INDEX = "sha-index";

        const int MAX_LOADED_MAPPINGS = 2000000;

        const int DEFAULT_NUMBER_OF_SHA_INDEX_PAGES = 5000;
        const int DEFAULT_NUMBER_OF_ID_INDEX_PAGES = 5000;
    }
}
