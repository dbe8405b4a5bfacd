/*
 * Requests merge links for a repository by sending its id and a starting point in UTC ticks after
 * a version-0 header.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class GetMergeLinksMessage : INetworkMessage
    {
        public GetMergeLinksMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Ticks go on the wire as an unsigned 64-bit value, so the reader must use ReadUInt64
            // to match.
            writer.WriteUInt64(FromUtcTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            FromUtcTicks = reader.ReadUInt64();
        }

        internal byte Version = 0;

        internal RepId RepId;
        internal ulong FromUtcTicks;
    }
}
