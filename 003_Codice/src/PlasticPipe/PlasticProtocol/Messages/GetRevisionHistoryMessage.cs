/*
 * Carries a request for the revision history of one item in a repository. From version 2, a
 * response-version byte follows the version. For older versions, Deserialize uses the message
 * version itself as the response version.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetRevisionHistoryMessage : INetworkMessage
    {
        internal RepId RepId;
        internal long ItemId;

        internal byte Version = 2;
        internal byte MaxResponseVersion = 4;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ItemId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);
            MaxResponseVersion = (Version >= 2) ? reader.ReadByte() : Version;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ItemId = reader.ReadInt64();
        }
    }
}
