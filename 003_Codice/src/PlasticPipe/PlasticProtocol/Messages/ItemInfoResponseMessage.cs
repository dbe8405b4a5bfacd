/*
 * Wraps a single item info record after a version-0 header and hands its encoding to
 * ObjectSerialization.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class ItemInfoResponseMessage : INetworkMessage
    {
        public ItemInfoResponseMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeSingleItemInfo(
                ItemInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // Reading takes the version first and then the record, matching the order Serialize
            // writes them.
            ItemInfo = ObjectSerialization.DeserializeSingleItemInfo(reader);
        }

        internal byte Version = 0;

        internal ItemInfo ItemInfo;
    }
}
