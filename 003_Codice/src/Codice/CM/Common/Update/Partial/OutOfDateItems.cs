using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

namespace Codice.CM.Common.Update.Partial
{
    /// <summary>
    /// Collects, per mount, the out-of-date changes, additions, deletions and moves of a selective
    /// update, plus the file conflicts found against local changes.
    /// </summary>
    public class OutOfDateItems
    {
        public bool HasOutOfDateItems()
        {
            // Conflicts alone count as out-of-date, even when no mount has changes left.
            if (mFileConflicts.Count > 0)
                return true;

            foreach (OutOfDateItemsByMount outOfDateItems in mMounts.Values)
            {
                if (outOfDateItems.HasChanges())
                    return true;
            }
            return false;
        }

        public bool HasConflicts()
        {
            return mFileConflicts.Count > 0;
        }

        public List<GluonFileConflict> GetFileConflicts()
        {
            // Returns the live list, so callers that remove entries from it change this object's
            // state.
            return mFileConflicts;
        }

        /// <summary>
        /// Existing mounts come first, sorted by path in reverse order, then new mounts in
        /// ascending path order, so a new mount follows the mounts that hold it. Mounts with no
        /// changes are left out.
        /// </summary>
        public List<OutOfDateItemsByMount> GetOutOfDateItemsByMountList(
            StringComparer pathSorter)
        {
            List<MountPointWithPath> mountsList = new List<MountPointWithPath>(
                mMounts.Count);

            mountsList.AddRange(GetSortedExistingMounts(mMounts, pathSorter));
            mountsList.AddRange(GetSortedNewMounts(mMounts, pathSorter));

            List<OutOfDateItemsByMount> res = new List<OutOfDateItemsByMount>(
                mMounts.Count);

            foreach (MountPointWithPath mount in mountsList)
            {
                // Mounts that were only flagged as added but have no changes are dropped here.
                OutOfDateItemsByMount outOfDateItems = mMounts[mount];

                if (!outOfDateItems.HasChanges())
                    continue;

                res.Add(outOfDateItems);
            }

            return res;
        }

        public void AddChanged(MountPointWithPath mount, DiffChanged changed)
        {
            GetOutOfDateItemsByMount(mount).Changed.Add(changed);
        }

        public void AddAdded(MountPointWithPath mount, DiffChanged added)
        {
            GetOutOfDateItemsByMount(mount).Added.Add(added);
        }

        public void AddDeleted(MountPointWithPath mount, DiffChanged deleted)
        {
            GetOutOfDateItemsByMount(mount).Deleted.Add(deleted);
        }

        public void AddMoved(MountPointWithPath mount, DiffMoved moved)
        {
            GetOutOfDateItemsByMount(mount).Moved.Add(moved);
        }

        /// <summary>
        /// Marks the mount as new, creating its entry if needed, so the client adds the mount
        /// before applying the changes inside it.
        /// </summary>
        public void AddAddedMount(MountPointWithPath mount)
        {
            GetOutOfDateItemsByMount(mount).IsAddedMount = true;
        }

        public void AddFileConflict(
            MountPointWithPath mount, RevisionInfo headRev, 
            RevisionInfo baseRev, string cmPath)
        {
            mFileConflicts.Add(new GluonFileConflict(
                    mount, headRev, baseRev, cmPath));
        }

        /// <summary>
        /// Removes every changed entry with this item id in each mount that has this id, because
        /// several keys may share one mount id.
        /// </summary>
        public void RemoveChanged(MountPointId mountId, object itemId)
        {
            foreach (OutOfDateItemsByMount outOfDateItemsByMount in mMounts.Values)
            {
                if (!outOfDateItemsByMount.Mount.Id.Equals(mountId))
                    continue;

                // Use a for loop instead of foreach because we need to modify the items 
                // of the collection that we are looping by removind the items that match
                // the itemid, that can not be done with a foreach loop
                for (int i=outOfDateItemsByMount.Changed.Count - 1; i >= 0; --i)
                {
                    if (!outOfDateItemsByMount.Changed[i].ItemId.Equals(itemId))
                        continue;

                    outOfDateItemsByMount.Changed.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Removes at most one conflict, the last one in the list that matches, because of the
        /// break.
        /// </summary>
        internal void RemoveFileConflict(MountPointId mountId, long itemId)
        {
            // Use a for loop instead of foreach because we need to modify the items 
            // of the collection that we are looping by removind the items that match
            // the itemid, that can not be done with a foreach loop
            for (int i = mFileConflicts.Count - 1; i >= 0; --i)
            {
                GluonFileConflict fileConflict = mFileConflicts[i];
                if (!fileConflict.Mount.Id.Equals(mountId))
                    continue;

                if (fileConflict.Source.ItemId != itemId)
                    continue;

                mFileConflicts.RemoveAt(i);
                break;
            }
        }

        static IEnumerable<MountPointWithPath> GetSortedNewMounts(
            Dictionary<MountPointWithPath, OutOfDateItemsByMount> mounts,
            StringComparer pathSorter)
        {
            List<MountPointWithPath> res = new List<MountPointWithPath>();

            foreach (KeyValuePair<MountPointWithPath, OutOfDateItemsByMount>
                mountItems in mounts)
            {
                if (!mountItems.Value.IsAddedMount)
                    continue;

                res.Add(mountItems.Key);
            }

            // Zero or one mount needs no sorting.
            if (res.Count <= 1)
                return res;

            res.Sort(new MountPointCmPathComparer(pathSorter));

            return res;
        }

        static IEnumerable<MountPointWithPath> GetSortedExistingMounts(
            Dictionary<MountPointWithPath, OutOfDateItemsByMount> mounts,
            StringComparer pathSorter)
        {
            List<MountPointWithPath> res = new List<MountPointWithPath>();

            foreach (KeyValuePair<MountPointWithPath, OutOfDateItemsByMount>
                mountItems in mounts)
            {
                if (mountItems.Value.IsAddedMount)
                    continue;

                res.Add(mountItems.Key);
            }

            if (res.Count <= 1)
                return res;

            res.Sort(new MountPointCmPathComparer(pathSorter));
            // Reverse path order puts deeper existing mounts before their parents.
            res.Reverse();

            return res;
        }

        /// <summary>
        /// Returns the entry for the mount, creating and registering an empty one on first use, so
        /// the Add methods never fail on an unknown mount.
        /// </summary>
        OutOfDateItemsByMount GetOutOfDateItemsByMount(MountPointWithPath mount)
        {
            OutOfDateItemsByMount currentMountItems;
            if (mMounts.TryGetValue(mount, out currentMountItems))
                return currentMountItems;

            // If not exists a new OutOfDateItemsByMount,
            // so create it and adds to the dictionary
            currentMountItems = new OutOfDateItemsByMount();
            currentMountItems.Mount = mount;

            mMounts.Add(mount, currentMountItems);
            return currentMountItems;
        }

        Dictionary<MountPointWithPath, OutOfDateItemsByMount> mMounts = 
            new Dictionary<MountPointWithPath, OutOfDateItemsByMount>();

        List<GluonFileConflict> mFileConflicts = new List<GluonFileConflict>();
    }

    public class OutOfDateItemsByMount
    {
        public MountPointWithPath Mount;
        public List<DiffChanged> Changed = new List<DiffChanged>();
        public List<DiffChanged> Deleted = new List<DiffChanged>();
        public List<DiffChanged> Added = new List<DiffChanged>();
        public List<DiffMoved> Moved = new List<DiffMoved>();

        /// <summary>
        /// The flag "IsAddedMount" is used to know if the mount is new and
        /// doesn't exist in the client
        /// When a new mount will be added we need to know if this mount already
        /// exists or not, because if the mount doesn't exist we need to add it
        /// before adding the rest of changes.
        /// </summary>
        public bool IsAddedMount = false;

        internal bool HasChanges()
        {
            // IsAddedMount by itself does not count as a change.
            return (Changed.Count != 0) || 
                (Deleted.Count != 0) || 
                (Added.Count != 0) ||
                (Moved.Count != 0);
        }
    }
}
