/*
 * Wraps a ReplicatedChangesetInfo behind a version-zero header. After the version byte,
 * ReplicatedChangesetInfoSerializer writes and reads the whole payload, so layout changes belong
 * there, while a new version here means changing Serialize and Deserialize together.
 */
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicatedChangesetInfoResponseMessage : INetworkMessage
    {
        public ReplicatedChangesetInfo ChangesetInfo;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ReplicatedChangesetInfoSerializer.Serialize(writer, ChangesetInfo);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            ChangesetInfo = ReplicatedChangesetInfoSerializer.Deserialize(reader);
        }
    }
}
