/*
 * Asks to delete a branch, identified by repository and 64-bit branch id. The Options byte exists
 * only from version 1 onward. Serialize stops after the branch id when Version is below 1, and
 * Deserialize then uses 0 for Options instead of reading another byte.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteBranchMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public long BranchId;
        public DeleteBranchOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);

            // With the default Version of 0, Options is not sent at all. A sender must set Version
            // to 1 for Options to reach the reader.
            if (Version < 1)
                return;

            // Options is narrowed to a single byte, so only enum values from 0 to 255 survive the
            // round trip.
            writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            Options = (DeleteBranchOptions)(Version < 1 ? 0 : reader.ReadByte());
        }
    }
}
