/*
 * Sends one repository name behind a version byte that defaults to one. The reader goes through
 * DeserializeCheckVersionZeroOrOne, and the name layout is the same whichever version arrives.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetRepositoryInfoByNameMessage : INetworkMessage
    {
        public string RepName;

        public byte Version = (byte)MethodVersionVersion.One;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteString(RepName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepName = reader.ReadString();
        }
    }
}
