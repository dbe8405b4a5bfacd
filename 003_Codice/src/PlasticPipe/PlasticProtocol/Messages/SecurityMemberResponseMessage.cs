/*
 * Returns one security member or none. A leading byte of 1 or 0 marks presence, and a present
 * member follows as its name and then its group flag.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SecurityMemberResponseMessage : INetworkMessage
    {
        public SecurityMember SecurityMember;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            int nonNull = 1;
            int isNull = 0;
            MethodVersion.Serialize(writer, Version);
            // A null member writes only the 0 byte.
            if (SecurityMember == null) 
            {
                writer.WriteByte((byte)isNull);
            } 
            else 
            {
                writer.WriteByte((byte)nonNull);
                writer.WriteString(SecurityMember.Name);
                writer.WriteBool(SecurityMember.IsGroup);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            byte isNull = reader.ReadByte();
            // On 0 the method returns without assigning, so SecurityMember stays as it was. Any
            // other byte is treated as present.
            if (isNull == 0) return;
            // The name is read before the flag because arguments are evaluated left to right.
            SecurityMember = new SecurityMember(reader.ReadString(), reader.ReadBoolean());
        }
    }
}
