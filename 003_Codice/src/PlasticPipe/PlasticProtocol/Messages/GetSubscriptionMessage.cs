using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Request for one user's subscription to a repository.
    /// </summary>
    public class GetSubscriptionMessage : INetworkMessage
    {
        public RepId RepId;
        public SEID User;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Only version zero is accepted; the repository id comes before the user, as written.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
