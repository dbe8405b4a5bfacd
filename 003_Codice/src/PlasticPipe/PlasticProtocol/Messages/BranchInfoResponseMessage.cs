/*
 * Carries one BranchInfo as a versioned response, passed through ObjectSerialization's
 * single-branch methods after the version byte.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class BranchInfoResponseMessage : INetworkMessage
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
            // Reads the same single-branch layout that CreateBranchMessage and
            // CheckBranchExistsMessage also use.
            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);
        }
    }
}
