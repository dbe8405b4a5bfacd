/*
 * Writes a repository name and, from version one on, a repository type byte, so the version byte
 * decides how long the message is on the wire.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateRepositoryMessage : INetworkMessage
    {
        public string RepName;
        public RepositoryType RepType;

        public byte Version = (byte)MethodVersionVersion.One;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteString(RepName);

            // Version zero stops after the name, so RepType is not sent at all.
            if (Version == 0)
                return;

            writer.WriteByte((byte)RepType);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepName = reader.ReadString();

            // A version-zero message has no type byte, so the reader uses type value 1 instead of
            // reading past the name.
            RepType = (RepositoryType)(Version == 0 ?
                1 : reader.ReadByte());
        }
    }
}
