/*
 * Returns security members as a count followed by, for each member, its name and whether it is a
 * group. Deserialize collects the members into a list and converts it to an array only after every
 * entry is read.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SecurityMemberArrayResponseMessage : INetworkMessage
    {
        public SecurityMember[] SecMemberArray;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The array must be non-null. An empty one writes just a count of 0.
            writer.WriteInt32(SecMemberArray.Length);
            for (int i = 0; i < SecMemberArray.Length; i++)
            {
                writer.WriteString(SecMemberArray[i].Name);
                writer.WriteBool(SecMemberArray[i].IsGroup);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int length = reader.ReadInt32();
            // A negative count means the stream is malformed and is rejected before reading any
            // entries.
            if (length < 0)
                throw new InvalidDataException("Invalid security member count: " + length);
            List<SecurityMember> secMembers = new List<SecurityMember>();
            for (int i = 0; i < length; i++)
            {
                // C# evaluates arguments left to right, so the name is read before the group flag,
                // matching the write order.
                SecurityMember secMember = new SecurityMember(reader.ReadString(), reader.ReadBoolean());
                secMembers.Add(secMember);
            }
            // A count of 0 gives an empty array, not null.
            SecMemberArray = secMembers.ToArray();
        }
    }
}
