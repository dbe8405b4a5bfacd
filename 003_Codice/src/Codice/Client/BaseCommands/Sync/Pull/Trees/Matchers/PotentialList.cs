/*
 * Keeps items in insertion order in a linked list and lets callers mark items for removal while
 * they enumerate it; marked items are removed only when GetEnumerator or IsEmpty next calls
 * CleanPendingRemoves.
 */
using System.Collections;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal class PotentialList<T> : IEnumerable<T>
    {
        /// <summary>
        /// An empty list skips the cleanup; otherwise pending removals are applied before
        /// answering.
        /// </summary>
        public bool IsEmpty()
        {
            if (mList.Count == 0)
                return true;

            CleanPendingRemoves();

            return mList.Count == 0;
        }

        public void Add(T item)
        {
            mList.AddLast(item);
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
                mList.AddLast(item);
        }

        /// <summary>
        /// Only records the item, so calling this inside a foreach does not invalidate the running
        /// enumerator; marking the same item twice before a cleanup makes Dictionary.Add throw.
        /// </summary>
        public void DelayedRemove(T item)
        {
            mPendingsToRemove.Add(item, null);
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Cleans up first, so removals marked during an earlier enumeration are gone from this
            // one.
            CleanPendingRemoves();
            return mList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Removes only the first occurrence of each marked item and stops once nothing is pending;
        /// for example, with list a, b, c and b marked, it removes b and returns without visiting
        /// c. Marked items not found in the list are discarded by the final Clear.
        /// </summary>
        void CleanPendingRemoves()
        {
            if (mPendingsToRemove.Count == 0)
                return;

            System.Collections.Generic.LinkedListNode<T> current = mList.First;
            while (current != null)
            {
                if (!mPendingsToRemove.ContainsKey(current.Value))
                {
                    current = current.Next;
                    continue;
                }

                mPendingsToRemove.Remove(current.Value);

                System.Collections.Generic.LinkedListNode<T> toProcessNext = current.Next;

                mList.Remove(current);

                if (mPendingsToRemove.Count == 0)
                    return;

                current = toProcessNext;
            }

            mPendingsToRemove.Clear();
        }

        System.Collections.Generic.LinkedList<T> mList = new System.Collections.Generic.LinkedList<T>();
        /// <summary>
        /// Used as a set keyed by item; every value stored is null.
        /// </summary>
        Dictionary<T, System.Object> mPendingsToRemove = new Dictionary<T, object>();
    }
}
