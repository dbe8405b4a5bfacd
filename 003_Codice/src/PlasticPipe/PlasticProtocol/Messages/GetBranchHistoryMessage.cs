/*
 * Requests a branch's history by RepId and 64-bit branch id. Version defaults to 1, matching the
 * DeserializeCheckVersionOne call in Deserialize, and the three fields are read in the order they
 * are written.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchHistoryMessage : INetworkMessage
    {
        public byte Version = 1;
        public RepId RepId;

        public long BranchId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }
    }
}
