/*
 * Stores checkin results in independent dictionaries. Revisions and file-system protections are
 * keyed by long item id. Revisions, protections and Xlink values for xlinks are keyed by Guid. All
 * members are explicit IResultFinder implementations, so they are reachable only through that
 * interface. Update calls add or overwrite an entry, TryGet calls return false for unknown ids,
 * and only the long-keyed item entries can be removed.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public class ResultFinder : IResultFinder
    {
        bool IResultFinder.ContainsRevisionForItem(long itemId)
        {
            return mItemRevisionsCache.ContainsKey(itemId);
        }

        bool IResultFinder.TryGetResultRevision(long itemId, out RevisionInfo rev)
        {
            return mItemRevisionsCache.TryGetValue(itemId, out rev);
        }

        void IResultFinder.UpdateResultRevision(long itemId, RevisionInfo rev)
        {
            // The indexer setter adds a new entry or replaces an existing one.
            mItemRevisionsCache[itemId] = rev;
        }

        void IResultFinder.RemoveResultRevision(long itemId)
        {
            // Removing an id that is not present does nothing.
            mItemRevisionsCache.Remove(itemId);
        }

        bool IResultFinder.ContainsFsProtectionForItem(long itemId)
        {
            return mItemFsProtectionsCache.ContainsKey(itemId);
        }

        bool IResultFinder.TryGetResultFsProtection(long itemId, out int fsProtection)
        {
            return mItemFsProtectionsCache.TryGetValue(itemId, out fsProtection);
        }

        void IResultFinder.UpdateResultFsProtection(long itemId, int fsProtection)
        {
            mItemFsProtectionsCache[itemId] = fsProtection;
        }

        void IResultFinder.RemoveResultFsProtection(long itemId)
        {
            mItemFsProtectionsCache.Remove(itemId);
        }

        void IResultFinder.UpdateXlinkResultRevision(Guid itemId, RevisionInfo rev)
        {
            mXlinkRevsCache[itemId] = rev;
        }

        bool IResultFinder.TryGetXlinkResultRevision(Guid itemId, out RevisionInfo rev)
        {
            return mXlinkRevsCache.TryGetValue(itemId, out rev);
        }

        bool IResultFinder.TryGetResultXlink(Guid itemId, out Xlink xlink)
        {
            return mXlinksCache.TryGetValue(itemId, out xlink);
        }

        void IResultFinder.UpdateXlinkResult(Guid itemId, Xlink xlink)
        {
            mXlinksCache[itemId] = xlink;
        }

        bool IResultFinder.TryGetXlinkResultFsProtection(Guid itemId, out int fsProtection)
        {
            return mXlinkFsProtectionsCache.TryGetValue(itemId, out fsProtection);
        }

        void IResultFinder.UpdateXlinkResultFsProtection(Guid itemId, int fsProtection)
        {
            mXlinkFsProtectionsCache[itemId] = fsProtection;
        }

        /// <summary>
        /// The dictionaries are independent, so an item can have a revision with no protection, or
        /// the other way round.
        /// </summary>
        Dictionary<long, RevisionInfo> mItemRevisionsCache =
            new Dictionary<long, RevisionInfo>();
        Dictionary<long, int> mItemFsProtectionsCache = new Dictionary<long, int>();
        Dictionary<Guid, RevisionInfo> mXlinkRevsCache = new Dictionary<Guid, RevisionInfo>();
        Dictionary<Guid, int> mXlinkFsProtectionsCache = new Dictionary<Guid, int>();
        Dictionary<Guid, Xlink> mXlinksCache = new Dictionary<Guid, Xlink>();
    }
}
