/*
 * Returns a repository's hash algorithm as a single byte after the version.
 */
using Codice.CM.Common.Serialization;
using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class HashAlgorithmTypeResponseMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteByte((byte)HashAlgorithm);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // The byte is cast straight back to HashAlgorithmType, so both sides need the same
            // enum values.
            HashAlgorithm = (HashAlgorithmType)reader.ReadByte();
        }
        public HashAlgorithmType HashAlgorithm;
        public byte Version = 0;
    }
}
