/*
 * Gives every distinct item a dense uint index and every location a byte index, with lookups in
 * both directions. The index is built either from a plain item list or from binding pairs, where
 * each pair adds its two items. AddItem skips items already present, so indices follow the order
 * in which items are first seen. GetItem and GetItemsByIndex turn indices back into items.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace VcsTray.Vfs.Ml
{
    internal class FileIndex
    {
        internal static FileIndex CreateFromItems(
            ItemLocation[] itemLocations, Item[] items)
        {
            return new FileIndex(itemLocations, items);
        }

        internal static FileIndex CreateFromBindings(
            ItemLocation[] itemLocations, List<BindedItems> bindings)
        {
            return new FileIndex(itemLocations, bindings);
        }

        /// <summary>
        /// Location indices are array positions. A duplicate location makes Dictionary.Add throw.
        /// </summary>
        private FileIndex(ItemLocation[] itemLocations, Item[] items)
        {
            mItemLocations = itemLocations;

            for (int i = 0; i < itemLocations.Length; i++)
                mLocationReverseIndex.Add(itemLocations[i], (byte)i);

            foreach (Item item in items)
                AddItem(item);
        }

        private FileIndex(ItemLocation[] itemLocations, List<BindedItems> bindings)
        {
            mItemLocations = itemLocations;

            for (int i = 0; i < itemLocations.Length; i++)
                mLocationReverseIndex.Add(itemLocations[i], (byte)i);

            // For example, pairs (A,B) and (B,C) give A index 0, B index 1 and C index 2.
            foreach (BindedItems bindedItems in bindings)
            {
                AddItem(bindedItems.MainItem);
                AddItem(bindedItems.TiedItem);
            }
        }

        /// <summary>
        /// Throws if i is not below Count.
        /// </summary>
        internal Item GetItem(uint i)
        {
            return mItems[(int)i];
        }

        internal List<Item> GetItemsByIndex(List<uint> indices)
        {
            List<Item> items = new List<Item>(indices.Count);

            foreach (uint i in indices)
                items.Add(mItems[(int)i]);

            return items;
        }

        internal bool TryGetItemIndex(Item item, out uint i)
        {
            return mItemReverseIndex.TryGetValue(item, out i);
        }

        internal bool TryGetItemLocationIndex(ItemLocation itemLocation, out byte i)
        {
            return mLocationReverseIndex.TryGetValue(itemLocation, out i);
        }

        internal uint Count()
        {
            return (uint)mItems.Count;
        }

        /// <summary>
        /// Returns the index's own list, not a copy.
        /// </summary>
        internal List<Item> GetItems()
        {
            return mItems;
        }

        internal ItemLocation[] GetItemLocations()
        {
            return mItemLocations;
        }

        private void AddItem(Item item)
        {
            if (mItemReverseIndex.ContainsKey(item))
                return;

            uint index = (uint)mItems.Count;
            mItems.Add(item);

            mItemReverseIndex.Add(item, index);
        }

        /// <summary>
        /// Two items are equal when both the id and the location index match. The hash uses only
        /// the id, which equal items share.
        /// </summary>
        private class ItemEqualityComparer : IEqualityComparer<Item>
        {
            bool IEqualityComparer<Item>.Equals(Item x, Item y)
            {
                if (object.ReferenceEquals(x, y))
                    return true;

                return x.ItemId == y.ItemId && x.LocationIndex == y.LocationIndex;
            }

            int IEqualityComparer<Item>.GetHashCode(Item obj)
            {
                return (int)obj.ItemId;
            }
        }

        private readonly ItemLocation[] mItemLocations;

        private readonly Dictionary<ItemLocation, byte> mLocationReverseIndex =
            new Dictionary<ItemLocation, byte>(new ItemLocationEqualityComparer());

        private readonly List<Item> mItems = new List<Item>();

        private readonly Dictionary<Item, uint> mItemReverseIndex =
            new Dictionary<Item, uint>(new ItemEqualityComparer());
    }
}
