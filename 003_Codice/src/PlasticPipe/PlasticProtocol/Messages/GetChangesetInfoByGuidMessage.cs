/*
 * Carries a lookup of a changeset by its GUID within one repository. Only version 0 exists, and
 * the GUID is encoded through SerializedObjectManager after the repository id.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetChangesetInfoByGuidMessage : INetworkMessage
    {
        internal RepId RepId;
        internal Guid GUID;

        internal byte Version = 0;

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
