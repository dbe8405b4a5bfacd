/*
 * A request message carrying a version byte, a RepId and one Int64 attribute id. Deserialize reads
 * them back in the order Serialize writes them.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Asks for one attribute by id: the RepId, then the attribute id.
    /// </summary>
    public class GetAttributeInfoMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public long AttributeId;
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The attribute id must stay after the RepId, because Deserialize reads it in that
            // position.
            writer.WriteInt64(AttributeId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
        }
    }
}
