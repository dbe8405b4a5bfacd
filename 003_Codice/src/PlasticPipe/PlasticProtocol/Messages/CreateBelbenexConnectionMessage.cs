/*
 * Carries the fields for creating a connection: the source repository and name, a path, the target
 * server and repository, a target id and a target type. Nothing on the wire marks which field is
 * which, so Serialize and Deserialize must handle the fields in identical order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Workspaces;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateBelbenexConnectionMessage : INetworkMessage
    {
        public byte Version = Version00;

        public RepId RepId;
        public string Name;
        public string Path;
        public string TargetServer;
        public RepId TargetRepId;
        public int TargetId;
        public BelbenexConnectionTargetType TargetType;

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Name = reader.ReadString();
            Path = reader.ReadString();
            TargetServer = reader.ReadString();
            TargetRepId = SerializedObjectManager.DeserializeRepId(reader);
            TargetId = reader.ReadInt32();
            // TargetType is sent as a single byte and cast back to the enum, so only enum values
            // from 0 to 255 survive the round trip.
            TargetType = (BelbenexConnectionTargetType)reader.ReadByte();
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(Name);
            writer.WriteString(Path);
            writer.WriteString(TargetServer);
            SerializedObjectManager.SerializeRepId(TargetRepId, writer);
            writer.WriteInt32(TargetId);
            writer.WriteByte((byte)TargetType);
        }
    }
}
