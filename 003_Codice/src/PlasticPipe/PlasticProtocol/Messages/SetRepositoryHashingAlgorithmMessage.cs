/*
 * Sets the hashing algorithm of a repository. It sends the version, the repository id and then the
 * algorithm as a byte.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SetRepositoryHashingAlgorithmMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Cast to a byte, so the enum values must fit in 0–255 and must match the reader's
            // cast back to HashAlgorithmType.
            writer.WriteByte((byte)HashAlgorithm);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            HashAlgorithm = (HashAlgorithmType)reader.ReadByte();
        }
        public RepId RepId;
        public HashAlgorithmType HashAlgorithm;

        public byte Version = 0;
    }
}
