/*
 * Carries an edited review comment for a repository. The layout matches comment creation: the
 * version, the repository id and then the comment record, read back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class EditCommentMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleReviewCommentInfo(EditedComment, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            EditedComment = ObjectSerialization.DeserializeSingleReviewCommentInfo(reader);
        }
        public RepId RepId;
        /// <summary>
        /// Encoded by the same single-comment helper that the create message uses, so both messages
        /// share one comment layout.
        /// </summary>
        public ReviewCommentInfo EditedComment;
        public byte Version = 0;
    }
}
