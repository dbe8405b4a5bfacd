/*
 * Requests a changeset tree for an item against a merge source. From version 1 the message also
 * carries a maximum response version byte and writes the merge source with the binary hash option;
 * version 0 uses no option.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class GetChangesetTreeForVirtualRevisionMessage : INetworkMessage
    {
        public GetChangesetTreeForVirtualRevisionMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            // version 1: added MergeSource serialization options

            MethodVersion.Serialize(writer, Version);

            // The byte sits right after the version header, so the reader must take it before the
            // merge source.
            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializeMergeSource.Serialize(
                MergeSource,
                false,
                Version >= 1,
                Version < 1 ?
                    SerializeHashInfo.Options.None : SerializeHashInfo.Options.UseBinary,
                writer);

            writer.WriteInt64(ItemId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            // A version-0 message carries no such byte, so MaxResponseVersion becomes 0 instead of
            // keeping its default of 3.
            MaxResponseVersion = Version >= 1 ?
                reader.ReadByte() : (byte)0;

            MergeSource = SerializeMergeSource.Deserialize(
                false,
                Version >= 1,
                Version < 1 ?
                    SerializeHashInfo.Options.None : SerializeHashInfo.Options.UseBinary,
                reader);

            ItemId = reader.ReadInt64();
        }

        internal byte Version = 1;
        internal byte MaxResponseVersion = 3; // default to 3

        internal MergeSource MergeSource;
        internal long ItemId;
    }
}
