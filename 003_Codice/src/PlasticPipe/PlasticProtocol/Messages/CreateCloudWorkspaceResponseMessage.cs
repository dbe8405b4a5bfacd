/*
 * Answers with one repository id: a method version followed by a RepId, read back in that order.
 * Version starts at Version00, and Deserialize replaces it with the value it reads.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateCloudWorkspaceResponseMessage : INetworkMessage
    {
        public byte Version = Version00;

        public RepId RepId;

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
    }
}
