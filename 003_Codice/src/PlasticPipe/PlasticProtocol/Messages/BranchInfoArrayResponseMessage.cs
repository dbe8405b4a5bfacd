/*
 * Carries an array of BranchInfo as a versioned response. Both directions go through
 * ObjectSerialization's branch-array methods, after the version byte.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class BranchInfoArrayResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public BranchInfo[] BranchInfoArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // BranchInfoListResponseMessage makes this same call with the same false argument, so
            // both messages put the branches on the wire identically.
            ObjectSerialization.SerializeBranchInfoArray(BranchInfoArray, writer, false);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            BranchInfoArray = ObjectSerialization.DeserializeBranchInfoArray(reader);
        }
    }
}
