using System.Collections;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// List of merge conflicts as the merge results and their serialization carry it.
    /// </summary>
    public class MergeConflictArray : ICollection
    {
        public MergeConflictArray()
            : this(new ArrayList())
        {
        }

        public MergeConflictArray(ArrayList data)
        {
            mData = data;
        }

        public ArrayList Data { get { return mData; } }

        public int Count { get { return mData.Count; } }

        public MergeConflict this[int index]
        {
            get { return (MergeConflict)mData[index]; }
            set { mData[index] = value; }
        }

        public void Add(MergeConflict conflict)
        {
            mData.Add(conflict);
        }

        public MergeConflictArray Clone()
        {
            return new MergeConflictArray(new ArrayList(mData));
        }

        public bool IsSynchronized { get { return mData.IsSynchronized; } }

        public object SyncRoot { get { return mData.SyncRoot; } }

        public void CopyTo(System.Array array, int index)
        {
            mData.CopyTo(array, index);
        }

        public IEnumerator GetEnumerator()
        {
            return mData.GetEnumerator();
        }

        readonly ArrayList mData;
    }
}
