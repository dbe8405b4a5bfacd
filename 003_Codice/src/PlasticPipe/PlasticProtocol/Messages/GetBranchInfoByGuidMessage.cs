/*
 * Looks up a branch by its GUID within a repository. The RepId and the GUID both go through
 * SerializedObjectManager, and Deserialize reads version, repository and GUID in the same order
 * Serialize writes them.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchInfoByGuidMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;

        /// <summary>
        /// Sent with the same GUID encoding that GuidMessage uses.
        /// </summary>
        public Guid GUID;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(GUID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            GUID = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
