/*
 * Describes a source repository and branch together with a destination repository and its
 * credentials. Fields go out as the version byte, source RepId, branch GUID, destination
 * RepositoryInfo and credentials, and Deserialize reads them in the same sequence.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetPendingChangesetsMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId SrcRepId;
        public Guid SrcBranch;
        public RepositoryInfo DstRepInfo;
        /// <summary>
        /// The credentials travel inside the same message body, written and read by
        /// SerializedSecurityObjectManager.
        /// </summary>
        public Credentials DstAuth;

        public GetPendingChangesetsMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(SrcRepId, writer);
            SerializedObjectManager.SerializeGUID(SrcBranch, writer);
            // Deserialize passes the same false flag to DeserializeRepositoryInfo, keeping the two
            // calls matched.
            ObjectSerialization.SerializeRepositoryInfo(DstRepInfo, false, writer);
            SerializedSecurityObjectManager.SerializeCredentials(DstAuth, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            SrcRepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcBranch = SerializedObjectManager.DeserializeGUID(reader);
            DstRepInfo = ObjectSerialization.DeserializeRepositoryInfo(false, reader);
            DstAuth = SerializedSecurityObjectManager.DeserializeCredentials(reader);
        }
    }
}
