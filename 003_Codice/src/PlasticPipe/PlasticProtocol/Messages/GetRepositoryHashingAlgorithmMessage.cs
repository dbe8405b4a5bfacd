/*
 * Requests the hashing algorithm of a repository. The payload is just the version marker and the
 * repository id.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetRepositoryHashingAlgorithmMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
        /// <summary>
        /// The only payload after the version.
        /// </summary>
        public RepId RepId;
        public byte Version = 0;
    }
}
