/*
 * Carries a repository id and a branch id after a version-0 header, and reads them back in the
 * same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class GetNotMergedHeadsOnBranchMessage : INetworkMessage
    {
        public GetNotMergedHeadsOnBranchMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The branch id takes a fixed 64 bits, which keeps the reader aligned with the stream
            // when it calls ReadInt64.
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }

        internal byte Version = 0;

        internal RepId RepId;
        internal long BranchId;
    }
}
