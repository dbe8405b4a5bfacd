/*
 * Declares three request messages that each name one branch in one repository and share the same
 * wire layout: a version byte, the RepId and the branch id as an Int64. Since the bytes are
 * identical, the receiving side can only tell them apart by which message type it expects, not
 * from the payload. Each Deserialize reads the version through the zero-version check and then
 * fills the fields in the order Serialize wrote them.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe;
using PlasticPipe.PlasticProtocol;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetFirstChangesetOnBranchMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;
        internal long BranchId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The branch id is sent as a signed 64-bit value, matching ReadInt64 in Deserialize.
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version read here replaces the field's default, so serializing the same object
            // again reproduces the layout it arrived with.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }
    }

    internal class GetParentChangesetForBranchMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;
        internal long BranchId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }
    }

    internal class GetLastChangesetOnBranchMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;
        internal long BranchId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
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
