/*
 * Wraps a new-objects info request for a repository. It is written as a version byte, the RepId
 * and the request's own serialized form, then read back in that order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetNewObjectsInfoMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public SerializedSyncNewObjectsInfoRequest ObjectsInfoRequest;

        public GetNewObjectsInfoMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectsInfoRequest.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // The request object is created with a null argument and then fills itself from the
            // reader, replacing any earlier value of the field.
            ObjectsInfoRequest = new SerializedSyncNewObjectsInfoRequest(null);
            ObjectsInfoRequest.Deserialize(reader);
        }
    }
}
