/*
 * Requests deletion of a review. It sends the version, the repository id and then the review id as
 * a 64-bit integer.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteReviewMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ReviewId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewId = reader.ReadInt64();
        }
        public RepId RepId;
        /// <summary>
        /// Written as a 64-bit value directly after the repository id, and read back in the same
        /// position.
        /// </summary>
        public long ReviewId;
        public byte Version = 0;
    }
}
