/*
 * Answers whether an item in a given mount is recorded as a fully checked directory. On the first
 * query it turns the list into a map from mount id to a set of item ids, so each later lookup is
 * one dictionary hit and one set check.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Partial
{
    internal class FullyCheckedDirectoriesCache
    {
        internal FullyCheckedDirectoriesCache(List<FullyCheckedDirectory> fullyCheckedDirs)
        {
            mFullyCheckedDirs = fullyCheckedDirs;
        }

        internal bool IsFullyCheckedDirectory(MountPointId mountId, long itemId)
        {
            // The map is built once, from the list given at construction, so later edits to that
            // list are not seen.
            if (mFullyCheckedCache == null)
                mFullyCheckedCache = BuildFullyCheckedCache(mFullyCheckedDirs);

            HashSet<long> fullyCheckedItemIds;
            // A mount with no recorded directories answers false at once.
            if (!mFullyCheckedCache.TryGetValue(mountId, out fullyCheckedItemIds))
                return false;

            return fullyCheckedItemIds.Contains(itemId);
        }

        static Dictionary<MountPointId, HashSet<long>> BuildFullyCheckedCache(
            List<FullyCheckedDirectory> fullyCheckedDirs)
        {
            Dictionary<MountPointId, HashSet<long>> cache =
                               new Dictionary<MountPointId, HashSet<long>>();

            // A null list gives an empty map, so every query returns false.
            if (fullyCheckedDirs == null)
                return cache;

            foreach (FullyCheckedDirectory dir in fullyCheckedDirs)
            {
                HashSet<long> cachedMount;
                // MountPointId compares by value along its parent chain, so entries whose mount
                // ids were built separately still share one set. Duplicate pairs collapse inside
                // the set.
                if (!cache.TryGetValue(dir.MountId, out cachedMount))
                {
                    cachedMount = new HashSet<long>();
                    cache.Add(dir.MountId, cachedMount);
                }

                cachedMount.Add(dir.ItemId);
            }

            return cache;
        }

        List<FullyCheckedDirectory> mFullyCheckedDirs;
        Dictionary<MountPointId, HashSet<long>> mFullyCheckedCache;
    }
}
