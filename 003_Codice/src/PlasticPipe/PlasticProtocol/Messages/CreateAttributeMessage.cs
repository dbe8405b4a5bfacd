/*
 * A request message travels through INetworkMessage. The client fills the public fields and
 * Serialize writes them after the version byte. The server's Deserialize then reads them back in
 * the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Creates an attribute: the RepId, then the AttributeInfo as ObjectSerialization writes it.
    /// </summary>
    public class CreateAttributeMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 0 on a new instance; Deserialize overwrites it with what
        /// MethodVersion.DeserializeCheckVersionZero returns.
        /// </summary>
        public byte Version = 0;
        public RepId RepId;
        public AttributeInfo AttributeInfo;
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleAttributeInfo(AttributeInfo, writer);
        }

        /// <summary>
        /// Reads in exactly the order Serialize writes. Changing one side alone would misread every
        /// later field.
        /// </summary>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeInfo = ObjectSerialization.DeserializeSingleAttributeInfo(reader);
        }
    }
}
