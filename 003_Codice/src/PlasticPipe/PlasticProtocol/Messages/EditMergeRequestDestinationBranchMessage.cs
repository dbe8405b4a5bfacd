/*
 * Changes the destination branch of a merge request. It sends the version and the repository id,
 * then the review id and the new destination branch id, both as 64-bit integers.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class EditMergeRequestDestinationBranchMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ReviewId);
            writer.WriteInt64(MergeDestinationBranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // The review id comes before the branch id, and both are Int64. Swapping the order in
            // only one method would silently swap the two values instead of failing.
            ReviewId = reader.ReadInt64();
            MergeDestinationBranchId = reader.ReadInt64();
        }
        public RepId RepId;
        public long ReviewId;
        public long MergeDestinationBranchId;
        public byte Version = 0;
    }
}
