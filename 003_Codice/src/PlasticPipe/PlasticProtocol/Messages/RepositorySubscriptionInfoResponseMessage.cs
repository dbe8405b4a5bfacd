/*
 * Returns a repository subscription or none. A leading byte of 0 or 1 marks absence or presence.
 * When present, the repository, user and subscription type (one byte) follow in that order on both
 * sides.
 */
using System;

using Codice.CM.Common;

using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RepositorySubscriptionInfoResponseMessage : INetworkMessage
    {
        public SubscriptionInfo SubscriptionInfo;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The flag is written even when nothing follows, so the reader always knows whether to
            // parse further.
            writer.WriteByte((SubscriptionInfo == null ? (byte)0 : (byte)1));
            if (SubscriptionInfo == null)
                return;

            SerializedObjectManager.SerializeRepId(SubscriptionInfo.RepId, writer);
            SerializedSecurityObjectManager.SerializeSEID(SubscriptionInfo.User, writer);
            // This type is one byte here, while CreateSubscriptionMessage writes it as a UInt32.
            writer.WriteByte((byte)SubscriptionInfo.SubscriptionType);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // Only 0 means absent. Any other byte is treated as present.
            if (reader.ReadByte() == 0)
            {
                SubscriptionInfo = null;
            }
            else
            {
                // The repository is read into a local first. The initializer below names User
                // first, and the wire order puts the repository ahead of the user.
                RepId repId = SerializedObjectManager.DeserializeRepId(reader);
                SubscriptionInfo = new SubscriptionInfo()
                {
                    User = SerializedSecurityObjectManager.DeserializeSEID(reader),
                    RepId = repId,
                    SubscriptionType = (SubscriptionType)reader.ReadByte()
                };
            }
        }
    }
}
