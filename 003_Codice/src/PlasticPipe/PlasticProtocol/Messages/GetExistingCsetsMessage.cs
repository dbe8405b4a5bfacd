/*
 * Asks about a list of changeset GUIDs within one repository. It writes a version byte, the RepId
 * and the serialized GUID list, and reads them back in the same order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetExistingCsetsMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public SerializedGuids Guids;

        public GetExistingCsetsMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            Guids.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // A new SerializedGuids, constructed with null, receives the list read from the
            // stream.
            Guids = new SerializedGuids(null);
            Guids.Deserialize(reader);
        }
    }
}
