/*
 * Serializes a list of repository objects as a count, then each element through the subclass hook,
 * then a table of the SEIDs the elements referenced. One SerializedObjectManager is shared across
 * all elements, so SEIDs are collected into a single dictionary on write. On read, the elements
 * come back first, and their Owner fields are swapped for entries of the trailing table
 * afterwards, because that table follows every element in the stream. Subclasses supply only the
 * per-element format and a name for the log.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Common.Serialization
{
    internal abstract class RepObjectInfoArray<T> : SerializationBase
       where T : RepObjectInfo
    {
        protected abstract void SerializeRepObjectInfoElement(
            PlasticBinaryWriter bw,
            SerializedObjectManager serializator,
            T repObjectInfo);

        protected abstract T DeserializeRepObjectInfoElement(
            PlasticBinaryReader br,
            SerializedObjectManager serializator);

        protected abstract string Name { get; }

        internal RepObjectInfoArray(IList data)
        {
            mData = data;
        }

        internal IList Data { get { return mData; } }

        ///////////////////////////////

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // Null and empty both write a count of 0 and no SEID table. Deserialize returns on a
            // count of 0 before reading any table, so the two sides stay in step.
            if (mData == null || mData.Count == 0)
            {
                bw.WriteInt32(0);
                return;
            }

            int start = Environment.TickCount;

            bw.WriteInt32(Data.Count);

            var seids = new Dictionary<SEID, short>();
            var serializator = new SerializedObjectManager(seids, true, true);

            foreach (T repObjectInfo in Data)
            {
                SerializeRepObjectInfoElement(bw, serializator, repObjectInfo);
            }

            SerializeSeids.SerializeSeidIndexCache(seids, bw);

            mLog.InfoFormat("{0} [{1}] serialized in {2} ms.",
                Name, mData.Count, Environment.TickCount - start);
        }

        ///////////////////////////////

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A null reader yields an empty list instead of a read.
            if (br == null)
            {
                mData = new ArrayList();
                return;
            }

            int start = Environment.TickCount;

            int counter = br.ReadInt32();

            mData = new ArrayList();

            if (counter <= 0)
                return;

            var serializator = new SerializedObjectManager(null, true, true);

            for (int i = 0; i < counter; i++)
            {
                T repObjectInfo = DeserializeRepObjectInfoElement(br, serializator);

                mData.Add(repObjectInfo);
            }

            SEID[] resolveCache = SerializeSeids.DeserializeSeidArray(br);

            // Owner can only be resolved once the whole table has been read, which is why this is
            // a second pass over the list.
            foreach (T repObjectInfo in mData)
            {
                if (repObjectInfo == null)
                    continue;

                repObjectInfo.Owner = SerializeSeids.ResolveSeidField(
                    repObjectInfo.Owner, resolveCache);
            }

            mLog.InfoFormat("{0} [{1}] deserialized in {2} ms.",
                Name, mData.Count,
                Environment.TickCount - start);
        }

        IList mData = null;
    }
}
