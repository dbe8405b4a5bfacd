/*
 * Carries a request to set the revision type of one item in a repository. It is written as the
 * version byte, the repository id, a 64-bit item id and the enum as a 32-bit integer, and it is
 * read back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ChangeRevisionTypeMessage : INetworkMessage
    {
        internal RepId RepId;
        internal long ItemId;
        internal EnumRevisionType RevisionType;

        internal byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ItemId);
            // The enum travels as its underlying int. On the reading side, a value the enum does
            // not define still casts without error.
            writer.WriteInt32((int)RevisionType);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ItemId = reader.ReadInt64();
            RevisionType = (EnumRevisionType)reader.ReadInt32();
        }
    }
}
