/*
 * Sends an optional PurgeReport, a tree of file types, items and revisions, in a compact form that
 * writes each distinct owner SEID, comment and branch name once. Serialize first walks the whole
 * report to build three value-to-position tables, writes the tables in position order, then writes
 * the report header and nested lists with each such value replaced by its Int32 position, or -1
 * for null. Deserialize reads the tables into arrays first, so each position read later indexes
 * straight into them; table order and walk order must stay in step on both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class PurgeReportMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A leading bool marks whether a report follows; when it is false nothing else is
            // written, and Deserialize leaves PurgeReport as it was.
            writer.WriteBool(PurgeReport != null);
            if (PurgeReport == null)
                return;

            SerializePurgeReport(PurgeReport, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            bool hasPurgeReport = reader.ReadBoolean();
            if (!hasPurgeReport)
                return;

            PurgeReport = DeserializePurgeReport(reader);
        }

        private static void SerializePurgeReport(
            PurgeReport purgeReport, 
            PlasticBinaryWriter writer)
        {
            // Each table maps a value to the position where it was first seen, starting at 0;
            // positions have no gaps, so they double as array indexes on the reading side.
            var seidsIndex = new Dictionary<SEID, int>();
            var commentsIndex = new Dictionary<string, int>();
            var branchNamesIndex = new Dictionary<string, int>();

            CalculateIndexesFromPurgeReport(
                purgeReport, seidsIndex, commentsIndex, branchNamesIndex);

            // Tables must precede every field that refers to them, because the reader resolves
            // positions while reading the header and revisions.
            SerializeSeidsIndex(seidsIndex, writer);
            SerializeStringIndex(commentsIndex, writer);
            SerializeStringIndex(branchNamesIndex, writer);

            SerializedObjectManager.SerializeGUID(
                purgeReport.Id, writer);
            writer.WriteByte((byte)purgeReport.Status);
            writer.WriteString(purgeReport.RepositoryName);
            // The owner is written as its table position; CalculateIndexesFromPurgeReport added it
            // first, so a non-null report owner is always position 0.
            writer.WriteInt32(GetPositionFromIndex(
                purgeReport.Owner, seidsIndex));
            // Only the tick count is sent; the reader rebuilds the DateTime with Utc kind whatever
            // Kind the original value had.
            writer.WriteInt64(purgeReport.FinishedUtcTimeStamp.Ticks);

            SerializeFileTypes(
                purgeReport.FileTypes,
                seidsIndex, commentsIndex, branchNamesIndex, writer);
        }

        private static PurgeReport DeserializePurgeReport(PlasticBinaryReader reader)
        {
            SEID[] seidsIndex = DeserializeSeidsIndex(reader);
            string[] commentsIndex = DeserializeStringIndex(reader);
            string[] branchNamesIndex = DeserializeStringIndex(reader);

            // Object initializer assignments run in written order, which matches the write order
            // in SerializePurgeReport; the tables are already read, so Owner and the nested
            // revision fields resolve immediately.
            return new PurgeReport
            {
                Id = SerializedObjectManager.DeserializeGUID(reader),
                Status = (PurgeStatus)reader.ReadByte(),
                RepositoryName = reader.ReadString(),
                Owner = GetValueFromIndex(reader.ReadInt32(), seidsIndex),
                FinishedUtcTimeStamp = new DateTime(
                    reader.ReadInt64(), DateTimeKind.Utc),
                FileTypes = DeserializeFileTypes(
                    seidsIndex, commentsIndex, branchNamesIndex, reader)
            };
        }

        private static void SerializeFileTypes(
            List<PurgeReport.FileType> fileTypes,
            Dictionary<SEID, int> seidsIndex,
            Dictionary<string, int> commentsIndex,
            Dictionary<string, int> branchNamesIndex,
            PlasticBinaryWriter writer)
        {
            // A null list is encoded as count NOT_VALID_SIZE (-1) so the reader can return null,
            // while an empty list is sent as count 0 and comes back empty.
            if (fileTypes == null)
            {
                writer.WriteInt32(NOT_VALID_SIZE);
                return;
            }

            writer.WriteInt32(fileTypes.Count);

            foreach (PurgeReport.FileType fileType in fileTypes)
            {
                writer.WriteString(fileType.Extension);
                writer.WriteInt32(fileType.NumRevisions);
                writer.WriteInt64(fileType.StorageSizeInBytes);

                SerializeItems(
                    fileType.Items, 
                    seidsIndex, commentsIndex, branchNamesIndex, writer);
            }
        }

        private static List<PurgeReport.FileType> DeserializeFileTypes(
            SEID[] seidsIndex,
            string[] commentsIndex,
            string[] branchNamesIndex,
            PlasticBinaryReader reader)
        {
            // Any count other than -1 drives the loop; a count below -1 reads no entries and
            // returns an empty list.
            int fileTypesCount = reader.ReadInt32();
            if (fileTypesCount == NOT_VALID_SIZE)
                return null;

            var result = new List<PurgeReport.FileType>();

            for (int i = 0; i < fileTypesCount; i++)
            {
                PurgeReport.FileType fileType = new PurgeReport.FileType();

                fileType.Extension = reader.ReadString();
                fileType.NumRevisions = reader.ReadInt32();
                fileType.StorageSizeInBytes = reader.ReadInt64();
                fileType.Items = DeserializeItems(
                    seidsIndex, commentsIndex, branchNamesIndex, reader);

                result.Add(fileType);
            }

            return result;
        }

        /// <summary>
        /// Same null and count convention as SerializeFileTypes one level down; each item's
        /// revisions follow its own fields directly in the stream.
        /// </summary>
        private static void SerializeItems(
            List<PurgeReport.Item> items,
            Dictionary<SEID, int> seidsIndex,
            Dictionary<string, int> commentsIndex,
            Dictionary<string, int> branchNamesIndex,
            PlasticBinaryWriter writer)
        {
            if (items == null)
            {
                writer.WriteInt32(NOT_VALID_SIZE);
                return;
            }

            writer.WriteInt32(items.Count);

            foreach (PurgeReport.Item item in items)
            {
                writer.WriteString(item.Path);
                writer.WriteInt32(item.NumRevisions);
                writer.WriteInt64(item.StorageSizeInBytes);

                SerializeRevisions(
                    item.Revisions, 
                    seidsIndex, commentsIndex, branchNamesIndex, writer);
            }
        }

        private static List<PurgeReport.Item> DeserializeItems(
            SEID[] seidsIndex,
            string[] commentsIndex,
            string[] branchNamesIndex,
            PlasticBinaryReader reader)
        {
            int itemsCount = reader.ReadInt32();
            if (itemsCount == NOT_VALID_SIZE)
                return null;

            var result = new List<PurgeReport.Item>();

            for (int i = 0; i < itemsCount; i++)
            {
                PurgeReport.Item item = new PurgeReport.Item();

                item.Path = reader.ReadString();
                item.NumRevisions = reader.ReadInt32();
                item.StorageSizeInBytes = reader.ReadInt64();
                item.Revisions = DeserializeRevisions(
                    seidsIndex, commentsIndex, branchNamesIndex, reader);

                result.Add(item);
            }

            return result;
        }

        private static void SerializeRevisions(
            List<PurgeReport.Revision> revisions,
            Dictionary<SEID, int> seidsIndex,
            Dictionary<string, int> commentsIndex,
            Dictionary<string, int> branchNamesIndex,
            PlasticBinaryWriter writer)
        {
            if (revisions == null)
            {
                writer.WriteInt32(NOT_VALID_SIZE);
                return;
            }

            writer.WriteInt32(revisions.Count);

            foreach (PurgeReport.Revision rev in revisions)
            {
                // Example: for a revision whose owner was the second SEID indexed, the last Int32
                // written is 1, and a null comment is written as -1.
                writer.WriteInt32(rev.Id);
                writer.WriteInt64(rev.StorageSizeInBytes);
                writer.WriteInt32(rev.ChangesetId);
                writer.WriteInt64(rev.CreationUtcTimeStamp.Ticks);
                writer.WriteInt32(GetPositionFromIndex(
                    rev.Comment, commentsIndex));
                writer.WriteInt32(GetPositionFromIndex(
                    rev.BranchName, branchNamesIndex));
                writer.WriteInt32(GetPositionFromIndex(
                    rev.Owner, seidsIndex));
            }
        }

        private static List<PurgeReport.Revision> DeserializeRevisions(
            SEID[] seidsIndex,
            string[] commentsIndex,
            string[] branchNamesIndex,
            PlasticBinaryReader reader)
        {
            int revsCount = reader.ReadInt32();
            if (revsCount == NOT_VALID_SIZE)
                return null;

            var result = new List<PurgeReport.Revision>();

            for (int i = 0; i < revsCount; i++)
            {
                PurgeReport.Revision rev = new PurgeReport.Revision();

                rev.Id = reader.ReadInt32();
                rev.StorageSizeInBytes = reader.ReadInt64();
                rev.ChangesetId = reader.ReadInt32();
                rev.CreationUtcTimeStamp = new DateTime(
                    reader.ReadInt64(), DateTimeKind.Utc);
                rev.Comment = GetValueFromIndex(
                    reader.ReadInt32(), commentsIndex);
                rev.BranchName = GetValueFromIndex(
                    reader.ReadInt32(), branchNamesIndex);
                rev.Owner = GetValueFromIndex(
                    reader.ReadInt32(), seidsIndex);

                result.Add(rev);
            }

            return result;
        }

        /// <summary>
        /// Walks the report in the same order as the serializers and skips null lists exactly where
        /// they write NOT_VALID_SIZE, so every non-null value later looked up by
        /// GetPositionFromIndex is already in its table. Example: revisions owned by A, B, A under
        /// report owner C give the SEID table C:0, A:1, B:2.
        /// </summary>
        private static void CalculateIndexesFromPurgeReport(
            PurgeReport purgeReport, 
            Dictionary<SEID, int> seidsIndex,
            Dictionary<string, int> commentsIndex,
            Dictionary<string, int> branchNamesIndex)
        {
            AddValueToIndex(purgeReport.Owner, seidsIndex);

            if (purgeReport.FileTypes == null)
                return;

            foreach (PurgeReport.FileType fileType in purgeReport.FileTypes)
            {
                if (fileType.Items == null)
                    continue;

                foreach (PurgeReport.Item item in fileType.Items)
                {
                    if (item.Revisions == null)
                        continue;

                    foreach (PurgeReport.Revision rev in item.Revisions)
                    {
                        AddValueToIndex(rev.Owner, seidsIndex);
                        AddValueToIndex(rev.Comment, commentsIndex);
                        AddValueToIndex(rev.BranchName, branchNamesIndex);
                    }
                }
            }
        }

        private static void SerializeSeidsIndex(
            Dictionary<SEID, int> seidsIndex, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(seidsIndex.Count);

            // Sorting by position writes entry k at slot k of the stream, which lets the reader
            // treat the array index as the position without depending on dictionary enumeration
            // order.
            foreach (var entry in seidsIndex.OrderBy((keyValue) => keyValue.Value))
            {
                SerializedSecurityObjectManager.SerializeSEID(entry.Key, writer);
            }
        }

        private static SEID[] DeserializeSeidsIndex(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();
            var result = new List<SEID>();

            for (int i = 0; i < count; i++)
            {
                result.Add(SerializedSecurityObjectManager.DeserializeSEID(reader));
            }

            return result.ToArray();
        }

        private static void SerializeStringIndex(
            Dictionary<string, int> index, 
            PlasticBinaryWriter writer)
        {
            writer.WriteInt32(index.Count);

            foreach (var entry in index.OrderBy((keyValue) => keyValue.Value))
            {
                writer.WriteString(entry.Key);
            }
        }

        private static string[] DeserializeStringIndex(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();
            var result = new List<string>();

            for (int i = 0; i < count; i++)
            {
                // Strings are trimmed on read, so a comment or branch name written with
                // surrounding whitespace comes back without it, and two values that differed only
                // in that whitespace come back equal while keeping separate positions.
                result.Add(reader.ReadString().Trim());
            }

            return result.ToArray();
        }

        /// <summary>
        /// Null is never stored and a value already present keeps its first position, so positions
        /// run 0, 1, 2 without gaps in order of first appearance.
        /// </summary>
        private static void AddValueToIndex<T>(
            T value, Dictionary<T, int> index) where T : class
        {
            if (value == null)
                return;

            if (index.ContainsKey(value))
                return;

            index[value] = index.Count;
        }

        /// <summary>
        /// Null maps to -1; for any other value the dictionary indexer throws KeyNotFoundException
        /// if it was not indexed, which the matching walk in CalculateIndexesFromPurgeReport rules
        /// out.
        /// </summary>
        private static int GetPositionFromIndex<T>(
            T value, Dictionary<T, int> index) where T : class
        {
            if (value == null)
                return -1;

            return index[value];
        }
        /// <summary>
        /// Reverses GetPositionFromIndex: -1 gives null, any other position indexes the array read
        /// from the stream, and the array indexer throws IndexOutOfRangeException when the position
        /// is outside it.
        /// </summary>
        private static T GetValueFromIndex<T>(
            int position, T[] index) where T: class
        {
            if (position == -1)
                return null;

            return index[position];
        }

        /// <summary>
        /// Written before the presence flag; defaults to 0.
        /// </summary>
        internal byte Version = 0;
        internal PurgeReport PurgeReport;

        /// <summary>
        /// Count value that marks a null list; it shares -1 with the position used for a null table
        /// value.
        /// </summary>
        const int NOT_VALID_SIZE = -1;
    }
}
