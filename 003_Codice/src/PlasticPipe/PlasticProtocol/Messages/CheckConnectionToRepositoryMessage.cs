/*
 * Sends the name of a repository to check: the version marker first, then the repository name as
 * one string.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CheckConnectionToRepositoryMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteString(RepName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepName = reader.ReadString();
        }
        /// <summary>
        /// The only payload after the version. It is written and read as a single string.
        /// </summary>
        public string RepName;
        public byte Version = 0;
    }
}
