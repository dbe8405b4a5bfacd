/*
 * Returns one review, encoded with a field set chosen by the message version. GetOptions maps the
 * version to ReviewInfoSerialization flags. Serialize and Deserialize both call it with the
 * version that sits first in the stream, so the review is read with the layout it was written in.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReviewInfoResponseMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ReviewInfoSerialization.Serialize(ReviewInfo, writer, GetOptions(Version), null);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Version is read before the review because GetOptions depends on it.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);
            ReviewInfo = ReviewInfoSerialization.Deserialize(reader, GetOptions(Version), null);
        }

        /// <summary>
        /// Worked example: version 0 gives the assignee fields and a 32-bit target type. Version 1
        /// gives reviewers, stats and the SEID cache. Version 2 or higher also adds the merge
        /// request fields.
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

        public ReviewInfo ReviewInfo;
        /// <summary>
        /// Defaults to 2, the richest flag set in GetOptions.
        /// </summary>
        public byte Version = 2;
    }
}
