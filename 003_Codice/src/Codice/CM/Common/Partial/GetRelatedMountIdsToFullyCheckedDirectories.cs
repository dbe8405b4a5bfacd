/*
 * Collects every mount id that holds a fully checked directory, together with all its ancestors up
 * to the root, without duplicates. The result is sorted with MountPointIdComparer, so roots and
 * parents come before their children.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Partial
{
    public static class GetRelatedMountIdsToFullyCheckedDirectories
    {
        public static List<MountPointId> GetSorted(List<FullyCheckedDirectory> fullyCheckedDirectories)
        {
            var mountIds = new HashSet<MountPointId>();

            // A null list throws on enumeration; unlike the cache, this method does not accept
            // null.
            foreach (FullyCheckedDirectory dir in fullyCheckedDirectories)
            {
                MountPointId current = dir.MountId;
                if (!mountIds.Add(dir.MountId))
                    continue;

                // The climb stops once a parent is already in the set, because that parent's
                // ancestors were added when it was added.
                while (!current.IsRoot && mountIds.Add(current.Parent))
                    current = current.Parent;
            }

            List<MountPointId> result = new List<MountPointId>(mountIds);
            if (result.Count > 1)
              result.Sort(new MountPointIdComparer());
            return result;
        }
    }
}
