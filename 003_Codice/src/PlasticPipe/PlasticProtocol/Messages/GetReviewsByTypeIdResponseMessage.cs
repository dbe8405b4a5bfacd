/*
 * Returns a list of reviews, encoded with a field set chosen by the message version. GetOptions
 * maps the version to ReviewInfoSerialization flags. Serialize and Deserialize both call it with
 * the same version, so the list is read back with the layout it was written in.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

using System.Collections.Generic;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetReviewsByTypeIdResponseMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ReviewInfoListSerialization.Serialize(Reviews, writer, GetOptions(Version));
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Version must be read first, because GetOptions needs it before any review is
            // decoded.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);
            Reviews = ReviewInfoListSerialization.Deserialize(reader, GetOptions(Version));
        }

        /// <summary>
        /// Worked example: a message at version 1 gets reviewers, stats and the SEID cache, but no
        /// merge request fields. Versions 2 and above add the merge request fields.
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

        public List<ReviewInfo> Reviews;
        /// <summary>
        /// Defaults to 2, the richest flag set in GetOptions.
        /// </summary>
        public byte Version = 2;
    }
}
