/*
 * Holds the selected ids for a partial update, grouped by mount point, and answers lookups against
 * them. The dictionary passed in is stored as is, not copied.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Update.Partial
{
    public class SelectedItemsCache
    {
        public SelectedItemsCache(Dictionary<MountPointId, HashSet<object>> cache)
        {
            mCache = cache;
        }

        /// <summary>
        /// Empty when there are no mounts, or when every mount's set is empty.
        /// </summary>
        public bool IsEmpty()
        {
            if (mCache.Count == 0)
                return true;

            foreach (HashSet<object> cache in mCache.Values)
            {
                if (cache.Count > 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// An unknown mount counts as not selected.
        /// </summary>
        public bool IsSelected(
            MountPointId mountId,
            object id)
        {
            HashSet<object> selectedFromMount;

            if (!mCache.TryGetValue(mountId, out selectedFromMount))
                return false;

            return selectedFromMount.Contains(id);
        }

        /// <summary>
        /// Returns the stored set itself, so changes to it affect this cache. It returns null for
        /// an unknown mount.
        /// </summary>
        public HashSet<object> GetSelectedItemsByMount(MountPointId mountId)
        {
            HashSet<object> mountSelectedItems;

            if (!mCache.TryGetValue(mountId, out mountSelectedItems))
                return null;

            return mountSelectedItems;
        }

        Dictionary<MountPointId, HashSet<object>> mCache;
    }
}
