/*
 * Looks up one object subscription for a user. The repository, object type (one byte), object id
 * and user are written and read in the same order. Here the user comes last, whereas the list
 * response puts it first.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectSubscriptionMessage : INetworkMessage
    {
        public RepId RepId;
        public ObjectType ObjectType;
        public long ObjectId;
        public SEID User;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteByte((byte)ObjectType);
            writer.WriteInt64(ObjectId);
            // The user goes after the object fields, matching the order Deserialize reads them.
            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjectType = (ObjectType)reader.ReadByte();
            ObjectId = reader.ReadInt64();
            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
