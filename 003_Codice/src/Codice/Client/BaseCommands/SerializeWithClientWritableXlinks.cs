/*
 * Writes merge results and solved-conflict arrays to a file and reads them back, adding the
 * client-side data of ClientWritableXlinkConflict entries that the common serializers do not
 * carry. Each file holds the common serialization first and then an extra section. That section
 * has one record per top-level writable xlink conflict, followed by count-prefixed blocks for the
 * conflicts nested inside each one, visited breadth-first through a queue of conflict-array lists.
 * The stream has no markers between blocks, so the reader must dequeue lists in exactly the order
 * the writer enqueued them. Both directions build their queues with
 * QueueListsWhereInnerClientWritablesMayExist, and each uses a fresh SerializedObjectManager
 * shared across the whole section.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.BaseCommands
{
    internal static class SerializeWithClientWritableXlinks
    {
        internal static class Serialize
        {
            internal static void ForMergeResult(
                string resultFile, MergeResult mergeResult)
            {
                using (var resultFileStream = File.Open(
                    resultFile, FileMode.Create, FileAccess.Write))
                {
                    PlasticBinaryWriter resultWriter =
                        new PlasticBinaryWriter(resultFileStream);

                    // A leading presence flag lets the reader return null for a null result; in
                    // that case the flag is all that is written.
                    resultWriter.WriteBool(mergeResult != null);

                    if (mergeResult == null)
                        return;

                    SerializeMergeResult.SerializeLatestFormat(
                        mergeResult, resultWriter);

                    // The reader tests the same condition on the deserialized result, so both
                    // sides agree on whether an extra section follows.
                    if (!HasWritableXlinkConflictsInMergeResult(mergeResult))
                        return;

                    SerializeClientWritableXLinks(
                        mergeResult.ResultConflicts.WritableXlinkConflicts,
                        resultWriter);
                }
            }

            internal static void ForSolvedConflicts(
                string resultFile, MergeConflictArray solvedConflicts)
            {
                using (var resultFileStream = File.Open(
                    resultFile, FileMode.Create, FileAccess.Write))
                {
                    PlasticBinaryWriter resultWriter =
                        new PlasticBinaryWriter(resultFileStream);

                    // Unlike ForMergeResult there is no presence flag, so the reader starts
                    // directly with the array.
                    SerializeMergeResult.SerializeMergeConflictArrayLatestFormat(
                        solvedConflicts, resultWriter);

                    SerializeClientWritableXLinks(
                        solvedConflicts, resultWriter);
                }
            }

            private static void SerializeClientWritableXLinks(
                MergeConflictArray originalConflicts,
                PlasticBinaryWriter writer)
            {
                // A null or empty array writes nothing extra, and the reader checks the same
                // condition before reading.
                if (originalConflicts == null || originalConflicts.Count == 0)
                    return;

                // First, serialize all parent level Client.WritableXlinks
                // We need to provide a dictionary to the serializator to
                // avoid:
                // - Infinite loops when serializing/deserializing
                //   recursive structures
                // - Multiple serialization of the same object when
                //   it's pointed by multiple references (ref. and value
                //   equal ) within the parent object structure
                Dictionary<SEID, short> alreadySerializedIds =
                    new Dictionary<SEID, short>();
                // Created once for the whole section, so its id table covers the top-level records
                // and every nested block.
                SerializedObjectManager serializator =
                    new SerializedObjectManager(alreadySerializedIds, true, true);

                List<ClientWritableXlinkConflict> writableXlinkConflicts =
                    new List<ClientWritableXlinkConflict>();
                // First pass: one record per top-level ClientWritableXlinkConflict, in array
                // order. The reader fills the positions of the WritableXlinkConflict entries in
                // the same order.
                for (int i = 0; i < originalConflicts.Count; i++)
                {
                    if (!(originalConflicts[i] is ClientWritableXlinkConflict))
                        continue;

                    ClientWritableXlinkConflict clientWritableXlinkConflict =
                        (ClientWritableXlinkConflict)originalConflicts[i];

                    SerializeClientWritableXLink(
                        clientWritableXlinkConflict,
                        serializator,
                        writer);

                    writableXlinkConflicts.Add(
                        clientWritableXlinkConflict);
                }

                // Second pass, after all top-level records are written: one breadth-first walk per
                // top-level conflict, in the same order as the first pass.
                foreach (ClientWritableXlinkConflict writableXlinkConflict in
                    writableXlinkConflicts)
                {
                    // now we need to serialize their merge results
                    // trees
                    Queue<List<MergeConflictArray>> subTreeLists =
                        new Queue<List<MergeConflictArray>>();

                    QueueListsWhereInnerClientWritablesMayExist(
                        writableXlinkConflict, subTreeLists);

                    SerializeClientWritableXLinkSubTree(
                        subTreeLists,
                        serializator,
                        writer);
                }
            }

            /// <summary>
            /// Each dequeued list produces one block: an Int32 count followed by the distinct
            /// client writable xlink conflicts found across its arrays. Children are queued once
            /// for every occurrence, not only for distinct ones. For example, if ResolvedConflicts
            /// holds A and B and the merge result's list holds A again, the block has count 2 (A,
            /// B) and three child lists are queued.
            /// </summary>
            private static void SerializeClientWritableXLinkSubTree(
                Queue<List<MergeConflictArray>> conflictListsToTraverse,
                SerializedObjectManager serializator,
                PlasticBinaryWriter writer)
            {
                while (conflictListsToTraverse.Count > 0)
                {
                    List<MergeConflictArray> conflictList =
                        conflictListsToTraverse.Dequeue();

                    List<ClientWritableXlinkConflict> writableXlinks =
                        new List<ClientWritableXlinkConflict>();
                    foreach (IList conflicts in conflictList)
                    {
                        foreach (MergeConflict item in conflicts)
                        {
                            if (!(item is ClientWritableXlinkConflict))
                                continue;

                            ClientWritableXlinkConflict writableXlinkConflict =
                                (ClientWritableXlinkConflict)item;

                            // List.Contains compares with Equals, so a conflict that appears in
                            // both arrays of the list is written once in this block.
                            if (!writableXlinks.Contains(writableXlinkConflict))
                                writableXlinks.Add(writableXlinkConflict);

                            QueueListsWhereInnerClientWritablesMayExist(
                                writableXlinkConflict, conflictListsToTraverse);
                        }
                    }

                    // The count comes first so the reader knows how many records to read before it
                    // walks the arrays.
                    writer.WriteInt32(writableXlinks.Count);
                    foreach (ClientWritableXlinkConflict xlinkConflict in
                        writableXlinks)
                        SerializeClientWritableXLink(
                            xlinkConflict,
                            serializator,
                            writer);
                }
            }

            /// <summary>
            /// Record layout: the conflict through the shared serializator, then its
            /// resolved-conflict array, its merge source and its merge result.
            /// DeserializeClientWritableXLink reads them in this order.
            /// </summary>
            private static void SerializeClientWritableXLink(
                ClientWritableXlinkConflict clientWritableXlinkConflict,
                SerializedObjectManager serializator,
                PlasticBinaryWriter writer)
            {
                serializator.SerializeMergeConflictLatestFormat(
                    clientWritableXlinkConflict, writer);
                SerializeMergeResult.SerializeMergeConflictArrayLatestFormat(
                    clientWritableXlinkConflict.ResolvedConflicts,
                    writer);
                SerializeMergeSource.SerializeLatestFormat(
                    clientWritableXlinkConflict.XlinkMergeSource,
                    writer);
                SerializeMergeResult.SerializeLatestFormat(
                    clientWritableXlinkConflict.XlinkMergeResult,
                    writer);
            }
        }

        internal static class Deserialize
        {
            /// <summary>
            /// Returns null when the file is missing, has zero length or starts with a false
            /// presence flag.
            /// </summary>
            internal static MergeResult ForMergeResult(string resultFile)
            {
                FileInfo fileInfo = new FileInfo(resultFile);

                if (!fileInfo.Exists || fileInfo.Length == 0)
                    return null;

                using (Stream stream = fileInfo.Open(
                    FileMode.Open, FileAccess.Read))
                {
                    PlasticBinaryReader reader =
                        new PlasticBinaryReader(stream);

                    if (!reader.ReadBoolean())
                        return null;

                    MergeResult result =
                        SerializeMergeResult.DeserializeLatestFormat(reader);

                    if (!HasWritableXlinkConflictsInMergeResult(result))
                        return result;

                    DeserializeClientWritableXLinks(
                        result.ResultConflicts.WritableXlinkConflicts,
                        reader);

                    return result;
                }
            }

            /// <summary>
            /// A missing or empty file gives an empty array rather than null.
            /// </summary>
            internal static MergeConflictArray ForSolvedConflicts(
                string resultFile)
            {
                FileInfo fileInfo = new FileInfo(resultFile);

                if (!fileInfo.Exists || fileInfo.Length == 0)
                    return new MergeConflictArray(new ArrayList());

                using (Stream stream = fileInfo.Open(
                    FileMode.Open, FileAccess.Read))
                {
                    PlasticBinaryReader reader =
                        new PlasticBinaryReader(stream);

                    MergeConflictArray solvedConflicts =
                        SerializeMergeResult.DeserializeMergeConflictArrayLatestFormat(reader);

                    DeserializeClientWritableXLinks(
                        solvedConflicts,
                        reader);

                    return solvedConflicts;
                }
            }

            /// <summary>
            /// Mirrors the writer's first pass, replacing entries in place in the caller's array,
            /// then walks each replaced conflict's nested blocks.
            /// </summary>
            private static void DeserializeClientWritableXLinks(
                MergeConflictArray originalConflictsToRestore,
                PlasticBinaryReader reader)
            {
                if (originalConflictsToRestore == null ||
                    originalConflictsToRestore.Count == 0)
                    return;

                Dictionary<SEID, short> alreadySerializedIds =
                    new Dictionary<SEID, short>();
                SerializedObjectManager serializator =
                    new SerializedObjectManager(alreadySerializedIds, true, true);

                List<ClientWritableXlinkConflict> writableXlinkConflicts =
                    new List<ClientWritableXlinkConflict>();
                ClientWritableXlinkConflict clientWritableXlinkConflict;
                for (int i = 0; i < originalConflictsToRestore.Count; i++)
                {
                    // The deserialized common array holds WritableXlinkConflict instances, so the
                    // base type is tested here; each match consumes one record from the stream.
                    if (!(originalConflictsToRestore[i] is
                        WritableXlinkConflict))
                        continue;

                    clientWritableXlinkConflict =
                        DeserializeClientWritableXLink(serializator, reader);

                    // Swapping the entry in place means the returned array now holds the client
                    // conflict with its resolved conflicts, merge source and merge result
                    // restored.
                    originalConflictsToRestore[i] =
                        clientWritableXlinkConflict;

                    writableXlinkConflicts.Add(
                        clientWritableXlinkConflict);
                }

                foreach (ClientWritableXlinkConflict writableXlinkConflict in
                    writableXlinkConflicts)
                {
                    Queue<List<MergeConflictArray>> subTreeLists =
                        new Queue<List<MergeConflictArray>>();

                    QueueListsWhereInnerClientWritablesMayExist(
                        writableXlinkConflict, subTreeLists);

                    DeserializeClientWritableXLinkSubTree(
                        subTreeLists, serializator, reader);
                }
            }

            /// <summary>
            /// Each dequeued list consumes one count-prefixed block and then walks its arrays.
            /// Every WritableXlinkConflict is converted to the client type, and if it equals one of
            /// the records just read it is replaced by that record, whose own child lists are then
            /// queued.
            /// </summary>
            private static void DeserializeClientWritableXLinkSubTree(
                Queue<List<MergeConflictArray>> conflictListsToTraverse,
                SerializedObjectManager serializator,
                PlasticBinaryReader reader)
            {
                while (conflictListsToTraverse.Count > 0)
                {
                    ClientWritableXlinkConflict clientWritableXlinkConflict;

                    List<MergeConflictArray> conflictList =
                        conflictListsToTraverse.Dequeue();

                    List<ClientWritableXlinkConflict> writableXlinks;

                    // Read before the arrays are walked, matching the writer's count-then-records
                    // layout.
                    int count = reader.ReadInt32();
                    writableXlinks =
                        new List<ClientWritableXlinkConflict>(count);
                    for (int i = 0; i < count; i++)
                    {
                        clientWritableXlinkConflict =
                            DeserializeClientWritableXLink(
                                serializator, reader);

                        writableXlinks.Add(
                            clientWritableXlinkConflict);
                    }

                    foreach (IList conflicts in conflictList)
                    {
                        WritableXlinkConflict writableXlinkConflict;

                        for (int i = 0; i < conflicts.Count; i++)
                        {
                            if (!(conflicts[i] is WritableXlinkConflict))
                                continue;

                            writableXlinkConflict =
                                conflicts[i] as WritableXlinkConflict;

                            // Converted even when no record matches, so after this loop these
                            // arrays hold only client-type writable xlink conflicts.
                            writableXlinkConflict =
                                ClientWritableXlinkConflict.ConvertCommonToClient(
                                    writableXlinkConflict);

                            conflicts[i] = writableXlinkConflict;

                            // The loop has no break, so each equal record replaces the entry and
                            // queues its children, and the last equal one is the one left in
                            // place.
                            for (int k = 0; k < writableXlinks.Count; k++)
                            {
                                ClientWritableXlinkConflict writableXlink =
                                    writableXlinks[k];

                                if (!writableXlinkConflict.Equals(writableXlink))
                                    continue;

                                conflicts[i] = writableXlink;

                                QueueListsWhereInnerClientWritablesMayExist(
                                    writableXlink, conflictListsToTraverse);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// The explicit cast throws InvalidCastException if the deserialized conflict is not a
            /// WritableXlinkConflict. The remaining fields are read in the order
            /// SerializeClientWritableXLink wrote them.
            /// </summary>
            private static ClientWritableXlinkConflict
                DeserializeClientWritableXLink(
                    SerializedObjectManager serializator,
                    PlasticBinaryReader reader)
            {
                ClientWritableXlinkConflict clientWritableXlinkConflict =
                    ClientWritableXlinkConflict.ConvertCommonToClient(
                        (WritableXlinkConflict)
                            serializator.DeserializeMergeConflictLatestFormat(
                                reader));

                clientWritableXlinkConflict.ResolvedConflicts =
                    SerializeMergeResult.DeserializeMergeConflictArrayLatestFormat(
                        reader);

                clientWritableXlinkConflict.XlinkMergeSource =
                    SerializeMergeSource.DeserializeLatestFormat(reader);

                clientWritableXlinkConflict.XlinkMergeResult =
                    SerializeMergeResult.DeserializeLatestFormat(reader);

                return clientWritableXlinkConflict;
            }
        }

        /// <summary>
        /// Null-safe at every level, and true only when the writable xlink list holds at least one
        /// conflict.
        /// </summary>
        static bool HasWritableXlinkConflictsInMergeResult(MergeResult mergeResult)
        {
            return mergeResult != null &&
                mergeResult.ResultConflicts != null &&
                mergeResult.ResultConflicts.WritableXlinkConflicts != null &&
                mergeResult.ResultConflicts.WritableXlinkConflicts.Count != 0;
        }

        /// <summary>
        /// Queues one list holding the conflict's ResolvedConflicts, plus the writable xlink
        /// conflicts of its merge result when there are any. The list therefore has one or two
        /// arrays and becomes one block in the stream.
        /// </summary>
        static void QueueListsWhereInnerClientWritablesMayExist(
            ClientWritableXlinkConflict clientWritableConflict,
            Queue<List<MergeConflictArray>> conflictListsToTraverse)
        {
            List<MergeConflictArray> conflictArrayList =
                new List<MergeConflictArray>();

            conflictArrayList.Add(
                clientWritableConflict.ResolvedConflicts);

            if (HasWritableXlinkConflictsInMergeResult(
                clientWritableConflict.XlinkMergeResult))
            {
                conflictArrayList.Add(
                    clientWritableConflict.XlinkMergeResult.ResultConflicts.WritableXlinkConflicts);
            }

            conflictListsToTraverse.Enqueue(conflictArrayList);
        }
    }
}
