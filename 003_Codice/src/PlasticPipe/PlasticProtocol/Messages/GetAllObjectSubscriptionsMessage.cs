/*
 * Asks for every subscription on one object: repository, object type as a byte, then object id as
 * a 64-bit integer. The order is the same on both sides.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetAllObjectSubscriptionsMessage : INetworkMessage
    {
        public RepId RepId;
        public ObjectType ObjectType;
        public long ObjectId;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Narrowing to byte keeps only the low eight bits of ObjectType.
            writer.WriteByte((byte)ObjectType);
            writer.WriteInt64(ObjectId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjectType = (ObjectType)reader.ReadByte();
            ObjectId = reader.ReadInt64();
        }
    }
}
