/*
 * Carries a SerializedSyncNewObjectsInfoResponse payload after a version-zero header; the payload
 * handles its own layout on both sides, and this class writes and checks only the version byte.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedSyncNewObjectsInfoResponseResponseMessage : INetworkMessage
    {
        public SerializedSyncNewObjectsInfoResponse ObjectsInfoResponse;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectsInfoResponse.Serialize(writer);
        }
        
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // The payload's constructor gets null here, and all of its content comes from the
            // stream.
            ObjectsInfoResponse = new SerializedSyncNewObjectsInfoResponse(null);
            ObjectsInfoResponse.Deserialize(reader);
        }
    }
}
