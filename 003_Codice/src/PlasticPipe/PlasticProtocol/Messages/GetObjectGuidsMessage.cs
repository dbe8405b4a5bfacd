/*
 * Sends a repository id and an array of object ids after a version-0 header, with LongArray
 * handling the array encoding.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class GetObjectGuidsMessage : INetworkMessage
    {
        public GetObjectGuidsMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            LongArray.Serialize(ObjIds, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // The id array must be read after the repository id because Serialize writes them in
            // that order.
            ObjIds = LongArray.Deserialize(reader);
        }

        internal byte Version = 0;

        internal RepId RepId;
        internal long[] ObjIds;
    }
}
