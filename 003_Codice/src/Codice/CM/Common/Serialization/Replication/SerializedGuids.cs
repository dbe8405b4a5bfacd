/*
 * Wraps a list of GUIDs and hands its writing and reading to SerializedSyncObjectManager, which
 * stores a count of -1 for a null list followed by each GUID. Both directions log the list size
 * and elapsed milliseconds.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Serialization.Replication
{
    public class SerializedGuids : SerializationBase
    {
        private List<Guid> mData = null;

        public SerializedGuids(List<Guid> data)
        {
            mData = data;
        }

        public List<Guid> Data { get { return mData; } }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            int currentTick = System.Environment.TickCount;

            SerializedSyncObjectManager serializator = 
                new SerializedSyncObjectManager();

            serializator.SerializedGuids(mData, bw);

            mLog.InfoFormat("SerializedGuids[{0}] serialized in {1} ms.",
                mData == null ? 0 : mData.Count,
                System.Environment.TickCount - currentTick);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int currentTick = System.Environment.TickCount;

            // A null reader returns early, leaving Data as it was and skipping the log.
            if (br == null)
                return;

            SerializedSyncObjectManager serializator =
                new SerializedSyncObjectManager();

            // Replaces Data with whatever was read, including null for the -1 marker.
            mData = serializator.DeserializeGuids(br);

            mLog.InfoFormat("SerializedGuids[{0}] deserialized in {1} ms.",
                mData == null ? 0 : mData.Count,
                System.Environment.TickCount - currentTick);
        }
    }
}
