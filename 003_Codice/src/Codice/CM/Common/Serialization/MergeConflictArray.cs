/*
 * Wraps an ArrayList of merge conflicts behind IList. Typed members take and return MergeConflict,
 * and the untyped IList members are hidden as explicit implementations. Every member forwards to
 * the single ArrayList held since construction.
 */
using System.Collections;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// List of merge conflicts as the merge results and their serialization carry it.
    /// </summary>
    public class MergeConflictArray : IList
    {
        public MergeConflictArray()
            : this(new ArrayList())
        {
        }

        /// <summary>
        /// The list is kept, not copied, so changes made through Data or through the caller's
        /// reference show up here too.
        /// </summary>
        public MergeConflictArray(ArrayList data)
        {
            mData = data;
        }

        public ArrayList Data { get { return mData; } }

        public int Count { get { return mData.Count; } }

        public MergeConflict this[int index]
        {
            // Casts on read, so an item that is not a MergeConflict, stored through the untyped
            // IList members, throws InvalidCastException here.
            get { return (MergeConflict)mData[index]; }
            set { mData[index] = value; }
        }

        object IList.this[int index]
        {
            get { return mData[index]; }
            set { mData[index] = value; }
        }

        public void Add(MergeConflict conflict)
        {
            mData.Add(conflict);
        }

        int IList.Add(object value)
        {
            // Accepts any object, unlike Add(MergeConflict), and returns the index that ArrayList
            // assigns.
            return mData.Add(value);
        }

        public void AddRange(ICollection conflicts)
        {
            mData.AddRange(conflicts);
        }

        public void RemoveAt(int index)
        {
            mData.RemoveAt(index);
        }

        public void Clear()
        {
            mData.Clear();
        }

        public MergeConflictArray Clone()
        {
            // Shallow copy: adding or removing items in the clone leaves this list unchanged, but
            // both lists point to the same conflict objects.
            return new MergeConflictArray(new ArrayList(mData));
        }

        public IEnumerator GetEnumerator()
        {
            return mData.GetEnumerator();
        }

        public bool Contains(object value)
        {
            return mData.Contains(value);
        }

        int IList.IndexOf(object value)
        {
            return mData.IndexOf(value);
        }

        void IList.Insert(int index, object value)
        {
            mData.Insert(index, value);
        }

        public void Remove(object value)
        {
            mData.Remove(value);
        }

        /// <summary>
        /// The list can grow and shrink, so IList callers see it as writable and not fixed in size.
        /// </summary>
        bool IList.IsReadOnly { get { return false; } }

        bool IList.IsFixedSize { get { return false; } }

        bool ICollection.IsSynchronized { get { return mData.IsSynchronized; } }

        object ICollection.SyncRoot { get { return mData.SyncRoot; } }

        void ICollection.CopyTo(System.Array array, int index)
        {
            mData.CopyTo(array, index);
        }

        readonly ArrayList mData;
    }
}
