/*
 * Returns the object subscriptions as a length-prefixed list. Each entry is written as user,
 * repository, object type byte, object id and reason byte, and read back field by field in the
 * same order. Its field order differs from the single-entry response, so the two must not share
 * parsing code.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ObjectSubscriptionInfoListResponseMessage : INetworkMessage
    {
        public List<ObjectSubscriptionInfo> ObjectSubscriptionInfoList;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The list must be non-null here. An empty list writes just a count of 0.
            writer.WriteInt32(ObjectSubscriptionInfoList.Count);
            foreach (ObjectSubscriptionInfo objSubscription in ObjectSubscriptionInfoList)
            {
                // Each entry starts with the user, unlike the create and update messages, which
                // start with the repository.
                SerializedSecurityObjectManager.SerializeSEID(objSubscription.User, writer);
                SerializedObjectManager.SerializeRepId(objSubscription.RepId, writer);
                writer.WriteByte((byte)objSubscription.ObjectType);
                writer.WriteInt64(objSubscription.ObjectId);
                writer.WriteByte((byte)objSubscription.Reason);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int length = reader.ReadInt32();
            // A negative count can only come from a malformed stream, so it is rejected before any
            // allocation. A count of 0 yields an empty list, not null.
            if (length < 0)
                throw new InvalidDataException("Invalid object subscription count: " + length);
            ObjectSubscriptionInfoList = new List<ObjectSubscriptionInfo>();
            for (int i = 0; i < length; i++)
            {
                // A fresh object is created for each entry, so no entry shares state with another.
                ObjectSubscriptionInfo objSubscription = new ObjectSubscriptionInfo();
                objSubscription.User = SerializedSecurityObjectManager.DeserializeSEID(reader);
                objSubscription.RepId = SerializedObjectManager.DeserializeRepId(reader);
                objSubscription.ObjectType = (ObjectType)reader.ReadByte();
                objSubscription.ObjectId = reader.ReadInt64();
                objSubscription.Reason = (ObjectSubscriptionReason)reader.ReadByte();
                ObjectSubscriptionInfoList.Add(objSubscription);
            }
        }
    }
}
