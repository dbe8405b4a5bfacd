/*
 * A request message carrying a version byte, a RepId and an attribute name. Deserialize reads them
 * back in the order Serialize writes them.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Asks for one attribute by name: the RepId, then the name.
    /// </summary>
    public class GetAttributeInfoByNameMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public string AttributeName;
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The name is the final field; it is written with WriteString and read back with the
            // matching ReadString.
            writer.WriteString(AttributeName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeName = reader.ReadString();
        }
    }
}
