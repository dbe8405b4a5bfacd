/*
 * Defines two changeset manipulation requests, one that moves a changeset to a branch and one that
 * deletes a changeset. Both are at version 0 and carry no MaxResponseVersion byte. Each writes the
 * version, the RepId and then its Int64 ids, and Deserialize reads them back in the same order
 * after the zero-version check.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe;
using PlasticPipe.PlasticProtocol;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class MoveChangesetMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;
        internal long ChangesetId;
        internal long BranchId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // ChangesetId is written before BranchId. Both are Int64, so reading them in the other
            // order in Deserialize would silently swap the two values.
            writer.WriteInt64(ChangesetId);
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ChangesetId = reader.ReadInt64();
            BranchId = reader.ReadInt64();
        }
    }

    internal class DeleteChangesetMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;
        internal long ChangesetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ChangesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ChangesetId = reader.ReadInt64();
        }
    }
}
