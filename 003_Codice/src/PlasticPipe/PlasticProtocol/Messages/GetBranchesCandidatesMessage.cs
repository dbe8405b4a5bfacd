/*
 * Requests branch candidates for a repository. It writes a version byte, the RepId, the branch
 * GUID list and one GUID to exclude, and Deserialize reads these back in that exact order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchesCandidatesMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public SerializedGuids Branches;
        public Guid ExcludedReplicationSource;

        public GetBranchesCandidatesMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Branches must be assigned before Serialize, because its own Serialize method is
            // called on it here.
            Branches.Serialize(writer);
            SerializedObjectManager.SerializeGUID(ExcludedReplicationSource, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Branches = new SerializedGuids(null);
            Branches.Deserialize(reader);
            // Read last, matching its position after the GUID list on the writing side.
            ExcludedReplicationSource = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
