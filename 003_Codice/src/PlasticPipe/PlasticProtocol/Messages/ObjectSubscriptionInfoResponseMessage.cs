/*
 * Returns one object subscription or none. Instead of a separate flag, the object id doubles as a
 * presence marker: -5 is written when there is no subscription, and the reader maps it back to
 * null. Otherwise the id is followed by user, repository, type byte and reason byte.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ObjectSubscriptionInfoResponseMessage : INetworkMessage
    {
        public ObjectSubscriptionInfo ObjectSubscriptionInfo;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (ObjectSubscriptionInfo == null)
            {
                // Only the marker is written. No further fields follow for a null subscription.
                writer.WriteInt64(-5L);
            }
            else
            {
                // The id goes first so the reader can check it against the marker before parsing
                // anything else.
                writer.WriteInt64(ObjectSubscriptionInfo.ObjectId);
                SerializedSecurityObjectManager.SerializeSEID(ObjectSubscriptionInfo.User, writer);
                SerializedObjectManager.SerializeRepId(ObjectSubscriptionInfo.RepId, writer);
                writer.WriteByte((byte)ObjectSubscriptionInfo.ObjectType);
                writer.WriteByte((byte)ObjectSubscriptionInfo.Reason);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // Object initializers run in the order written, so User is read before RepId and then
            // the two bytes. This matches the order Serialize wrote them after the id.
            long objectId = reader.ReadInt64();
            if (objectId == -5L)
            {
                ObjectSubscriptionInfo = null;
            }
            else ObjectSubscriptionInfo = new ObjectSubscriptionInfo()
            {
                User = SerializedSecurityObjectManager.DeserializeSEID(reader),
                RepId = SerializedObjectManager.DeserializeRepId(reader),
                ObjectId = objectId,
                ObjectType = (ObjectType)reader.ReadByte(),
                Reason = (ObjectSubscriptionReason)reader.ReadByte()
            };
        }
    }
}
