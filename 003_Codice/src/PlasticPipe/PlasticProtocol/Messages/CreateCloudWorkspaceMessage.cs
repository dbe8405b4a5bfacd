/*
 * Sends a workspace name after the method version. Deserialize reads the version through
 * MethodVersion with only Version00 expected, then reads the name, in the same order Serialize
 * wrote them.
 */
using Codice.CM.Common.Serialization;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateCloudWorkspaceMessage : INetworkMessage
    {
        public byte Version = Version00;

        public string Name;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteString(Name);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Name = reader.ReadString();
        }
    }
}
