/*
 * Defines two request messages, one that archives data and one that unarchives it, for a
 * repository. Each message writes a version byte first and then its fields in a fixed order.
 * Deserialize must read the fields back in exactly that order, because the stream carries no field
 * tags. ArchiveDataMessage frames its segment list as an Int32 count followed by one entry per
 * segment. UnarchiveDataMessage passes its revision ids to LongArray for framing.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe;
using PlasticPipe.PlasticProtocol;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ArchiveDataMessage : INetworkMessage
    {
        /// <summary>
        /// Deserialize reads this through MethodVersion's zero-version check and overwrites the
        /// field with the value read, so a round trip keeps the sender's version.
        /// </summary>
        internal byte Version = 0;

        internal RepId RepId;
        internal ArchiveSegment[] Segments;
        internal Guid Volume;
        internal string Comment;
        internal string BaseFileName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Segments must not be null, because its Length is read here. An empty array is sent
            // as just a zero count.
            writer.WriteInt32(Segments.Length);

            for (int i = 0; i < Segments.Length; i++)
            {
                SerializeArchiveSegment(Segments[i], writer);
            }

            SerializedObjectManager.SerializeGUID(Volume, writer);

            // A null Comment is sent as an empty string, so the receiving side ends up with an
            // empty string and never null.
            if (Comment == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(Comment);

            writer.WriteString(BaseFileName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // A negative count makes the array allocation on the next line throw, so a corrupt
            // count fails before any segment is read.
            int nSegments = reader.ReadInt32();
            Segments = new ArchiveSegment[nSegments];
            for (int i = 0; i < nSegments; i++)
            {
                Segments[i] = DeserializeArchiveSegment(reader);
            }

            Volume = SerializedObjectManager.DeserializeGUID(reader);
            Comment = reader.ReadString();
            BaseFileName = reader.ReadString();
        }

        /// <summary>
        /// Each segment is written as three fields in this order: an Int64 RevId, a UInt64 Segment
        /// and a bool bLast. DeserializeArchiveSegment reads them in the same order.
        /// </summary>
        static void SerializeArchiveSegment(ArchiveSegment segment, PlasticBinaryWriter writer)
        {
            writer.WriteInt64(segment.RevId);
            writer.WriteUInt64(segment.Segment);
            writer.WriteBool(segment.bLast);
        }

        static ArchiveSegment DeserializeArchiveSegment(PlasticBinaryReader reader)
        {
            return new ArchiveSegment {
                RevId = reader.ReadInt64(),
                Segment = reader.ReadUInt64(),
                bLast = reader.ReadBoolean()
            };
        }
    }

    internal class UnarchiveDataMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;
        internal long[] RevIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // LongArray owns the framing of the revision id array, so the receiving side must read
            // it with LongArray.Deserialize as well.
            LongArray.Serialize(RevIds, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            RevIds = LongArray.Deserialize(reader);
        }
    }
}
