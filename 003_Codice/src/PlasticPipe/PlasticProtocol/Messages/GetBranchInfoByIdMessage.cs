/*
 * Looks up a branch by numeric id within a repository. The wire order is version, RepId, then a
 * 64-bit BranchId.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchInfoByIdMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;

        public long BranchId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // This is the same field order as IsBranchEmptyMessage and GetBranchHistoryMessage,
            // although the latter defaults to version 1.
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }
    }
}
