/*
 * Returns the reviewers of a code review as a list. The list is written by the shared
 * reviewer-list helper after the version.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using System.Collections.Generic;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetReviewersResponseMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializeCodeReviewerInfo.SerializeList(Reviewers, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // The helper's result is copied into a new List, so the field always holds a concrete
            // List<CodeReviewerInfo>.
            Reviewers = new List<CodeReviewerInfo>(SerializeCodeReviewerInfo.DeserializeList(reader));
        }
        public List<CodeReviewerInfo> Reviewers;
        public byte Version = 0;
    }
}
