/*
 * Requests creation of a review in a repository, using a byte layout that depends on the message
 * version. Serialize writes the version, an optional maximum response version, the repository id
 * and then the review. GetOptions turns the version into the flag set that both sides pass to
 * ReviewInfoSerialization, so the sender and receiver agree on which review fields are present.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateReviewMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Version 0 carries no extra byte here, so MaxResponseVersion goes on the wire only
            // from version 1. Deserialize applies the same test.
            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);
            
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ReviewInfoSerialization.Serialize(ReviewInfo, writer, GetOptions(Version), null);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);
            // A version 0 message sent nothing for this field, so it falls back to 0.
            MaxResponseVersion = Version >= 1 ? reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewInfo = ReviewInfoSerialization.Deserialize(reader, GetOptions(Version), null);
        }

        /// <summary>
        /// Worked example: version 0 keeps the assignee fields and a 32-bit target type. Version 1
        /// switches to reviewers, stats and the SEID cache. Version 2, or any higher value, also
        /// adds the merge request fields.
        /// </summary>
        static ReviewInfoSerialization.Options GetOptions(byte version)
        {
            if (version == 0)
                return ReviewInfoSerialization.Options.SerializeFIdAssignee |
                       ReviewInfoSerialization.Options.SerializeAssignee |
                       ReviewInfoSerialization.Options.UseInt32ForTargetType;
            else if (version == 1)
                return ReviewInfoSerialization.Options.SerializeReviewers |
                       ReviewInfoSerialization.Options.SerializeStats |
                       ReviewInfoSerialization.Options.UseSeidsCache;

            return ReviewInfoSerialization.Options.SerializeReviewers |
                   ReviewInfoSerialization.Options.SerializeStats |
                   ReviewInfoSerialization.Options.UseSeidsCache |
                   ReviewInfoSerialization.Options.SerializeMergeRequestFields;
        }

        public RepId RepId;
        public ReviewInfo ReviewInfo;
        public byte Version = 2;
        /// <summary>
        /// This value is sent only when Version is at least 1.
        /// </summary>
        public byte MaxResponseVersion = 2;
    }
}
