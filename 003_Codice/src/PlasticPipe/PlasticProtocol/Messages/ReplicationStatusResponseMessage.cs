/*
 * Carries a ReplicationStatus behind a version-zero header. Only the version byte is handled here;
 * ReplicationStatusSerializer, reached through the static using, owns the payload layout, and its
 * serialize and deserialize calls must stay mirrored.
 */
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using static PlasticPipe.PlasticProtocol.Messages.Serialization.ReplicationHandlerMessagesSerialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicationStatusResponseMessage : INetworkMessage
    {
        public ReplicationStatus ReplicationStatus;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ReplicationStatusSerializer.SerializeReplicationStatus(ReplicationStatus, writer);
        }
        
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            ReplicationStatus = ReplicationStatusSerializer.DeserializeReplicationStatus(reader);
        }
    }
}
