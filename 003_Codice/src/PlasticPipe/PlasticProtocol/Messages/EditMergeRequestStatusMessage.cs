/*
 * Updates a merge request's status. From version 1 it also carries a merge changeset id, so the
 * field list depends on the version read first.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class EditMergeRequestStatusMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ReviewId);
            // The status enum travels as a single byte, so its values must fit in 0–255.
            writer.WriteByte((byte)Status);
            if (Version >= 1)
                writer.WriteInt64(MergeChangesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewId = reader.ReadInt64();
            Status = (MergeRequestStatus)reader.ReadByte();
            // Version 0 messages carry no changeset id, so -1 is stored in its place.
            MergeChangesetId = Version >= 1 ? reader.ReadInt64() : -1;
        }
        public RepId RepId;
        public long ReviewId;
        public MergeRequestStatus Status;
        public long MergeChangesetId;
        /// <summary>
        /// Defaults to 1, so new messages include the changeset id.
        /// </summary>
        public byte Version = 1;
    }
}
