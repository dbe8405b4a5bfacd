/*
 * Asks to move a branch head to a changeset. The message is the version byte, the RepId, then the
 * branch id and the changeset id as two Int64 values. Deserialize reads them in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateBranchHeadMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public long BranchId;
        public long ChangesetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
            // Both ids are plain Int64 values, so swapping these two writes without swapping the
            // reads would exchange them on the reader side.
            writer.WriteInt64(ChangesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            ChangesetId = reader.ReadInt64();
        }
    }
}
