/*
 * Sends a BranchInfo to ask whether that branch exists. Version defaults to 1 here, which matches
 * the DeserializeCheckVersionOne call on the read side; the neighbouring messages use 0 instead.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CheckBranchExistsMessage : INetworkMessage
    {
        public byte Version = 1;
        public BranchInfo BranchInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleBranchInfo(BranchInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);
        }
    }
}
