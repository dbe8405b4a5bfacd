/*
 * Asks for the branches of a repository. The message is just the version byte and the RepId, and
 * they are read back in the same order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchListMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // Nothing follows the RepId, so GetMainBranchMessage has an identical layout.
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }
}
