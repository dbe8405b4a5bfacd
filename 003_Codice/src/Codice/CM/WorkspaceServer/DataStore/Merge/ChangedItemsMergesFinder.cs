/*
 * Builds, once at construction, an in-memory index that tells which pending merge links changed a
 * given item in a given mount, kept apart for modified, added, deleted and moved items. The
 * constructor walks each MergeChangesInfo, creates or reuses the entry for its mount, and files
 * its merge link under every item its changes touch, once per change kind the change type expands
 * to. The four public lookups share one path: find the mount entry, then look the item up in the
 * chosen dictionary. They return null, not an empty list, when either the mount or the item is
 * unknown, and the index is never updated after construction.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Merge;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.CM.WorkspaceServer.DataStore.Merge
{
    class ChangedItemsMergesFinder : IChangedItemsMergesFinder
    {
        internal ChangedItemsMergesFinder(List<MergeChangesInfo> mergesChanges)
        {
            FillChangedItemsMerges(mergesChanges);
        }

        public IList<PendingMergeLink> GetMergesForModifiedItem(
            MountPointId mountId, object itemId)
        {
            MountChangedItemsMerges mountChangedItemsMerges =
                GetMountChangedItemsMerges(mountId);

            if (mountChangedItemsMerges == null)
                return null;

            return GetMerges(mountChangedItemsMerges.ModifiedItemsMerges, itemId);
        }

        public IList<PendingMergeLink> GetMergesForAddedItem(
            MountPointId mountId, object itemId)
        {
            MountChangedItemsMerges mountChangedItemsMerges =
                GetMountChangedItemsMerges(mountId);

            if (mountChangedItemsMerges == null)
                return null;

            return GetMerges(mountChangedItemsMerges.AddedItemsMerges, itemId);
        }

        public IList<PendingMergeLink> GetMergesForDeletedItem(
            MountPointId mountId, object itemId)
        {
            MountChangedItemsMerges mountChangedItemsMerges =
                GetMountChangedItemsMerges(mountId);

            if (mountChangedItemsMerges == null)
                return null;

            return GetMerges(mountChangedItemsMerges.DeletedItemsMerges, itemId);
        }

        public IList<PendingMergeLink> GetMergesForMovedItem(
            MountPointId mountId, object itemId)
        {
            MountChangedItemsMerges mountChangedItemsMerges =
                GetMountChangedItemsMerges(mountId);

            if (mountChangedItemsMerges == null)
                return null;

            return GetMerges(mountChangedItemsMerges.MovedItemsMerges, itemId);
        }

        /// <summary>
        /// Null means no MergeChangesInfo named this mount; the public lookups pass that null
        /// straight back to their callers.
        /// </summary>
        MountChangedItemsMerges
            GetMountChangedItemsMerges(MountPointId mountId)
        {
            MountChangedItemsMerges xlinkChangedItemsMerges;
            if (mChangedItemsMerges.TryGetValue(mountId, out xlinkChangedItemsMerges))
                return xlinkChangedItemsMerges;

            return null;
        }

        /// <summary>
        /// Returns the stored list instance itself, so a caller that adds to or clears it changes
        /// what later lookups see. Keys compare with object equality, so the id must match the
        /// stored one in runtime type and value: a boxed long 42 matches a stored long 42, a boxed
        /// int 42 does not.
        /// </summary>
        static IList<PendingMergeLink> GetMerges(
            Dictionary<object, IList<PendingMergeLink>> itemsMerges, object itemId)
        {
            IList<PendingMergeLink> merges;
            if (itemsMerges.TryGetValue(itemId, out merges))
                return merges;

            return null;
        }

        void FillChangedItemsMerges(List<MergeChangesInfo> mergesChanges)
        {
            foreach (MergeChangesInfo mergeChangesInfo in mergesChanges)
            {
                MountChangedItemsMerges mergesOnMount;
                // Several entries can share a mount and accumulate in one MountChangedItemsMerges.
                // The entry is created even when the merge has no changes, so such a mount yields
                // null from GetMerges rather than from GetMountChangedItemsMerges.
                if (!mChangedItemsMerges.TryGetValue(
                        mergeChangesInfo.MountId, out mergesOnMount))
                {
                    mergesOnMount = new MountChangedItemsMerges();
                    mChangedItemsMerges.Add(mergeChangesInfo.MountId, mergesOnMount);
                }

                AddMergeChanges(
                    mergeChangesInfo.Merge, mergeChangesInfo.MergeChanges.Values, mergesOnMount);
            }
        }

        void AddMergeChanges(
            PendingMergeLink merge,
            ICollection<MergeChange> mergeChanges, MountChangedItemsMerges mountMerges)
        {
            if (mergeChanges.Count == 0)
                return;

            foreach (MergeChange mergeChange in mergeChanges)
            {
                // One change may expand to several kinds, so the same merge can be filed under an
                // item in more than one dictionary. Nothing checks for duplicates: if two kinds
                // map to the same dictionary, or one merge lists the same item twice, the link is
                // appended again.
                List<MergeChangeType> xlinkMergeChangeTypes =
                    MergeChangeTypesOperator.GetMergeChangeTypes(mergeChange.Type);

                foreach (MergeChangeType type in xlinkMergeChangeTypes)
                {
                    IList<PendingMergeLink> merges;
                    Dictionary<object, IList<PendingMergeLink>> itemMerges =
                        GetItemsMerges(type, mountMerges);

                    if (!itemMerges.TryGetValue(mergeChange.Item, out merges))
                    {
                        merges = new List<PendingMergeLink>();
                        itemMerges.Add(mergeChange.Item, merges);
                    }

                    // Links are appended in input order, so a lookup returns them in the order the
                    // MergeChangesInfo list gave them.
                    merges.Add(merge);
                }
            }
        }

        Dictionary<object, IList<PendingMergeLink>>
            GetItemsMerges(
                MergeChangeType mergeChangeType, MountChangedItemsMerges repMerges)
        {
            // Replaced and Merged count as modifications, Copied and Added as additions and
            // Deleted as deletions; Moved, and any kind not listed here, falls through to the
            // moved dictionary.
            switch (mergeChangeType)
            {
                case MergeChangeType.Replaced:
                case MergeChangeType.Merged:
                    return repMerges.ModifiedItemsMerges;
                case MergeChangeType.Moved:
                    return repMerges.MovedItemsMerges;
                case MergeChangeType.Deleted:
                    return repMerges.DeletedItemsMerges;
                case MergeChangeType.Copied:
                case MergeChangeType.Added:
                    return repMerges.AddedItemsMerges;
            }

            return repMerges.MovedItemsMerges;
        }

        /// <summary>
        /// Per-mount buckets keyed by item id as an object; each value lists the merge links that
        /// touched that item in that way.
        /// </summary>
        class MountChangedItemsMerges
        {
            public Dictionary<object, IList<PendingMergeLink>> ModifiedItemsMerges =
                new Dictionary<object, IList<PendingMergeLink>>();

            public Dictionary<object, IList<PendingMergeLink>> AddedItemsMerges =
                new Dictionary<object, IList<PendingMergeLink>>();

            public Dictionary<object, IList<PendingMergeLink>> DeletedItemsMerges =
                new Dictionary<object, IList<PendingMergeLink>>();

            public Dictionary<object, IList<PendingMergeLink>> MovedItemsMerges =
                new Dictionary<object, IList<PendingMergeLink>>();
        }

        /// <summary>
        /// One entry per mount that appeared in the input list, filled only by the constructor.
        /// </summary>
        Dictionary<MountPointId, MountChangedItemsMerges> mChangedItemsMerges =
            new Dictionary<MountPointId, MountChangedItemsMerges>();
    }
}
