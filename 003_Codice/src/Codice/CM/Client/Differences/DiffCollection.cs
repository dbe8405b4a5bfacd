/*
 * Typed list of ItemDiff entries on top of CollectionBase, with adds, appends, in-place reversal
 * and an order-sensitive element-by-element equality check.
 */
using System;
using System.Collections;

namespace Codice.CM.Client.Differences
{
    [Serializable]
    public class DiffCollection : CollectionBase
    {
        public ItemDiff this[int index]
        {
            get { return (ItemDiff)List[index]; }
            set { List[index] = value; }
        }

        public int Add(ItemDiff item)
        {
            return List.Add(item);
        }

        public int Add(int baseLine, int line,
            DifferenceType type, string newText, string oldText)
        {
            return List.Add(new ItemDiff(
                baseLine, line, type, newText, oldText));
        }

        /// <summary>
        /// Copies the items in reverse into a temporary collection, then writes them back over the
        /// same indices, so the count and the collection object stay the same.
        /// </summary>
        internal void InvertedOrder()
        {
            DiffCollection result = new DiffCollection();

            for (int index = List.Count - 1; index >= 0; index--)
                result.Add(this[index]);

            for (int index = 0; index < result.Count; index++)
                this[index] = result[index];
        }

        public void AddRange(DiffCollection collection)
        {
            foreach (ItemDiff itemDiff in collection)
                List.Add(itemDiff);
        }

        /// <summary>
        /// Two collections are equal only with the same count and each pair at the same index equal
        /// by ItemDiff.Equals; this is an overload, not an override of object.Equals.
        /// </summary>
        public bool Equals(DiffCollection compare)
        {
            if (Count != compare.Count)
                return false;
            for (int i = 0; i < Count; i++)
            {
                if (!this[i].Equals(compare[i]))
                    return false;
            }
            return true;
        }
    }
}
