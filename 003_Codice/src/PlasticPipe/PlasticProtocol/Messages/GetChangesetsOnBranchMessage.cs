/*
 * Identifies a branch in a repository by RepId and GUID. The wire layout is a version byte, the
 * RepId, then the GUID, read back in that order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Has only the implicit parameterless constructor; ResolveChangesetMessage inherits this
    /// layout unchanged.
    /// </summary>
    public class GetChangesetsOnBranchMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public Guid Guid;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(Guid, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Guid = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
