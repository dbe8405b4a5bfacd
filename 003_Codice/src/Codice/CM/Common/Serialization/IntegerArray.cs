/*
 * Base for serializable arrays whose element encoding is left to subclasses through Write and
 * Read. The wire form is an Int32 count followed by each element. Deserialize reads the count and
 * hands it to DeserializeForLength, which callers can also use directly when the count was read
 * elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public abstract class IntegerArray<T> : SerializationBase
    {
        //For de-serialization
        protected IntegerArray(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) 
        { 
        }

        public IntegerArray(T[] data)
        {
            mData = data;
        }

        public T[] Data
        {
            get
            {
                return mData;
            }
        }

        public int Length
        {
            get
            {
                return mData.Length;
            }
        }

        /// <summary>
        /// Only clears the mbSerializeOnSink flag inherited from SerializationBase.
        /// </summary>
        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // A null array is written as count 0, so it reads back as an empty array rather than
            // null.
            if (mData == null)
            {
                bw.WriteInt32(0);
                return;
            }

            bw.WriteInt32(Data.Length);
            foreach (T i in Data)
            {
                Write(bw, i);
            }
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // Without a reader the array becomes empty rather than staying null.
            if (br == null)
            {
                mData = new T[0];
                return;
            }

            int intLength = br.ReadInt32();
            DeserializeForLength(br, intLength);
        }

        public void DeserializeForLength(PlasticBinaryReader br, int len)
        {
            // Negative counts are rejected, and zero yields an empty array without reading
            // anything from the reader.
            if (len < 0)
                throw new InvalidDataException("Invalid array length.");

            if (len == 0)
            {
                mData = new T[0];
                return;
            }

            List<T> items = new List<T>();
            for (int i = 0; i < len; ++i)
            {
                items.Add(Read(br));
            }

            mData = items.ToArray();
        }

        protected abstract void Write(PlasticBinaryWriter bw, T value);
        protected abstract T Read(PlasticBinaryReader br);

        private T[] mData;
    }
}
