/*
 * Requests deletion of a review comment. It sends the version, the repository id and then the
 * comment id as a 64-bit integer.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteCommentMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(CommentId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // Read as Int64 to match WriteInt64 in Serialize. Changing the width on only one side
            // would misread the stream.
            CommentId = reader.ReadInt64();
        }
        public RepId RepId;
        public long CommentId;
        public byte Version = 0;
    }
}
