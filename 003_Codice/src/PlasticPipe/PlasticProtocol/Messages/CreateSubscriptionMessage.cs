/*
 * Asks for a repository-level subscription of a given type for a user. The fields are written
 * repository, type, user, and they are read back in that order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateSubscriptionMessage : INetworkMessage
    {
        public RepId RepId;
        public SubscriptionType Type;
        public SEID User;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            // Type is narrowed to a byte and then written as a four-byte UInt32, and Deserialize
            // reads a UInt32 back. The two sides must stay in step. UpdateSubscriptionMessage
            // writes the same field as a single byte instead.
            writer.WriteUInt32((byte)Type);

            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Type = (SubscriptionType)reader.ReadUInt32();
            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
