/*
 * Writes a MergeResult to a PlasticBinaryWriter and reads it back from a PlasticBinaryReader in
 * one fixed binary layout: ancestor changeset ids, a status byte, an optional merge tree, then, if
 * requested, virtual ancestors. The merge tree is written as seventeen conflict arrays, thirteen
 * difference lists and two warning lists. Each of these hands per-object encoding to
 * SerializedObjectManager and follows its items with a SEID table written by SerializeSeids. The
 * reader must walk the stream in exactly the order the writer produced it, with the same
 * includeVirtualAncestors, includeRevGuids and hash options, because the stream records none of
 * those choices. The LatestFormat entry points fix all three choices so that both sides agree.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Holds no state apart from the shared logger; every method works only on the reader, writer
    /// and objects passed to it.
    /// </summary>
    internal static class SerializeMergeResult
    {
        /// <summary>
        /// The latest layout turns on virtual ancestors and revision GUIDs and uses the binary hash
        /// option, so its output must be read with DeserializeLatestFormat, which passes the same
        /// three values.
        /// </summary>
        internal static void SerializeLatestFormat(MergeResult mergeResult, PlasticBinaryWriter writer)
        {
            Serialize(
                mergeResult,
                true,
                true,
                SerializeHashInfo.Options.UseBinary,
                writer);
        }

        /// <summary>
        /// Layout: Int32 count, that many Int64 ancestor ids, one status byte and the merge tree
        /// block, then, only when includeVirtualAncestors is set, an Int32 count and each virtual
        /// ancestor. For example, ancestors {5, 9} with the flag on and no virtual ancestors
        /// produce Int32 2, Int64 5, Int64 9, the status byte, the tree block, Int32 0.
        /// </summary>
        internal static void Serialize(
            MergeResult mergeResult,
            bool includeVirtualAncestors,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            // A null ancestor array is written as count 0, so it reads back as an empty array
            // rather than null.
            int lenAncestorsCset = 0;
            if (mergeResult.AncestorCsetIds != null)
                lenAncestorsCset = mergeResult.AncestorCsetIds.Length;

            writer.WriteInt32(lenAncestorsCset);
            for (int i = 0; i < lenAncestorsCset; i++)
            {
                writer.WriteInt64(mergeResult.AncestorCsetIds[i]);
            }

            // The cast keeps only the low byte of the enum value, and Deserialize casts that byte
            // straight back to MergeResultStatus.
            writer.WriteByte((byte)mergeResult.ResultStatus);

            SerializeMergeTreeResult(
                mergeResult.ResultConflicts,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            // When the flag is false the stream ends after the tree block and carries no virtual
            // ancestor count, so the reader must be called with the same flag or it will consume
            // bytes that belong to whatever follows.
            if (!includeVirtualAncestors)
                return;

            // Null virtual ancestors are written as count 0 and come back as an empty list.
            int numVirtualAncestors = 0;
            if (mergeResult.VirtualAncestors != null)
                numVirtualAncestors = mergeResult.VirtualAncestors.Count;

            writer.WriteInt32(numVirtualAncestors);

            for (int i = 0; i < numVirtualAncestors; i++)
            {
                SerializeVirtualAncestor(mergeResult.VirtualAncestors[i], writer);
            }
        }

        /// <summary>
        /// Counterpart of SerializeLatestFormat; all three arguments must stay equal to the ones it
        /// passes.
        /// </summary>
        internal static MergeResult DeserializeLatestFormat(PlasticBinaryReader reader)
        {
            return Deserialize(
                true,
                true,
                SerializeHashInfo.Options.UseBinary,
                reader);
        }

        /// <summary>
        /// Reads the fields in the same order Serialize wrote them; a mismatch in any flag shifts
        /// every later read in the stream.
        /// </summary>
        internal static MergeResult Deserialize(
            bool includeVirtualAncestors,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            var mergeResult = new MergeResult();
            int lenAncestorsCset = reader.ReadInt32();
            List<long> ancestorCsetIds = new List<long>();

            for (int i = 0; i < lenAncestorsCset; i++)
            {
                ancestorCsetIds.Add(reader.ReadInt64());
            }

            // An array is always assigned here, empty when the stored count was 0.
            mergeResult.AncestorCsetIds = ancestorCsetIds.ToArray();

            mergeResult.ResultStatus = (MergeResultStatus)reader.ReadByte();

            mergeResult.ResultConflicts = DeserializeMergeTreeResult(
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            // With the flag off, VirtualAncestors is left as the MergeResult constructor set it.
            if (!includeVirtualAncestors)
                return mergeResult;

            // The ancestor count variable is reused to hold the virtual ancestor count.
            lenAncestorsCset = reader.ReadInt32();
            mergeResult.VirtualAncestors = new List<VirtualAncestor>();

            for (int i = 0; i < lenAncestorsCset; i++)
            {
                mergeResult.VirtualAncestors.Add(DeserializeVirtualAncestor(reader));
            }

            return mergeResult;
        }

        /// <summary>
        /// A leading bool marks presence, and false alone encodes a null tree. Otherwise the body
        /// is the seventeen conflict arrays in the order listed below, thirteen difference lists,
        /// then DeleteDeleteWarnings and PathInConflicWarnings, each as an Int32 count followed by
        /// its items.
        /// </summary>
        static void SerializeMergeTreeResult(
            MergeTreeResult mergeTree,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            if (mergeTree == null)
            {
                writer.WriteBool(false);
                return;
            }

            writer.WriteBool(true);

            // This array order is the wire order and must match the positional arguments that
            // DeserializeMergeTreeResult passes to SetConflicts; reordering either side would
            // assign each conflict kind to the wrong property on read.
            SerializeMergeConflictArrays(
                new MergeConflictArray[] {
                    mergeTree.FileConflicts,
                    mergeTree.ReadonlyXlinkConflicts,
                    mergeTree.WritableXlinkConflicts,
                    mergeTree.FilesModifiedOnSource,
                    mergeTree.DivergentMoveConflicts,
                    mergeTree.CyleMoveConflicts,
                    mergeTree.LoadedTwiceConflicts,
                    mergeTree.EvilTwins,
                    mergeTree.AddMoveConflicts,
                    mergeTree.MoveAddConflicts,
                    mergeTree.ChangeDeleteConflicts,
                    mergeTree.MoveDeleteConflicts,
                    mergeTree.DeleteChangeConflicts,
                    mergeTree.DeleteMoveConflicts,
                    mergeTree.MovedEvilTwins,
                    mergeTree.MoveSourceDeleteConflicts,
                    mergeTree.DeleteMoveSourceConflicts },
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            // The difference lists follow in a fixed order that DeserializeMergeTreeResult repeats
            // one for one; adding or moving a list requires the same change there.
            SerializeDifferenceList(
                mergeTree.DiscardedMovesWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.DiscardedDeletesWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.DiscardedAddsWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.DiscardedChangedsWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.AddsToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.MovesToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.DeletesToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.DiscardedFSProtectionsWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.DestinationMoves,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.SourceMoves,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.FSProtectionsToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.AddDependencies,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.MoveDependencies,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            // Warning list entries are cast to their concrete type as they are written. Each
            // warning writes its own SEID table, so there is no single table for the whole list.
            writer.WriteInt32(mergeTree.DeleteDeleteWarnings.Count);
            for (int i = 0; i < mergeTree.DeleteDeleteWarnings.Count; i++)
            {
                SerializeDeleteDeleteWarning(
                    (DeleteDeleteWarning)mergeTree.DeleteDeleteWarnings[i],
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    writer);
            }

            writer.WriteInt32(mergeTree.PathInConflicWarnings.Count);
            for (int i = 0; i < mergeTree.PathInConflicWarnings.Count; i++)
            {
                SerializePathInConflictWarning(
                    (PathInConflictWarning)mergeTree.PathInConflicWarnings[i],
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    writer);
            }
        }

        /// <summary>
        /// Each array gets its own count, items and SEID table, so every array is self-contained in
        /// the stream.
        /// </summary>
        static void SerializeMergeConflictArrays(
            MergeConflictArray[] arrays,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            foreach (MergeConflictArray ca in arrays)
            {
                SerializeMergeConflictArray(
                    ca,
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    writer);
            }
        }

        /// <summary>
        /// Returns null when the presence flag is false, which matches a null ResultConflicts on
        /// write.
        /// </summary>
        static MergeTreeResult DeserializeMergeTreeResult(
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            MergeTreeResult result = new MergeTreeResult();

            // C# evaluates arguments left to right, so the seventeen reads happen in stream order
            // and reach SetConflicts' parameters in the order Serialize put the arrays.
            result.SetConflicts(
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader),
                DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader));

            // The difference lists are appended to the lists the new MergeTreeResult already
            // holds, in the same order they were written.
            DeserializeDifferenceList(
                result.DiscardedMovesWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.DiscardedDeletesWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.DiscardedAddsWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.DiscardedChangedsWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.AddsToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.MovesToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.DeletesToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.DiscardedFSProtectionsWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.DestinationMoves,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.SourceMoves,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.FSProtectionsToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.AddDependencies,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.MoveDependencies,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            // A count of zero means no items follow for this list; otherwise each warning is read
            // with its own trailing SEID table.
            int countDeleteDeleteWarnings = reader.ReadInt32();
            for (int i = 0; i < countDeleteDeleteWarnings; i++)
            {
                result.DeleteDeleteWarnings.Add(DeserializeDeleteDeleteWarning(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader));
            }

            int countPathInConflicWarnings = reader.ReadInt32();
            for (int i = 0; i < countPathInConflicWarnings; i++)
            {
                result.PathInConflicWarnings.Add(DeserializePathInConflictWarning(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader));
            }

            return result;
        }

        /// <summary>
        /// Writes four Int64 fields, then an Int32 count and each base id. Bases is read without a
        /// null check, so a virtual ancestor must carry an array, even an empty one.
        /// </summary>
        static void SerializeVirtualAncestor(
            VirtualAncestor virtualAncestor, PlasticBinaryWriter writer)
        {
            writer.WriteInt64(virtualAncestor.Id);
            writer.WriteInt64(virtualAncestor.SrcChangeset);
            writer.WriteInt64(virtualAncestor.DstChangeset);
            writer.WriteInt64(virtualAncestor.UsedAncestor);
            writer.WriteInt32(virtualAncestor.Bases.Length);
            for (int i = 0; i < virtualAncestor.Bases.Length; i++)
            {
                writer.WriteInt64(virtualAncestor.Bases[i]);
            }
        }

        /// <summary>
        /// Reads the fields in the order SerializeVirtualAncestor writes them; Bases ends up as an
        /// empty array when the count is 0.
        /// </summary>
        static VirtualAncestor DeserializeVirtualAncestor(PlasticBinaryReader reader)
        {
            var virtualAncestor = new VirtualAncestor();
            virtualAncestor.Id = reader.ReadInt64();
            virtualAncestor.SrcChangeset = reader.ReadInt64();
            virtualAncestor.DstChangeset = reader.ReadInt64();
            virtualAncestor.UsedAncestor = reader.ReadInt64();
            int numBases = reader.ReadInt32();
            List<long> bases = new List<long>();
            for (int i = 0; i < numBases; i++)
            {
                bases.Add(reader.ReadInt64());
            }
            virtualAncestor.Bases = bases.ToArray();
            return virtualAncestor;
        }

        /// <summary>
        /// Writes an Int32 count, then each difference through one SerializedObjectManager sharing
        /// serializedSeidIndexCache, then that cache as a SEID table. A null or empty list writes
        /// only Int32 0 and no SEID table, which DeserializeDifferenceList depends on when it
        /// returns early on zero.
        /// </summary>
        internal static void SerializeDifferenceList<T>(
            List<T> differences,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer) where T : Codice.CM.Common.Merge.Difference
        {
            if (differences == null || differences.Count == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            int tick = Environment.TickCount;

            writer.WriteInt32(differences.Count);

            // The manager fills this cache while it writes the differences, so the cache can only
            // be written after all of them; the reader resolves the SEID fields of this list from
            // that table.
            Dictionary<SEID, Int16> serializedSeidIndexCache = new Dictionary<SEID, Int16>();
            SerializedObjectManager serializedManager = new SerializedObjectManager(
                serializedSeidIndexCache, true, true);

            foreach (T difference in differences)
            {
                serializedManager.SerializeDifference(
                    difference,
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    writer);
            }

            SerializeSeids.SerializeSeidIndexCache(serializedSeidIndexCache, writer);

            // Elapsed time is a difference of Environment.TickCount milliseconds and is used only
            // for this log line.
            mLog.InfoFormat("Serialized {0} Differences in {1} ms.",
                differences.Count,
                Environment.TickCount - tick);
        }

        /// <summary>
        /// Appends to the caller's list instead of replacing it; a null reader leaves the list
        /// untouched.
        /// </summary>
        internal static void DeserializeDifferenceList<T>(
            List<T> differences,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader) where T : Codice.CM.Common.Merge.Difference
        {
            if (reader == null)
                return;

            int tick = Environment.TickCount;

            int numDifferences = reader.ReadInt32();
            if (numDifferences == 0)
                return;

            // No index cache is passed here; SEID fields are resolved afterwards from the table
            // that follows the items.
            SerializedObjectManager serializedManager = new SerializedObjectManager(null, true, true);

            for (int i = 0; i < numDifferences; i++)
            {
                // The cast to T requires the stream to hold differences of the list's element
                // type, otherwise it throws InvalidCastException.
                differences.Add(
                    (T)serializedManager.DeserializeDifference(
                        includeRevGuids, hashInfoSerializationOptions, reader));
            }

            // The SEID table can only be read after all the items, because the writer put it after
            // them.
            SEID[] seids = SerializeSeids.DeserializeSeidArray(reader);

            // Each difference's SEID fields are filled in from the table just read.
            foreach (T difference in differences)
            {
                Codice.CM.Common.Merge.Difference diff = difference;
                SerializeSeids.ResolveDifferenceSeidFields(diff, seids);
            }

            mLog.InfoFormat("Deserialized {0} Differences in {1} ms.",
                differences.Count, Environment.TickCount - tick);
        }

        /// <summary>
        /// Writes one conflict array with revision GUIDs and the binary hash option; pair it with
        /// DeserializeMergeConflictArrayLatestFormat.
        /// </summary>
        internal static void SerializeMergeConflictArrayLatestFormat(
            MergeConflictArray mergeConflictArray, PlasticBinaryWriter writer)
        {
            SerializeMergeConflictArray(
                mergeConflictArray,
                true,
                SerializeHashInfo.Options.UseBinary,
                writer);
        }

        /// <summary>
        /// Same pattern as SerializeDifferenceList, but over the array's ArrayList Data with each
        /// entry cast to MergeConflict. Null or empty Data writes only Int32 0 and no SEID table.
        /// </summary>
        internal static void SerializeMergeConflictArray(
            MergeConflictArray mergeConflictArray,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            ArrayList conflicts = mergeConflictArray.Data;

            if (conflicts == null || conflicts.Count == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            int tick = Environment.TickCount;

            writer.WriteInt32(conflicts.Count);

            // A fresh cache per array keeps each array's SEID table independent of the others in
            // the stream.
            Dictionary<SEID, Int16> serializedSeidIndexCache = new Dictionary<SEID, Int16>();
            SerializedObjectManager serializedManager = new SerializedObjectManager(
                serializedSeidIndexCache, true, true);

            foreach (MergeConflict conflict in conflicts)
            {
                serializedManager.SerializeMergeConflict(
                    conflict,
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    writer);
            }

            SerializeSeids.SerializeSeidIndexCache(serializedSeidIndexCache, writer);

            mLog.InfoFormat("MergeConflictArray[{0}] serialized in {1} ms.",
                conflicts.Count, Environment.TickCount - tick);
        }

        /// <summary>
        /// Counterpart of SerializeMergeConflictArrayLatestFormat, using the same GUID and hash
        /// settings.
        /// </summary>
        internal static MergeConflictArray DeserializeMergeConflictArrayLatestFormat(
            PlasticBinaryReader reader)
        {
            return DeserializeMergeConflictArray(
                true,
                SerializeHashInfo.Options.UseBinary,
                reader);
        }

        /// <summary>
        /// A null reader yields an empty array instead of throwing, and a zero count returns an
        /// empty array without reading a SEID table, which matches what the writer does for empty
        /// data.
        /// </summary>
        internal static MergeConflictArray DeserializeMergeConflictArray(
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            if (reader == null)
            {
                ArrayList result = new ArrayList();
                return new MergeConflictArray(result);
            }

            int tick = Environment.TickCount;

            int conflictsCount = reader.ReadInt32();

            ArrayList conflicts = new ArrayList();
            if (conflictsCount == 0)
                return new MergeConflictArray(conflicts);

            // No index cache is given; SEIDs are resolved only after all conflicts and the
            // trailing table have been read.
            SerializedObjectManager serializedManager = new SerializedObjectManager(null, true, true);

            for (int i = 0; i < conflictsCount; i++)
            {
                conflicts.Add(serializedManager.DeserializeMergeConflict(
                    includeRevGuids, hashInfoSerializationOptions, reader));
            }

            SEID[] seids = SerializeSeids.DeserializeSeidArray(reader);

            foreach (MergeConflict conflict in conflicts)
            {
                // Each conflict's SEID fields are filled in from the table read after the items.
                SerializeSeids.ResolveMergeConflictSeidFields(conflict, seids);
            }

            mLog.InfoFormat("MergeConflictArray[{0}] deserialized in {1} ms.",
                conflicts.Count, Environment.TickCount - tick);

            return new MergeConflictArray(conflicts);
        }

        /// <summary>
        /// Both deletes go through one manager and one cache, so a single SEID table written after
        /// them covers both.
        /// </summary>
        static void SerializeDeleteDeleteWarning(
            DeleteDeleteWarning warning,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            Dictionary<SEID, Int16> serializedSeidIndexCache = new Dictionary<SEID, Int16>();
            SerializedObjectManager serializedManager = new SerializedObjectManager(
                serializedSeidIndexCache, true, true);

            serializedManager.SerializeDifference(
                warning.SrcDelete,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            serializedManager.SerializeDifference(
                warning.DstDelete,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeSeids.SerializeSeidIndexCache(serializedSeidIndexCache, writer);
        }

        /// <summary>
        /// Both entries are cast to DiffChanged and resolved against the one table that follows
        /// them, mirroring the writer's shared cache.
        /// </summary>
        static DeleteDeleteWarning DeserializeDeleteDeleteWarning(
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            SerializedObjectManager serializedManager = new SerializedObjectManager(null, true, true);

            DiffChanged srcDelete = (DiffChanged)serializedManager.DeserializeDifference(
                includeRevGuids, hashInfoSerializationOptions, reader);

            DiffChanged dstDelete = (DiffChanged)serializedManager.DeserializeDifference(
                includeRevGuids, hashInfoSerializationOptions, reader);

            SEID[] seids = SerializeSeids.DeserializeSeidArray(reader);

            SerializeSeids.ResolveDifferenceSeidFields(srcDelete, seids);
            SerializeSeids.ResolveDifferenceSeidFields(dstDelete, seids);

            return new DeleteDeleteWarning(srcDelete, dstDelete);
        }

        /// <summary>
        /// Order: the difference, its SEID table, then NewName and IsApplyOperation; the reader
        /// expects the two trailing fields after the table.
        /// </summary>
        static void SerializePathInConflictWarning(
            PathInConflictWarning warning,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            Dictionary<SEID, Int16> serializedSeidIndexCache = new Dictionary<SEID, Int16>();
            SerializedObjectManager serializedManager = new SerializedObjectManager(
                serializedSeidIndexCache, true, true);

            serializedManager.SerializeDifference(
                warning.Diff,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeSeids.SerializeSeidIndexCache(serializedSeidIndexCache, writer);

            writer.WriteString(warning.NewName);
            writer.WriteBool(warning.IsApplyOperation);
        }

        /// <summary>
        /// Reads the difference, resolves it against its own SEID table, then reads the name and
        /// flag that follow.
        /// </summary>
        static PathInConflictWarning DeserializePathInConflictWarning(
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            SerializedObjectManager serializedManager = new SerializedObjectManager(null, true, true);

            Codice.CM.Common.Merge.Difference diff =
                (Codice.CM.Common.Merge.Difference)serializedManager.DeserializeDifference(
                    includeRevGuids, hashInfoSerializationOptions, reader);

            SEID[] seids = SerializeSeids.DeserializeSeidArray(reader);

            SerializeSeids.ResolveDifferenceSeidFields(diff, seids);

            string newName = reader.ReadString();
            bool isApplyOperation = reader.ReadBoolean();

            return new PathInConflictWarning(diff, newName, isApplyOperation);
        }

        /// <summary>
        /// One static logger serves every call, for the timing messages only.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Serialization");
    }
}
