/*
 * Carries a PendingChangesets object behind a version-zero header. PendingChangesetsSerializer,
 * reached through the static using of ReplicationHandlerMessagesSerialization, owns the layout of
 * the object, so this class only writes and checks the version byte.
 */
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using static PlasticPipe.PlasticProtocol.Messages.Serialization.ReplicationHandlerMessagesSerialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class PendingChangesetsResponseMessage : INetworkMessage
    {
        public PendingChangesets PendingChangesets;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            PendingChangesetsSerializer.Serialize(PendingChangesets, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            PendingChangesets = PendingChangesetsSerializer.Deserialize(reader);
        }
    }
}
