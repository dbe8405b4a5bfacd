/*
 * Carries one code reviewer record back across the network. Serialize writes the version and then
 * the reviewer info, and Deserialize reads them back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class AddReviewerResponseMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializeCodeReviewerInfo.SerializeSingle(ReviewerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version comes first, and the reads must follow Serialize's write order exactly.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            ReviewerInfo = SerializeCodeReviewerInfo.DeserializeSingle(reader);
        }
        public CodeReviewerInfo ReviewerInfo;
        public byte Version = 0;
    }
}
