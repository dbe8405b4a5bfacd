/*
 * A request message carrying two Int64 ids behind the version byte and RepId. Serialize and
 * Deserialize must keep the same field order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Removes an attribute from an object: the RepId, the object id, then the attribute id.
    /// </summary>
    public class DeleteAttributeFromObjectMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public long ObjectId;
        public long AttributeId;
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Both ids are Int64. Swapping their order on one side only would still read without
            // error but would exchange the object and attribute ids.
            writer.WriteInt64(ObjectId);
            writer.WriteInt64(AttributeId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjectId = reader.ReadInt64();
            AttributeId = reader.ReadInt64();
        }
    }
}
