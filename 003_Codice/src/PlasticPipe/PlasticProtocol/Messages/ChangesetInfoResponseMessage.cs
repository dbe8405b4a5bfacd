/*
 * Wraps a single changeset info record and hands its encoding to ObjectSerialization after a
 * version-0 header.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class ChangesetInfoResponseMessage : INetworkMessage
    {
        public ChangesetInfoResponseMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeSingleChangesetInfo(
                CsetInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            CsetInfo = ObjectSerialization.DeserializeSingleChangesetInfo(reader);
        }

        internal byte Version = 0;

        /// <summary>
        /// Holds the one record sent or received; its wire layout is defined by
        /// ObjectSerialization, not by this class.
        /// </summary>
        internal ChangesetInfo CsetInfo;
    }
}
