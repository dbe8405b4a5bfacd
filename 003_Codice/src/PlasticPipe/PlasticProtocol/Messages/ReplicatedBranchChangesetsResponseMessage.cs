/*
 * Wraps a ReplicatedBranchChangesets payload behind a version-zero header. This class handles only
 * the version byte, and ReplicatedBranchChangesetsSerializer lays out the payload; note that it
 * takes the writer first and the object second.
 */
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicatedBranchChangesetsResponseMessage : INetworkMessage
    {
        public ReplicatedBranchChangesets BranchChangesets;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ReplicatedBranchChangesetsSerializer.Serialize(writer, BranchChangesets);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            BranchChangesets = ReplicatedBranchChangesetsSerializer.Deserialize(reader);
        }
    }
}
