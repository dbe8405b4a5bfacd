/*
 * Data segments for stored objects. BaseObjectDataInfo routes its Data property through abstract
 * getters and setters. ObjectDataInfo backs Data with a byte array, while
 * DirectoryRevisionDataInfo ignores it and holds a directory's child entries instead. The
 * directory form can add and remove children by name and compute a content hash. It sorts the
 * children by name, turns each into a Name,FileItemId,ItemFSProtection string, joins the bytes and
 * hashes them with the requested algorithm.
 */
using System;
using System.Collections.Generic;

using Codice.Utils;

namespace Codice.CM.Common
{
    [Serializable]
    public abstract class BaseObjectDataInfo : ObjectInfo
    {
        public bool bLastSegment;

        protected abstract byte[] GetData();
        protected abstract void SetData(byte[] data);

        /// <summary>
        /// Goes through the subclass overrides, so what is read or written depends on the concrete
        /// type.
        /// </summary>
        public byte[] Data
        {
            get { return GetData(); }
            set { SetData(value); }
        }

        public long Id = -1;
        public EnumCompressionType CompressionType = EnumCompressionType.None;
        public EnumDataType DataType = EnumDataType.enData;
    }

    [Serializable]
    public class ObjectDataInfo : BaseObjectDataInfo
    {
        public bool bBinary;
        public byte[] mData;

        protected override byte[] GetData()
        {
            return mData;
        }

        protected override void SetData(byte[] data)
        {
            mData = data;
        }
    }

    public class ObjectDataInfoWithSize : ObjectDataInfo
    {
        public int Length;
    }

    [Serializable]
    public class DirectoryRevisionDataInfo : BaseObjectDataInfo
    {
        public DirectoryRevisionDataInfo(ChildItem[] data)
        {
            mItems = data;
        }

        protected override byte[] GetData()
        {
            // Directory content lives in the child items, so Data always reads null here and
            // writes are discarded.
            return null;
        }

        protected override void SetData(byte[] data)
        {
        }

        public ChildItem this[int index]
        {
            get { return mItems[index]; }
            set { mItems[index] = value; }
        }

        public int Length
        {
            get
            {
                return mItems != null ? mItems.Length : 0;
            }
        }

        public ChildItem[] Items
        {
            set { mItems = value; }
        }

        /// <summary>
        /// Each char is cast to one byte, which keeps only its low 8 bits. For example, name a,
        /// file item id 5 and protection 0 give the five bytes of a,5,0.
        /// </summary>
        byte[] GetChildItemData(ChildItem item)
        {
            string strFileReference = string.Format("{0},{1},{2}",
                item.Name, item.FileItemId, item.ItemFSProtection);

            char[] charsInfo = strFileReference.ToCharArray();
            byte[] bytesInfo = new byte[charsInfo.Length];

            for (int i = 0; i < charsInfo.Length; i++)
                bytesInfo[i] = (byte)charsInfo[i];

            return bytesInfo;
        }

        /// <summary>
        /// Sorting first makes the hash independent of insertion order. The sort replaces mItems
        /// with the sorted array, so indexer positions change after this call. With no children,
        /// this returns HashInfo.Empty without hashing.
        /// </summary>
        public HashInfo CalcHashCode(HashAlgorithmType hashAlgorithmType)
        {
            if (mItems == null || mItems.Length == 0)
                return HashInfo.Empty;

            SortChildren();

            List<byte[]> lstData = new List<byte[]>();
            int nTotalBytes = 0;
            for (int i = 0; i < mItems.Length; i++)
            {
                byte[] item = GetChildItemData(mItems[i]);
                lstData.Add(item);
                nTotalBytes += item.Length;
            }

            // The item strings are joined with no separator between them.
            byte[] data = new byte[nTotalBytes];
            int nOffset = 0;
            foreach (byte[] arrayInfo in lstData)
            {
                arrayInfo.CopyTo(data, nOffset);

                nOffset += arrayInfo.Length;
            }

            byte[] sha1Item = CryptoServices.ComputeHash(hashAlgorithmType, data);
            return new HashInfo(hashAlgorithmType, sha1Item);
        }

        /// <summary>
        /// Copies the children into a new array one slot longer with the new item last. It also
        /// marks the children unsorted, so the next hash sorts them again.
        /// </summary>
        public void AddItem(ChildItem item)
        {
            mAreSorted = false;

            ChildItem[] aits;
            if (Length == 0)
                aits = new ChildItem[1];
            else
                aits = new ChildItem[Length + 1];

            int i = 0;
            if (Length > 0)
            {
                for (int j = 0; j < Length; j++)
                {
                    ChildItem it = this[j];
                    aits[i++] = it;
                }
            }
            aits[i] = item;

            Items = aits;
        }

        public ChildItem RemoveItem(string itemName)
        {
            if (Length == 0)
                return null;

            ChildItem szResult = null;

            // Matches the first child whose name equals itemName exactly (ordinal, case-sensitive)
            // and blanks its slot.
            for (int i = 0; i < Length; i++)
            {
                if (this[i].Name.Equals(itemName))
                {
                    szResult = this[i];
                    this[i] = null;
                    break;
                }
            }

            if (szResult == null)
            {
                return null;
            }

            // Rebuilds the array without the blanked slot. When no name matches or there are no
            // children, it returns null and changes nothing.
            ChildItem[] aits = new ChildItem[Length - 1];
            int j = 0;
            for (int i = 0; i < Length; i++)
            {
                ChildItem it = this[i];
                if (it != null)
                    aits[j++] = it;
            }
            Items = aits;
            mAreSorted = false;
            return szResult;
        }

        void SortChildren()
        {
            // Skips the sort while no add or remove has happened since the last sort.
            if (mAreSorted)
                return;

            List<ChildItem> items = new List<ChildItem>(mItems);
            items.Sort(new ChildrenComparer());
            mItems = items.ToArray();
            mAreSorted = true;
        }

        class ChildrenComparer : Comparer<ChildItem>
        {
            public override int Compare(ChildItem x, ChildItem y)
            {
                // Invariant culture, so the sort order and therefore the hash are the same under
                // any current culture.
                return string.Compare(x.Name, y.Name, StringComparison.InvariantCulture);
            }
        }

        ChildItem[] mItems;
        bool mAreSorted = false;
    }
}
