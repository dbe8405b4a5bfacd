/*
 * Carries a request for the latest names of several items in one repository. The version is fixed
 * at 0, and the item ids are encoded as one array by LongArray after the repository id.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetLastItemNamesMessage : INetworkMessage
    {
        internal RepId RepId;
        internal long[] ItemIds;

        internal byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            LongArray.Serialize(ItemIds, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ItemIds = LongArray.Deserialize(reader);
        }
    }
}
