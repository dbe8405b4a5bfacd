/*
 * Sends one repository name behind a version byte that defaults to one; the reader checks the
 * version first and then reads the name.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CheckRepositoryExistsMessage : INetworkMessage
    {
        public string RepName;

        /// <summary>
        /// A change to this default has to match the version check in Deserialize.
        /// </summary>
        public byte Version = (byte)MethodVersionVersion.One;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteString(RepName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            RepName = reader.ReadString();
        }
    }
}
