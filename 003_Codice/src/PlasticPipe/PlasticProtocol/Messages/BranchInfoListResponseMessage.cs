/*
 * Uses the same wire layout as BranchInfoArrayResponseMessage but holds the branches in a List.
 * Serialize turns the list into an array with ToArray. Deserialize builds a new list from the
 * array it reads.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class BranchInfoListResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public List<BranchInfo> BranchInfoList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // BranchInfoList must not be null here, because ToArray is called on it directly.
            ObjectSerialization.SerializeBranchInfoArray(BranchInfoList.ToArray(), writer, false);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            BranchInfoList = new List<BranchInfo>(ObjectSerialization.DeserializeBranchInfoArray(reader));
        }
    }
}
