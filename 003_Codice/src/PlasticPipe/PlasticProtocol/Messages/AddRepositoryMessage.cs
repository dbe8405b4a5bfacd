/*
 * Carries a database name and a repository name behind a version byte; Deserialize reads the
 * fields back in the same order that Serialize writes them.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class AddRepositoryMessage : INetworkMessage
    {
        public string RepositoryDb;
        public string RepName;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // RepositoryDb goes before RepName, and swapping the order on either side would hand
            // each field the other's value.
            writer.WriteString(RepositoryDb);
            writer.WriteString(RepName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepositoryDb = reader.ReadString();
            RepName = reader.ReadString();
        }
    }
}
