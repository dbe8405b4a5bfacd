/*
 * Requests a page of cloud workspaces. After the method version it sends the options flags
 * narrowed to one byte, then an Int32 Offset and an Int32 Count. Deserialize reads the same fields
 * in the same order and casts the byte back to ListCloudWorkspacesOptions.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Workspaces;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ListWorkspacesMessage : INetworkMessage
    {
        public byte Version = Version00;

        public ListCloudWorkspacesOptions Options;
        public int Offset;
        public int Count;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteByte((byte)Options);
            writer.WriteInt32(Offset);
            writer.WriteInt32(Count);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Options = (ListCloudWorkspacesOptions)reader.ReadByte();
            Offset = reader.ReadInt32();
            Count = reader.ReadInt32();
        }
    }
}
