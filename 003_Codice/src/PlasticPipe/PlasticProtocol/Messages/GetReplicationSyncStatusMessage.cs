/*
 * Asks for the replication sync status between a local and a remote repository. It writes the
 * version byte, both RepositoryInfo values, the remote credentials and a branches filter.
 * Deserialize reads the same five items in that order through the same helpers.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Replication;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetReplicationSyncStatusMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepositoryInfo RepInfo;
        public RepositoryInfo RemoteRepInfo;
        public Credentials RemoteAuth;
        public BranchesFilter Filter;

        public GetReplicationSyncStatusMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeRepositoryInfo(RepInfo, false, writer);
            // The remote repository comes second; swapping these two writes or reads would swap
            // local and remote on the receiving side.
            ObjectSerialization.SerializeRepositoryInfo(RemoteRepInfo, false, writer);
            SerializedSecurityObjectManager.SerializeCredentials(RemoteAuth, writer);
            serializedSyncObjectManager.SerializeBranchesFilter(Filter, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepInfo = ObjectSerialization.DeserializeRepositoryInfo(false, reader);
            RemoteRepInfo = ObjectSerialization.DeserializeRepositoryInfo(false, reader);
            RemoteAuth = SerializedSecurityObjectManager.DeserializeCredentials(reader);
            Filter = serializedSyncObjectManager.DeserializeBranchesFilter(reader);
        }

        /// <summary>
        /// A per-instance manager created by the field initializer, so it is ready for either
        /// Serialize or Deserialize.
        /// </summary>
        SerializedSyncObjectManager serializedSyncObjectManager =
            new SerializedSyncObjectManager();
    }
}
