/*
 * Changes one object subscription. It uses the same layout as the create message: repository,
 * object type byte, object id, user and reason byte. Reader and writer follow the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateObjectSubscriptionMessage : INetworkMessage
    {
        public RepId RepId;
        public ObjectType ObjectType;
        public long ObjectId;
        public SEID User;
        public ObjectSubscriptionReason Reason;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // ObjectType and Reason are each narrowed to a byte, keeping only their low eight
            // bits.
            writer.WriteByte((byte)ObjectType);
            writer.WriteInt64(ObjectId);
            SerializedSecurityObjectManager.SerializeSEID(User, writer);
            writer.WriteByte((byte)Reason);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjectType = (ObjectType)reader.ReadByte();
            ObjectId = reader.ReadInt64();
            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
            // The reason byte is cast back with no range check.
            Reason = (ObjectSubscriptionReason)reader.ReadByte();
        }
    }
}
