/*
 * Sends a SerializedReplicationSyncStatus payload after a version-zero header; the payload writes
 * itself, and on receipt a fresh instance reads itself from the stream.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedReplicationSyncStatusResponseMessage : INetworkMessage
    {
        public SerializedReplicationSyncStatus ReplicationSyncStatus;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ReplicationSyncStatus.Serialize(writer);
        }
        
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // Any earlier value in the field is replaced by a new instance rather than refilled.
            ReplicationSyncStatus = new SerializedReplicationSyncStatus(null);
            ReplicationSyncStatus.Deserialize(reader);
        }
    }
}
