/*
 * Requests a package for a repository branch, named by GUID, with replication parameters and, from
 * version one on, the highest package version the requester supports. The optional Int32 is
 * appended after the replication parameters, so the version-zero layout is a prefix of the
 * version-one layout.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class StartGetPackageMessage : INetworkMessage
    {
        public RepositoryInfo RepInfo;
        public System.Guid Branch;
        public ReplicationParameters ReplicationParameters;
        public int MaxPackageVersionSupported;

        public byte Version = (byte)MethodVersionVersion.One;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The false argument matches the one that Deserialize passes to
            // DeserializeRepositoryInfo.
            PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.SerializeRepositoryInfo(RepInfo, false, writer);
            SerializedObjectManager.SerializeGUID(Branch, writer);
            ReplicationParametersSerializer.SerializeReplicationParameters(ReplicationParameters, writer);

            if (Version >= (byte)MethodVersionVersion.One)
                writer.WriteInt32(MaxPackageVersionSupported);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepInfo = PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.DeserializeRepositoryInfo(
                false, reader);
            Branch = SerializedObjectManager.DeserializeGUID(reader);
            ReplicationParameters = ReplicationParametersSerializer.DeserializeReplicationParameters(reader);

            // A version-zero sender states no maximum, so the field becomes 0.
            MaxPackageVersionSupported = Version >= (byte)MethodVersionVersion.One ?
                reader.ReadInt32() : 0;
        }
    }
}
