/*
 * Serializes a list of revisions in the same layout used by the generic repository-object arrays:
 * a count, the elements, then a SEID table. Two settings fixed at construction control what each
 * revision carries: whether revision GUIDs are included, and which hash information is written.
 * Those settings are not stored in the stream. The reader must therefore be built with the same
 * values the writer used, or element boundaries will shift.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Common.Serialization
{
    internal class RevisionInfoArray : SerializationBase
    {
        internal List<RevisionInfo> Data { get { return mData; } }

        /// <summary>
        /// data may be null, in which case Serialize writes only a zero count.
        /// </summary>
        internal RevisionInfoArray(List<RevisionInfo> data,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions)
        {
            mData = data;

            mbIncludeRevGuids = includeRevGuids;
            mHashInfoSerializationOptions = hashInfoSerializationOptions;
        }

        public override void Serialize(PlasticBinaryWriter writer)
        {
            if (mData == null || mData.Count == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            int start = Environment.TickCount;

            writer.WriteInt32(Data.Count);

            var seids = new Dictionary<SEID, short>();
            // The dictionary starts empty and is filled by the serializer as revisions are
            // written. It is then written after them as the table that Deserialize resolves Owner
            // against.
            var serializator = new SerializedObjectManager(seids, true, true);

            foreach (RevisionInfo revInfo in Data)
            {
                serializator.SerializeRevisionInfo(revInfo,
                    mbIncludeRevGuids,
                    mHashInfoSerializationOptions,
                    writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seids, writer);

            mLog.InfoFormat("RevisionInfoArray[{0}] serialized in {1} ms.",
                mData.Count, Environment.TickCount - start);
        }

        public override void Deserialize(PlasticBinaryReader reader)
        {
            if (reader == null)
            {
                mData = new List<RevisionInfo>();
                return;
            }

            int start = Environment.TickCount;

            int count = reader.ReadInt32();

            mData = new List<RevisionInfo>();

            if (count <= 0)
                return;

            // No dictionary is passed on read, because the SEID table is only available after all
            // revisions have been read.
            var serializator = new SerializedObjectManager(null, true, true);

            for (int i = 0; i < count; i++)
            {
                RevisionInfo revInfo = serializator.DeserializeRevisionInfo(
                    mbIncludeRevGuids,
                    mHashInfoSerializationOptions,
                    reader);

                mData.Add(revInfo);
            }

            SEID[] resolveCache = SerializeSeids.DeserializeSeidArray(reader);

            // Owner is replaced through the table in a second pass, and null entries are skipped.
            foreach (RevisionInfo revInfo in mData)
            {
                if (revInfo == null)
                    continue;

                revInfo.Owner = SerializeSeids.ResolveSeidField(revInfo.Owner, resolveCache);
            }

            mLog.InfoFormat("RevisionInfoArray[{0}] deserialized in {1} ms.",
                mData.Count,
                Environment.TickCount - start);
        }

        readonly bool mbIncludeRevGuids;
        readonly SerializeHashInfo.Options mHashInfoSerializationOptions;
        List<RevisionInfo> mData;
    }
}
