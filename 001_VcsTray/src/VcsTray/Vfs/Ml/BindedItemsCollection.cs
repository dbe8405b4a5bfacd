/*
 * Stores pairs of items that were seen together. Each item is given as an id plus a small index
 * into a shared table of repository and server locations. Add turns each location into a byte
 * index through ItemLocationCache and puts the pair into a set that drops repeats, while
 * BuildFromData rebuilds the same state from a deserialized location list and pair list.
 * GetItemLocations and GetBindedItems return the table ordered by index and the pairs, which is
 * the form that serialization writes. Merge replays another collection's pairs through Add, so
 * their indices are remapped into this table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

using VcsTray.Vfs.Ml;

namespace VcsTray.Vfs.Ml
{
    internal class BindedItemsCollection
    {
        private readonly ItemLocationCache mItemLocationCache;
        private readonly HashSet<BindedItems> mBindings;

        internal int Count { get { return mBindings.Count; } }

        internal static BindedItemsCollection BuildEmpty()
        {
            return new BindedItemsCollection();
        }

        internal static BindedItemsCollection BuildFromData(
            List<ItemLocation> itemLocations,
            List<BindedItems> bindedItemsList)
        {
            HashSet<BindedItems> bindings = new HashSet<BindedItems>(
                bindedItemsList,
                new BindedItemsEqualityComparer());

            return new BindedItemsCollection(
                itemLocations,
                bindings);
        }

        /// <summary>
        /// Each pair's indices refer to the other collection's table, so they are first resolved to
        /// locations there and then re-indexed here by Add. Pairs already present are dropped by
        /// the set. For example, if the other table holds location X at index 0 and this table
        /// already holds X at 3, the merged pair refers to 3.
        /// </summary>
        internal void Merge(BindedItemsCollection other)
        {
            ItemLocation[] otherItemLocations = other.GetItemLocations();

            List<BindedItems> otherBindedItems = other.GetBindedItems();

            foreach (BindedItems bindedItems in otherBindedItems)
            {
                ItemLocation mainItemLocation =
                    otherItemLocations[bindedItems.MainItem.LocationIndex];

                ItemLocation tiedItemLocation =
                    otherItemLocations[bindedItems.TiedItem.LocationIndex];

                Add(
                    mainItemLocation.RepId,
                    mainItemLocation.Server,
                    bindedItems.MainItem.ItemId,
                    tiedItemLocation.RepId,
                    tiedItemLocation.Server,
                    bindedItems.TiedItem.ItemId);
            }
        }

        private BindedItemsCollection()
        {
            mItemLocationCache = new ItemLocationCache();
            mBindings = new HashSet<BindedItems>(new BindedItemsEqualityComparer());
        }

        /// <summary>
        /// The index of each location is its position in itemLocations, which matches the indices
        /// stored in the pairs.
        /// </summary>
        private BindedItemsCollection(
            List<ItemLocation> itemLocations,
            HashSet<BindedItems> bindings)
        {
            mItemLocationCache = new ItemLocationCache(itemLocations);
            mBindings = bindings;
        }

        /// <summary>
        /// A pair with the same two location indices and the same two ids as an existing pair
        /// counts as equal, so adding it again leaves Count unchanged.
        /// </summary>
        internal void Add(RepId mainItemRepId, string mainItemServer, uint mainItemId,
            RepId tiedItemRepId, string tiedItemServer, uint tiedItemId)
        {
            ItemLocation sourceItemLocation = new ItemLocation(mainItemRepId, mainItemServer);
            ItemLocation destItemLocation = new ItemLocation(tiedItemRepId, tiedItemServer);

            BindedItems bindedItems = new BindedItems(
                mItemLocationCache.GetIndex(sourceItemLocation),
                mainItemId,
                mItemLocationCache.GetIndex(destItemLocation),
                tiedItemId);

            mBindings.Add(bindedItems);
        }

        internal ItemLocation[] GetItemLocations()
        {
            return mItemLocationCache.GetSortedList();
        }

        /// <summary>
        /// Builds a new list from the set on each call. Serialization pages through this list by
        /// start index across several calls, which relies on the set keeping its order while it is
        /// not changed.
        /// </summary>
        internal List<BindedItems> GetBindedItems()
        {
            return mBindings.ToList();
        }

        public class BindedItemsEqualityComparer : IEqualityComparer<BindedItems>
        {
            bool IEqualityComparer<BindedItems>.Equals(BindedItems x, BindedItems y)
            {
                if (object.ReferenceEquals(x, y))
                    return true;

                return x.MainItem.ItemId == y.MainItem.ItemId &&
                    x.TiedItem.ItemId == y.TiedItem.ItemId &&
                    x.MainItem.LocationIndex == y.MainItem.LocationIndex &&
                    x.TiedItem.LocationIndex == y.TiedItem.LocationIndex;
            }

            /// <summary>
            /// Only the two item ids feed the hash, and equal pairs share them, so the hash agrees
            /// with Equals. The step computes hash times 33, XOR the hash of the tied id.
            /// </summary>
            int IEqualityComparer<BindedItems>.GetHashCode(BindedItems obj)
            {
                int hash = obj.MainItem.ItemId.GetHashCode();
                hash = ((hash << 5) + hash) ^ obj.TiedItem.ItemId.GetHashCode();

                return hash;
            }
        }

        /// <summary>
        /// Numbers locations in the order they are first seen: the first new location gets 0, the
        /// next gets 1, and so on, with each index stored as a byte.
        /// </summary>
        private class ItemLocationCache
        {
            private readonly Dictionary<ItemLocation, byte> mCache;

            internal ItemLocationCache()
            {
                mCache = new Dictionary<ItemLocation, byte>(
                    new ItemLocationEqualityComparer());
            }

            internal ItemLocationCache(List<ItemLocation> itemLocations)
            {
                mCache = new Dictionary<ItemLocation, byte>(
                    new ItemLocationEqualityComparer());

                for (int i = 0; i < itemLocations.Count; i++)
                {
                    mCache.Add(itemLocations[i], (byte)i);
                }
            }

            internal byte GetIndex(ItemLocation obj)
            {
                byte index;
                if (mCache.TryGetValue(obj, out index))
                    return index;

                index = (byte)mCache.Count;
                mCache.Add(obj, index);
                return index;
            }

            /// <summary>
            /// Places each location at the slot of its index, so slot i holds the location whose
            /// index is i.
            /// </summary>
            internal ItemLocation[] GetSortedList()
            {
                ItemLocation[] result = new ItemLocation[mCache.Count];
                foreach (ItemLocation key in mCache.Keys)
                {
                    short index = mCache[key];
                    result[index] = key;
                }

                return result;
            }
        }
    }
}
