/*
 * Sends an edited review for a repository. Unlike the create, get and response messages, its
 * review flags are fixed rather than chosen by version: assignee fields plus a 32-bit target type.
 * That is the same set those messages use at version 0. Serialize and Deserialize must pass
 * identical flags, or the review would be read with the wrong layout.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class EditReviewMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ReviewInfoSerialization.Serialize(EditedReview, writer,
                ReviewInfoSerialization.Options.SerializeFIdAssignee | 
                ReviewInfoSerialization.Options.SerializeAssignee | 
                ReviewInfoSerialization.Options.UseInt32ForTargetType,
                null);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // The flags here must stay identical to the ones in Serialize.
            EditedReview = ReviewInfoSerialization.Deserialize(reader,
                ReviewInfoSerialization.Options.SerializeFIdAssignee | 
                ReviewInfoSerialization.Options.SerializeAssignee | 
                ReviewInfoSerialization.Options.UseInt32ForTargetType,
                null);
        }
        public RepId RepId;
        public ReviewInfo EditedReview;
        public byte Version = 0;
    }
}
