/*
 * Changes a repository subscription. The repository, subscription type and user are written and
 * read in the same order after the version.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateSubscriptionMessage : INetworkMessage
    {
        public RepId RepId;
        public SubscriptionType Type;
        public SEID User;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            // The type is one byte here, whereas CreateSubscriptionMessage sends it as a UInt32.
            // The reader below matches this by reading a single byte.
            writer.WriteByte((byte)Type);

            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Type = (SubscriptionType)reader.ReadByte();
            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
