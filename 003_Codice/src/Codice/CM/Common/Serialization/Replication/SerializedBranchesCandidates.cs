/*
 * Wraps a list of branch candidates for binary transfer as a 32-bit count, or -1 for a null list,
 * followed by each candidate written and read by a SerializedSyncObjectManager. Both directions
 * log the item count and the elapsed milliseconds.
 */
using System.Collections.Generic;

using Codice.CM.Common.Replication;

namespace Codice.CM.Common.Serialization.Replication
{
    public class SerializedBranchesCandidates : SerializationBase
    {
        public SerializedBranchesCandidates(List<BranchCandidates> data)
        {
            mData = data;
        }

        public List<BranchCandidates> Data
        {
            get { return mData; }
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            int start = System.Environment.TickCount;

            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();
            SerializeBranchesCandidates(bw, serializator);

            mLog.InfoFormat("BranchCandidates[{0}] serialized in {1} ms.",
                mData == null ? 0 : mData.Count, System.Environment.TickCount - start);
        }

        void SerializeBranchesCandidates(PlasticBinaryWriter bw,
           SerializedSyncObjectManager serializator)
        {
            if (mData == null)
            {
                // The value -1 lets the reader tell a null list from an empty one, which writes 0
                // and reads back as an empty list.
                bw.WriteInt32(-1);
                return;
            }

            bw.WriteInt32(mData.Count);
            foreach (BranchCandidates candidate in mData)
            {
                serializator.SerializedBranchCandidate(candidate, bw);
            }
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int start = System.Environment.TickCount;

            // A null reader leaves the data as it was and skips the timing log.
            if (br == null)
                return;

            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();
            DeserializeBranchesCandidates(br, serializator);

            mLog.InfoFormat("BranchCandidates[{0}] deserialized in {1} ms.",
                mData == null ? 0 : mData.Count, System.Environment.TickCount - start);
        }

        void DeserializeBranchesCandidates(PlasticBinaryReader br,
            SerializedSyncObjectManager serializator)
        {
            int length = br.ReadInt32();

            // On -1, mData is left untouched, so an instance built with a list keeps that list
            // instead of becoming null.
            if (length == -1)
                return;

            // The list is replaced only when a count is read, and a count of 0 gives an empty
            // list.
            mData = new List<BranchCandidates>();
            for (int i = 0; i < length; i++)
            {
                mData.Add(serializator.DeserializeBranchCandidates(br));
            }
        }

        List<BranchCandidates> mData = null;
    }
}
