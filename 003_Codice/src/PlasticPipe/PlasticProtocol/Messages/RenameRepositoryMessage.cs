/*
 * Carries a repository identifier and its new name after a version-zero header; Deserialize reads
 * the identifier and then the name, in the order that Serialize writes them.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RenameRepositoryMessage : INetworkMessage
    {
        public RepId RepId;
        public string NewName;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // NewName is a plain string that follows the identifier's encoding.
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            NewName = reader.ReadString();
        }
    }
}
