/*
 * Writes and reads an array of pending merge links as a count followed by each link. A link is
 * stored as a merge-type byte, the base and source changeset ids, and a counted list of revision
 * merges. Each revision merge is an item id, a source revision id and a 16-bit change type. Read
 * mirrors Write field by field, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Serialization
{
    public class SerializedPendingMergeLinks : SerializationBase
    {
        public SerializedPendingMergeLinks(PendingMergeLink[] data)
        {
            mData = data;
        }

        public PendingMergeLink[] Data
        {
            get
            {
                return mData;
            }
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // A null array produces the same bytes as an empty one, so it reads back as an empty
            // array, not null.
            if (mData == null)
            {
                //it means that an array of length 0 has been serialized.
                bw.WriteInt32(0);
                return;
            }

            bw.WriteInt32(Data.Length);

            foreach (PendingMergeLink link in Data)
            {
                Write(link, bw);
            }
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A missing reader also yields an empty array.
            if (br == null)
            {
                mData = new PendingMergeLink[0];
                return;
            }

            int length = br.ReadInt32();

            // A negative count stops the read before any link is built.
            if (length < 0)
                throw new InvalidDataException(string.Format(
                    "Invalid number of pending merge links: {0}", length));

            if (length == 0)
            {
                mData = new PendingMergeLink[0];
                return;
            }

            List<PendingMergeLink> links = new List<PendingMergeLink>();

            for (int i = 0; i < length; i++)
            {
                links.Add(Read(br));
            }

            mData = links.ToArray();
        }

        void Write(PendingMergeLink link, PlasticBinaryWriter bw)
        {
            bw.WriteByte((byte)link.MergeType);
            bw.WriteInt64(link.BaseChangesetId);
            bw.WriteInt64(link.SourceChangesetId);
            // Links without revision merges write a zero count. Read turns zero back into a link
            // built without a merge list.
            if (!link.HasRevisionMerges)
            {
                bw.WriteInt32(0);
                return;
            }

            bw.WriteInt32(link.RevisionMerges.Length);
            foreach (MergeChange revMerge in link.RevisionMerges)
            {
                Write(revMerge, bw);
            }
        }

        void Write(MergeChange revMerge, PlasticBinaryWriter bw)
        {
            // The item is widened to Int64 here and read back as a long in ReadRevisionMerge.
            bw.WriteInt64((long)revMerge.Item);
            bw.WriteInt64(revMerge.SourceRevisionId);
            bw.WriteInt16((Int16)revMerge.Type);
        }

        PendingMergeLink Read(PlasticBinaryReader br)
        {
            MergeType mergeType = (MergeType)br.ReadByte();
            long baseChangesetId = br.ReadInt64();
            long sourceChangesetId = br.ReadInt64();
            int numRevisionMerges = br.ReadInt32();
            if (numRevisionMerges == 0)
                return new PendingMergeLink(
                    baseChangesetId, sourceChangesetId, mergeType);

            List<MergeChange> revMerges = new List<MergeChange>();
            for (int i = 0; i < numRevisionMerges; i++)
            {
                revMerges.Add(ReadRevisionMerge(br));
            }
            return new PendingMergeLink(
                baseChangesetId, sourceChangesetId, mergeType, revMerges.ToArray());
        }

        MergeChange ReadRevisionMerge(PlasticBinaryReader br)
        {
            long item = br.ReadInt64();
            long sourceRevId = br.ReadInt64();
            MergeChangeType mergeType = (MergeChangeType)br.ReadInt16();

            return new MergeChange(item, sourceRevId, mergeType);
        }

        PendingMergeLink[] mData = null;
    }
}
