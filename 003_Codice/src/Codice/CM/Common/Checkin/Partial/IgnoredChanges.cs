/*
 * Records which items a checkin should leave out, and at which mount points. Each item id maps to
 * the list of mount ids where it is ignored. Discarded conflicts feed the list. IsIgnored matches
 * a changed node by item id and then by the mount point that the parent cache resolves for it.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public class IgnoredChanges
    {
        internal bool IsEmpty { get { return mIgnoredItems.Count == 0; } }

        public void IgnoreItemsInDiscarededConflics(IList<CheckinConflict> discardedconflicts)
        {
            if (discardedconflicts == null)
                return;

            foreach (CheckinConflict cnf in discardedconflicts)
                AddIgnoredItem(cnf.Mount.Id, cnf.ItemId);
        }

        public void AddIgnoredItem(MountPointId mountId, object itemId)
        {
            // The list for an item is created on first use. The same mount may be added more than
            // once, which does not change the lookup result.
            if (!mIgnoredItems.TryGetValue(itemId, out List<MountPointId> mountIdsIgnored))
            {
                mountIdsIgnored = new List<MountPointId>();
                mIgnoredItems.Add(itemId, mountIdsIgnored);
            }

            mountIdsIgnored.Add(mountId);
        }

        public bool IsIgnored<T>(
            T chg,
            ParentNodeCache<T> parentNodeCache) where T : ChangedNode
        {
            // The item id is checked first, so mount point resolution only runs for items that
            // have something ignored.
            if (!mIgnoredItems.TryGetValue(chg.ItemId, out List<MountPointId> mountIdsIgnored))
                return false;

            MountPointId chgMountId = GetNodeMountPointId.GetMountPointId(
                chg, parentNodeCache);

            foreach (MountPointId ignoredMountId in mountIdsIgnored)
            {
                if (ignoredMountId.Equals(chgMountId))
                    return true;
            }

            return false;
        }

        Dictionary<object, List<MountPointId>> mIgnoredItems =
            new Dictionary<object, List<MountPointId>>();
    }
}
