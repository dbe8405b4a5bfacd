/*
 * Carries a merge-calculation request made of a MergeSource. The Version byte decides how that
 * source is encoded and whether a response-version byte follows it. Serialize and Deserialize must
 * branch on Version in the same way, because the flags passed to SerializeMergeSource and the
 * trailing byte both depend on it.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class CalculateMergeMessage : INetworkMessage
    {
        internal MergeSource MergeSource;

        internal byte Version = 3;
        internal byte MaxResponseVersion = 4;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializeMergeSource.Serialize(
                MergeSource,
                Version >= 2,
                Version >= 3,
                Version < 3 ? SerializeHashInfo.Options.None : SerializeHashInfo.Options.UseBinary,
                writer);

            if (Version >= 3)
                writer.WriteByte(MaxResponseVersion);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);
            
            MergeSource = SerializeMergeSource.Deserialize(
                Version >= 2,
                Version >= 3,
                Version < 3 ? SerializeHashInfo.Options.None : SerializeHashInfo.Options.UseBinary,
                reader);

            // Versions 0 to 2 carry no response-version byte, so a fixed value stands in: 0 for
            // version 0, and 1 for versions 1 and 2. From version 3 on, the byte that Serialize
            // wrote last is read back.
            MaxResponseVersion = Version switch
            {
                0 => 0,
                1 => 1,
                2 => 1,
                _ => reader.ReadByte()
            };
        }
    }
}
