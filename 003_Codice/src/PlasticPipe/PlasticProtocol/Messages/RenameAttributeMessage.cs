/*
 * A request message carrying a version byte, a RepId, an Int64 attribute id and the new name
 * string. Deserialize reads them in the order Serialize writes them.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Renames an attribute: the RepId, the attribute id, then the new name.
    /// </summary>
    public class RenameAttributeMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public long AttributeId;
        public string NewName;
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The fixed-width Int64 goes before the string, and Deserialize reads it back in that
            // same order.
            writer.WriteInt64(AttributeId);
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
            NewName = reader.ReadString();
        }
    }
}
