/*
 * Asks for a repository's main branch, sending only the version byte and the RepId.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetMainBranchMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Because nothing else is written, these bytes match GetBranchListMessage exactly. Any
            // field added here has to be read in the same position in Deserialize.
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }
}
