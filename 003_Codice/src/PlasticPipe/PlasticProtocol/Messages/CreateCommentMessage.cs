/*
 * Asks for a review comment to be created in a given repository. Serialize writes the version, the
 * repository id and then the comment record, and Deserialize reads them in that order. Any new
 * field has to go in the same position in both methods.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateCommentMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleReviewCommentInfo(CommentInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CommentInfo = ObjectSerialization.DeserializeSingleReviewCommentInfo(reader);
        }
        public RepId RepId;
        /// <summary>
        /// Encoded and decoded by the shared single-comment helpers, so its byte layout is defined
        /// there and not in this class.
        /// </summary>
        public ReviewCommentInfo CommentInfo;
        public byte Version = 0;
    }
}
