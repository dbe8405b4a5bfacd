/*
 * Asks for a subscription on one object: the repository, the object's type and id, the user and
 * the reason. Serialize writes these in a fixed order, and Deserialize reads them in the same
 * order. The object type and the reason each travel as a single byte.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateObjectSubscriptionMessage : INetworkMessage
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
            // Casting to byte keeps only the low eight bits, so ObjectType values must fit in
            // 0–255 to round-trip unchanged.
            writer.WriteByte((byte)ObjectType);
            writer.WriteInt64(ObjectId);
            SerializedSecurityObjectManager.SerializeSEID(User, writer);
            // Reason is narrowed to one byte in the same way.
            writer.WriteByte((byte)Reason);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjectType = (ObjectType)reader.ReadByte();
            ObjectId = reader.ReadInt64();
            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
            // The byte is cast straight back to the enum with no range check.
            Reason = (ObjectSubscriptionReason)reader.ReadByte();
        }
    }
}
