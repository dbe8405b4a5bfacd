/*
 * Requests changeset info by guid. The repository id, a count and each guid are written through
 * SerializedObjectManager and read back in the same order into a new list.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class GetChangesetsInfoByGuidMessage : INetworkMessage
    {
        public GetChangesetsInfoByGuidMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // GUIDS must be set before serializing because its Count is always written.
            writer.WriteInt32(GUIDS.Count);

            for(int i = 0; i < GUIDS.Count; ++i)
            {
                SerializedObjectManager.SerializeGUID(GUIDS[i], writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            int numGuids = reader.ReadInt32();
            // A negative count read from the stream throws. Zero yields an empty list, and guids
            // keep the order they were sent in.
            if (numGuids < 0)
                throw new ArgumentOutOfRangeException("numGuids");
            GUIDS = new List<Guid>();

            for(int i = 0; i < numGuids; ++i)
            {
                GUIDS.Add(SerializedObjectManager.DeserializeGUID(reader));
            }
        }

        internal byte Version = 0;

        internal RepId RepId;
        internal IList<Guid> GUIDS;
    }
}
