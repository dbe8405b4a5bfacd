/*
 * Response carrying a page of purge history: Start, Limit and Total, then the entries. A null
 * result, a null History list and an empty list each have their own encoding, so all three survive
 * the round trip. For a non-empty history, the distinct owners are written once as a SEID table
 * ahead of the entries, and each entry refers to its owner by position in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class PurgeHistoryResultMessage : INetworkMessage
    {
        internal byte Version = MethodVersion.ZERO;

        internal PurgeHistoryResult HistoryResult;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializeHistoryResult(HistoryResult, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            HistoryResult = DeserializeHistoryResult(reader);
        }

        static void SerializeHistoryResult(PurgeHistoryResult historyResult, PlasticBinaryWriter writer)
        {
            // The flag is true when the result is null, the opposite of a has-value flag.
            writer.WriteBool(historyResult == null);

            if (historyResult == null)
                return;

            writer.WriteInt32(historyResult.Start);
            writer.WriteInt32(historyResult.Limit);
            writer.WriteInt32(historyResult.Total);

            if (historyResult.History == null)
            {
                // -1 marks a null History, which is distinct from 0 for an empty list.
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(historyResult.History.Count);

            if (historyResult.History.Count == 0)
                return;

            // The owner table is written only when there is at least one entry. The reader also
            // skips it at a count of 0, and both sides must stay in step on this.
            Dictionary<SEID, int> seidIndex = CalculateSeidIndex(historyResult.History);
            SerializeSeidsIndex(seidIndex, writer);

            foreach (PurgeHistoryEntry entry in historyResult.History)
                SerializePurgeHistoryEntry(entry, seidIndex, writer);
        }

        static PurgeHistoryResult DeserializeHistoryResult(PlasticBinaryReader reader)
        {
            if (reader.ReadBoolean())
                return null;

            PurgeHistoryResult result = new PurgeHistoryResult();
            result.Start = reader.ReadInt32();
            result.Limit = reader.ReadInt32();
            result.Total = reader.ReadInt32();

            int historyCount = reader.ReadInt32();
            if (historyCount == -1)
                return result;

            result.History = new List<PurgeHistoryEntry>();

            if (historyCount == 0)
                return result;

            SEID[] seidsIndex = DeserializeSeidsIndex(reader);

            for (int i = 0; i < historyCount; i++)
                result.History.Add(DeserializePurgeHistoryEntry(seidsIndex, reader));

            return result;
        }

        static void SerializePurgeHistoryEntry(
            PurgeHistoryEntry entry,
            Dictionary<SEID, int> seidIndex,
            PlasticBinaryWriter writer)
        {
            SerializedObjectManager.SerializeGUID(entry.Id, writer);
            writer.WriteString(entry.RepositoryName);
            writer.WriteByte((byte)entry.Status);
            // Every non-null owner is in seidIndex, because CalculateSeidIndex took the owners
            // from this same History list.
            writer.WriteInt32(entry.Owner == null ? -1 : seidIndex[entry.Owner]);
            // Only ticks are sent; the reader tags all three timestamps as Utc, whatever Kind they
            // had when written.
            writer.WriteInt64(entry.CalculationUtcTimeStamp.Ticks);
            writer.WriteInt64(entry.StartUtcTimeStamp.Ticks);
            writer.WriteInt64(entry.EndUtcTimeStamp.Ticks);

            if (entry.FileTypes == null)
            {
                // -1 marks null FileTypes so the reader leaves the list null rather than empty.
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(entry.FileTypes.Count);

            foreach (PurgeHistoryEntry.FileType ft in entry.FileTypes)
            {
                writer.WriteString(ft.Extension);
                writer.WriteInt64(ft.StorageSizeInBytes);
                writer.WriteInt32(ft.NumRevisions);
            }
        }

        static PurgeHistoryEntry DeserializePurgeHistoryEntry(
            SEID[] seidsIndex,
            PlasticBinaryReader reader)
        {
            PurgeHistoryEntry result = new PurgeHistoryEntry();
            result.Id = SerializedObjectManager.DeserializeGUID(reader);
            result.RepositoryName = reader.ReadString();
            result.Status = (PurgeStatus)reader.ReadByte();

            int ownerSeid = reader.ReadInt32();
            // -1 gives a null owner; any other value is a position in the table read by
            // DeserializeSeidsIndex.
            result.Owner = ownerSeid == -1 ? null : seidsIndex[ownerSeid];
            result.CalculationUtcTimeStamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            result.StartUtcTimeStamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            result.EndUtcTimeStamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);

            int fileTypesCount = reader.ReadInt32();
            if (fileTypesCount == -1)
                return result;

            result.FileTypes = new List<PurgeHistoryEntry.FileType>();

            for (int i = 0; i < fileTypesCount; i++)
            {
                PurgeHistoryEntry.FileType ft = new PurgeHistoryEntry.FileType();
                ft.Extension = reader.ReadString();
                ft.StorageSizeInBytes = reader.ReadInt64();
                ft.NumRevisions = reader.ReadInt32();

                result.FileTypes.Add(ft);
            }

            return result;
        }

        /// <summary>
        /// Numbers the distinct non-null owners in order of first appearance. For example, owners
        /// A, null, B, A map to A=0 and B=1.
        /// </summary>
        static Dictionary<SEID, int> CalculateSeidIndex(List<PurgeHistoryEntry> historyEntries)
        {
            Dictionary<SEID, int> result = new Dictionary<SEID, int>();

            foreach (PurgeHistoryEntry entry in historyEntries)
            {
                if (entry.Owner == null)
                    continue;

                if (result.ContainsKey(entry.Owner))
                    continue;

                result[entry.Owner] = result.Count;
            }

            return result;
        }

        /// <summary>
        /// Sorting by value writes the SEID numbered i at stream position i. Without the sort,
        /// dictionary enumeration order could differ from the numbering, and the reader would
        /// resolve the wrong owners.
        /// </summary>
        static void SerializeSeidsIndex(Dictionary<SEID, int> seidsIndex, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(seidsIndex.Count);

            foreach (KeyValuePair<SEID, int> seidInfo in seidsIndex.OrderBy(
                entry => entry.Value))
                SerializedSecurityObjectManager.SerializeSEID(seidInfo.Key, writer);
        }

        /// <summary>
        /// The list is turned into an array, so an index read from an entry selects the SEID
        /// written at that position.
        /// </summary>
        static SEID[] DeserializeSeidsIndex(PlasticBinaryReader reader)
        {
            int seidCount = reader.ReadInt32();
            List<SEID> result = new List<SEID>();

            for (int i = 0; i < seidCount; i++)
                result.Add(SerializedSecurityObjectManager.DeserializeSEID(reader));

            return result.ToArray();
        }
    }
}
