/*
 * Asks to rename a branch. The message is the version byte, the RepId, the 64-bit branch id and
 * the new name. Deserialize reads the same four fields in that order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RenameBranchMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public long BranchId;

        public string NewName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
            // The new name comes last, so any field added later has to come after it on both sides
            // to keep the existing order.
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            NewName = reader.ReadString();
        }
    }
}
