/*
 * Returns at most one workspace share. After the method version it sends either the share's RepId,
 * name and user SEID, or just RepId.Invalid when there is no share.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Workspaces;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class WorkspaceShareResponseMessage : INetworkMessage
    {
        public byte Version = Version00;

        public WorkspaceShareInfo WorkspaceShare;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A null share is marked with RepId.Invalid and nothing after it. Deserialize checks
            // for that id before reading a name or SEID.
            if (WorkspaceShare == null)
            {
                SerializedObjectManager.SerializeRepId(RepId.Invalid, writer);
                return;
            }

            SerializedObjectManager.SerializeRepId(WorkspaceShare.RepositoryId, writer);
            writer.WriteString(WorkspaceShare.Name);
            SerializedSecurityObjectManager.SerializeSEID(WorkspaceShare.User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId repId = SerializedObjectManager.DeserializeRepId(reader);
            if (RepId.Invalid.Equals(repId))
            {
                WorkspaceShare = null;
                return;
            }

            // Arguments are evaluated left to right, so the name is read before the SEID, matching
            // the order Serialize writes them.
            WorkspaceShare = new WorkspaceShareInfo(
                repId, reader.ReadString(),
                SerializedSecurityObjectManager.DeserializeSEID(reader));
        }
    }
}
