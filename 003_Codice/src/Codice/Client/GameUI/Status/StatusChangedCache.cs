/*
 * Indexes a tree of pending changes by mount and item id, so that status code can ask whether any
 * local node was added, copied, deleted or replaced. Build walks the changed tree recursively and
 * switches to an xlink-derived mount id when it enters an xlinked node. It stores one Entry per
 * item per mount, and GetEntry answers with two dictionary lookups. Nothing is added to the cache
 * after Build.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

using Codice.Client.Commands.Tree;

namespace Codice.Client.GameUI.Status
{
    public class StatusChangedCache
    {
        /// <summary>
        /// All flags come from one TreeNodeStatus plus the replaced revision, so an entry can be
        /// both Copied and Replaced, in which case SimpleCopied is false.
        /// </summary>
        internal class Entry
        {
            internal bool Added { get { return mStatus == TreeNodeStatus.Added; } }
            internal bool Copied { get { return mStatus == TreeNodeStatus.Copied; } }
            internal bool Deleted { get { return mStatus == TreeNodeStatus.Deleted; } }
            internal bool Replaced { get { return ReplacedRevInfo != null; } }
            internal bool SimpleCopied
            {
                get
                {
                    return mStatus == TreeNodeStatus.Copied && ReplacedRevInfo == null;
                }
            }

            internal readonly RevisionInfo RevInfo;
            internal readonly RevisionInfo ReplacedRevInfo;

            readonly TreeNodeStatus mStatus;

            internal Entry(
                TreeNodeStatus status,
                RevisionInfo revInfo,
                RevisionInfo replacedRevInfo)
            {
                mStatus = status;
                RevInfo = revInfo;
                ReplacedRevInfo = replacedRevInfo;
            }
        }

        private StatusChangedCache(
            Dictionary<MountPointId, Dictionary<long, Entry>> cache)
        {
            mCache = cache;
        }

        public static StatusChangedCache Build(
            MountPointId mountId, TreeChangedNode changedTree)
        {
            return new StatusChangedCache(BuildChangedCache(mountId, changedTree));
        }

        /// <summary>
        /// Returns null when the mount has no changes or the item is not among them; the key is the
        /// item id, not the revision id, so any revision of the item finds the entry.
        /// </summary>
        internal Entry GetEntry(MountPointId mountId, RevisionInfo revInfo)
        {
            Dictionary<long, Entry> cacheForMount;

            if (!mCache.TryGetValue(mountId, out cacheForMount))
                return null;

            Entry entry;

            if (cacheForMount.TryGetValue(revInfo.ItemId, out entry))
                return entry;

            return null;
        }

        static Dictionary<MountPointId, Dictionary<long, Entry>> BuildChangedCache(
            MountPointId mountId, TreeChangedNode chg)
        {
            Dictionary<MountPointId, Dictionary<long, Entry>> changedCache =
                new Dictionary<MountPointId, Dictionary<long, Entry>>();

            FillChangedCache(mountId, chg, changedCache);

            return changedCache;
        }

        static void FillChangedCache(
            MountPointId mountId,
            TreeChangedNode chg,
            Dictionary<MountPointId, Dictionary<long, Entry>> changedCache)
        {
            // A null node, a move source and a node without revision info are skipped together
            // with their whole subtree, because recursion only happens further down.
            if (chg == null)
                return;

            if (chg.MovedSrc)
                return;

            if (chg.RevInfo == null)
                return;

            // The derived mount id applies to this node and to all its descendants, and nested
            // xlinks chain onto it.
            if (chg.Xlinked)
                mountId = MountPointId.BuildForXlink(chg.ClientXLink.GUID, mountId);

            Dictionary<long, Entry> dChangedEntries;
            if (!changedCache.TryGetValue(mountId, out dChangedEntries))
            {
                dChangedEntries = new Dictionary<long, Entry>();
                changedCache.Add(mountId, dChangedEntries);
            }

            Entry entry = new StatusChangedCache.Entry(
                chg.Status,
                chg.RevInfo,
                chg.ReplacedRevInfo);

            AddEntryToCache(entry, dChangedEntries);

            if (!chg.HasChildren)
                return;

            foreach (TreeChangedNode node in chg.Children)
                FillChangedCache(mountId, node, changedCache);
        }

        /// <summary>
        /// Keeps one entry per item id. A copy and a delete of the same item may both appear in
        /// either order, and the copy wins; any other duplicate throws. Example: Deleted then
        /// Copied replaces the entry, Copied then Deleted keeps the copy, and Added twice throws.
        /// </summary>
        static void AddEntryToCache(
            Entry toCache, Dictionary<long, Entry> cache)
        {
            long revId = toCache.RevInfo.ItemId;
            Entry cacheEntry;

            if (!cache.TryGetValue(revId, out cacheEntry))
            {
                cache.Add(revId, toCache);
                return;
            }

            //Don't overwrite the copied entry with a deleted one.
            if (cacheEntry.Copied && toCache.Deleted)
                return;

            if (!cacheEntry.Deleted || !toCache.Copied)
                throw new Exception("Unexpected duplicated item found in changed tree.");

            cache[revId] = toCache;
        }

        /// <summary>
        /// Mount id to item id to entry, filled once by Build.
        /// </summary>
        readonly Dictionary<MountPointId, Dictionary<long, Entry>> mCache;
    }
}
