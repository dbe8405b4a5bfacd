/*
 * Sends a BranchInfo to be created, with the version byte first and then the branch through
 * ObjectSerialization. With the default Version 0, its bytes match BranchInfoResponseMessage field
 * for field.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateBranchMessage : INetworkMessage
    {
        public byte Version = 0;
        public BranchInfo BranchInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleBranchInfo(BranchInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);
        }
    }
}
