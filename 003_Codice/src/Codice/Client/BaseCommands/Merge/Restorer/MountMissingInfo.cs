/*
 * Per-mount state for one restore: the missing items keyed by item id, the ids already loaded, the
 * mount, and its root revision. AddMissingItemInfo keeps the first entry for an id and ignores
 * later ones. AddLoadedItem uses Dictionary.Add, so recording the same id twice throws. The item
 * handler is created on first request and then reused.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge.Restorer
{
    public class MountMissingInfo
    {
        public MountPointWithPath Mount { get { return mMount; } }
        public RepositorySpec RepSpec { get { return mMount.RepSpec; } }
        public RevisionInfo RootRevision { get { return mRootRev; } }
        public bool IsEmpty { get { return mMissingItems.Count == 0; } }

        public bool IsItemLoaded(object itemId)
        {
            return mLoadedItems.ContainsKey(itemId);
        }

        public bool IsItemMissing(object itemId)
        {
            return mMissingItems.ContainsKey(itemId);
        }

        public bool TryGetMissingItem(object itemId, out MissingItemInfo missingItem)
        {
            return mMissingItems.TryGetValue(itemId, out missingItem);
        }

        public void AddMissingItemInfo(MissingItemInfo missingItem)
        {
            if (mMissingItems.ContainsKey(missingItem.Node.ItemId))
                return;

            mMissingItems.Add(missingItem.Node.ItemId, missingItem);
        }

        internal MountMissingInfo(MountPointWithPath mount, RevisionInfo rootRev)
        {
            mMount = mount;
            mRootRev = rootRev;
        }

        internal IItemHandler GetItemHandler()
        {
            if (mItemHandler == null)
                mItemHandler = CmConnection.Get().GetItemHandler(mMount.RepSpec.Server);

            return mItemHandler;
        }

        internal void AddLoadedItem(object itemId)
        {
            mLoadedItems.Add(itemId, null);
        }

        Dictionary<object, MissingItemInfo> mMissingItems =
            new Dictionary<object, MissingItemInfo>();
        Dictionary<object, object> mLoadedItems = new Dictionary<object, object>();

        RevisionInfo mRootRev;
        MountPointWithPath mMount;
        IItemHandler mItemHandler;
    }
}
