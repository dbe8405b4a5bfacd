/*
 * Writes and reads a branch's replicated changesets in a fixed order: the changeset array, then
 * the merge-link array, then the parent changeset, with the reader consuming fields in exactly the
 * order the writer emits them. Arrays carry an Int32 count prefix, where COUNT_FOR_NULL_LIST marks
 * a null array, so null and empty survive the round trip as different values. Each changeset entry
 * goes through ReplicatedChangesetInfoSerializer, and each merge link is two Int64 changeset ids.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public class ReplicatedBranchChangesetsSerializer
    {
        /// <summary>
        /// Count written in place of a length for a null array; for example null writes -1 and
        /// reads back as null, while an empty array writes 0 and reads back as an empty array.
        /// </summary>
        internal const int COUNT_FOR_NULL_LIST = -1;

        public static void Serialize(
            PlasticBinaryWriter writer,
            ReplicatedBranchChangesets replBrCsets)
        {
            SerializeReplicatedChangesetInfoArray(
                writer, replBrCsets.ChangesetsOnBranch);

            SerializeMergeLinkArray(writer, replBrCsets.MergeLinks);

            // The parent changeset goes last, after both arrays; Deserialize reads it at the same
            // point, so moving it on either side shifts every field read after it.
            ReplicatedChangesetInfoSerializer.Serialize(
                writer, replBrCsets.ParentChangeset);
        }

        public static ReplicatedBranchChangesets Deserialize(
            PlasticBinaryReader reader)
        {
            ReplicatedBranchChangesets brchangesets = new ReplicatedBranchChangesets();

            brchangesets.ChangesetsOnBranch =
                DeserializeReplicatedChangesetInfoArray(reader);

            brchangesets.MergeLinks = DeserializeMergeLinkArray(reader);

            brchangesets.ParentChangeset =
                ReplicatedChangesetInfoSerializer.Deserialize(reader);

            return brchangesets;
        }

        static void SerializeReplicatedChangesetInfoArray(
            PlasticBinaryWriter writer,
            ReplicatedChangesetInfo[] data)
        {
            if (data == null)
            {
                writer.WriteInt32(COUNT_FOR_NULL_LIST);
                return;
            }

            writer.WriteInt32(data.Length);

            foreach (ReplicatedChangesetInfo entry in data)
            {
                ReplicatedChangesetInfoSerializer.Serialize(writer, entry);
            }
        }

        static ReplicatedChangesetInfo[] DeserializeReplicatedChangesetInfoArray(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            // Only -1 means null; any other negative count makes the loop run zero times and
            // yields an empty array.
            if (count == COUNT_FOR_NULL_LIST)
                return null;

            List<ReplicatedChangesetInfo> csets = new List<ReplicatedChangesetInfo>();

            for (int i = 0; i < count; i++)
            {
                csets.Add(ReplicatedChangesetInfoSerializer.Deserialize(reader));
            }

            return csets.ToArray();
        }

        static void SerializeMergeLinkArray(
            PlasticBinaryWriter writer, MergeLink[] data)
        {
            if (data == null)
            {
                writer.WriteInt32(COUNT_FOR_NULL_LIST);
                return;
            }

            writer.WriteInt32(data.Length);

            foreach (MergeLink entry in data)
            {
                SerializeMergeLink(writer, entry);
            }
        }

        static MergeLink[] DeserializeMergeLinkArray(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            if (count == COUNT_FOR_NULL_LIST)
                return null;

            List<MergeLink> links = new List<MergeLink>();

            for (int i = 0; i < count; i++)
            {
                links.Add(DeserializeMergeLink(reader));
            }

            return links.ToArray();
        }

        static void SerializeMergeLink(
            PlasticBinaryWriter writer, MergeLink mergeLink)
        {
            // Source id is written before destination id, and DeserializeMergeLink reads them back
            // in that order.
            writer.WriteInt64(mergeLink.SrcCsetId);
            writer.WriteInt64(mergeLink.DstCsetId);
        }

        static MergeLink DeserializeMergeLink(PlasticBinaryReader reader)
        {
            MergeLink mergeLink = new MergeLink();

            mergeLink.SrcCsetId = reader.ReadInt64();
            mergeLink.DstCsetId = reader.ReadInt64();

            return mergeLink;
        }
    }
}
