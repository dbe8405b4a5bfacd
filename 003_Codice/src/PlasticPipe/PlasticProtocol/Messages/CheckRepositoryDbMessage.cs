/*
 * Identifies a repository for a database check request. The payload is the version marker followed
 * by the repository's RepId.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CheckRepositoryDbMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // Reading the id straight after the version mirrors the write order in Serialize.
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
        public RepId RepId;
        public byte Version = 0;
    }
}
