/*
 * Renames a review. It sends the version, the repository id, the review id as a 64-bit integer and
 * the new title as a string.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class EditReviewTitleMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ReviewId);
            writer.WriteString(Title);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewId = reader.ReadInt64();
            // Title is the last field, read as a string after the fixed-width review id.
            Title = reader.ReadString();
        }
        public RepId RepId;
        public long ReviewId;
        public string Title;
        public byte Version = 0;
    }
}
