/*
 * Indexes download entries by the revision id they will fetch, separating ids wanted by one entry
 * from ids shared by several. Build puts the first entry for each id in the unique map and later
 * ones in the duplicate map. It then moves each shared id's first entry over as well, so every id
 * ends up in exactly one of the two maps.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Download
{
    internal class DownloadFileInfoFinder
    {
        /// <summary>
        /// Reads RevIdToDownload at build time, so entries redirected afterwards are not
        /// re-indexed.
        /// </summary>
        internal static DownloadFileInfoFinder Build(IList<DownloadFileInfo> infos)
        {
            DownloadFileInfoFinder result = new DownloadFileInfoFinder();
            result.InitializeInfoCache(infos);
            return result;
        }

        /// <summary>
        /// Returns false for any id shared by more than one entry; those are found through
        /// TryGetDuplicatedFileInfos instead.
        /// </summary>
        internal bool TryGetUniqueFileInfo(long revId, out DownloadFileInfo result)
        {
            return mInfoCache.TryGetValue(revId, out result);
        }

        internal bool TryGetDuplicatedFileInfos(long revId, out List<DownloadFileInfo> result)
        {
            return mDuplicatedInfoCache.TryGetValue(revId, out result);
        }

        void InitializeInfoCache(IList<DownloadFileInfo> infos)
        {
            foreach (DownloadFileInfo info in infos)
            {
                long id = info.RevIdToDownload;

                if (!mInfoCache.ContainsKey(id))
                {
                    mInfoCache[id] = info;
                    continue;
                }

                AddDuplicatedEntry(id, info);
            }

            CleanDuplicatedEntries();
        }

        void AddDuplicatedEntry(long id, DownloadFileInfo info)
        {
            List<DownloadFileInfo> duplicatedEntries;

            if (!mDuplicatedInfoCache.TryGetValue(id, out duplicatedEntries))
            {
                duplicatedEntries = new List<DownloadFileInfo>();
                mDuplicatedInfoCache[id] = duplicatedEntries;
            }

            duplicatedEntries.Add(info);
        }

        void CleanDuplicatedEntries()
        {
            foreach (KeyValuePair<long, List<DownloadFileInfo>> duplicatedEntry in mDuplicatedInfoCache)
            {
                DownloadFileInfo singleEntry;
                // Only ids that have a duplicate list are visited. The first entry is appended
                // after the later ones, so the list order is second, third, and so on, then first.
                if (!mInfoCache.TryGetValue(duplicatedEntry.Key, out singleEntry))
                    continue;

                duplicatedEntry.Value.Add(singleEntry);
                mInfoCache.Remove(duplicatedEntry.Key);
            }
        }

        Dictionary<long, DownloadFileInfo> mInfoCache = new Dictionary<long, DownloadFileInfo>();
        Dictionary<long, List<DownloadFileInfo>> mDuplicatedInfoCache = new Dictionary<long, List<DownloadFileInfo>>();
    }
}
