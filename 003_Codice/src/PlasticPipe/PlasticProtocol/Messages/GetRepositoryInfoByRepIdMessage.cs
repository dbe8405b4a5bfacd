/*
 * Requests repository information by RepId. The payload is the version followed by the id.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetRepositoryInfoByRepIdMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
        public RepId RepId;
        /// <summary>
        /// Defaults to 1. The id is written and read the same way whatever this value is.
        /// </summary>
        public byte Version = 1;
    }
}
