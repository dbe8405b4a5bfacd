/*
 * Carries a repository type, but the type only travels from version one on; with the default
 * version zero the message is just the version byte.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetRepositoryListMessage : INetworkMessage
    {
        public RepositoryType RepositoryType = RepositoryType.VCS;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Version must be set to One for RepositoryType to reach the peer.
            if (Version == 0)
                return;

            writer.WriteByte((byte)RepositoryType);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            if (Version == 0)
            {
                // No type byte follows a version-zero header, so VCS is assumed.
                RepositoryType = RepositoryType.VCS;
                return;
            }

            RepositoryType = (RepositoryType)reader.ReadByte();
        }
    }
}
