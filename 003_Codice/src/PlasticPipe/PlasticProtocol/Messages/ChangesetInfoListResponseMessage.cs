/*
 * Sends a list of changeset info records as one array after a version-0 header, and rebuilds the
 * list from that array on the receiving side.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class ChangesetInfoListResponseMessage : INetworkMessage
    {
        public ChangesetInfoListResponseMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // ToArray is called directly on ChangesetsInfo, so the list must be set before
            // serializing.
            ObjectSerialization.SerializeChangesetInfoArray(
                ChangesetsInfo.ToArray(), writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // The deserialized array is copied into a new List, so the receiver ends up with the
            // same list type the sender held.
            ChangesetsInfo = new List<ChangesetInfo>(
                ObjectSerialization.DeserializeChangesetInfoArray(reader));
        }

        internal byte Version = 0;

        internal List<ChangesetInfo> ChangesetsInfo;
    }
}
