/*
 * Holds binary writers and readers for replication messages: lists of pushed files, a replication
 * status with its optional exception, counters, created branches and messages, and the incoming
 * and outgoing pending changesets. Each reader consumes fields in exactly the order its writer
 * emits them, so the two halves of every pair must change together. Nested objects are prefixed by
 * marker values that let null come back as null, while list counts use 0 or a negative count,
 * depending on the method. Pushed files share one SEID table written after all entries and used on
 * read to resolve each revision's Owner.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using Codice.LogWrapper;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class ReplicationHandlerMessagesSerialization
    {
        /// <summary>
        /// Writes a count, then per file its destination revision id and source revision info, then
        /// one SEID table shared by all files; a null or empty list writes only 0 and no table.
        /// </summary>
        internal static void SerializePushedFileList(
            List<PushedFile> data,
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoOptions,
            PlasticBinaryWriter bw)
        {
            if (data == null || data.Count == 0)
            {
                bw.WriteInt32(0);
                return;
            }

            bw.WriteInt32(data.Count);

            // Shared by every revision in the list; as a dictionary keyed by SEID it holds each
            // SEID once, and it is written as one table after the loop.
            Dictionary<SEID, short> SeidsCache =
                new Dictionary<SEID, short>();

            SerializedObjectManager som = new SerializedObjectManager(
                SeidsCache, true, true);

            foreach (PushedFile file in data)
            {
                // The destination revision id precedes each source revision info, and the reader
                // takes them in that same pair order.
                bw.WriteInt64(file.DstRevId);

                som.SerializeRevisionInfo(
                    file.SrcRevInfo,
                    bIncludeRevGuids,
                    hashInfoOptions,
                    bw);
            }

            SerializeSeids.SerializeSeidIndexCache(SeidsCache, bw);
        }

        internal static List<PushedFile> DeserializePushedFileList(
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoOptions,
            PlasticBinaryReader br)
        {
            // A null reader gives an empty list rather than an exception.
            if (br == null)
                return new List<PushedFile>();

            int count = br.ReadInt32();

            List<PushedFile> result = new List<PushedFile>();

            // A zero count returns before reading a SEID table, matching the writer, which skips
            // the table for null or empty lists.
            if (count == 0)
                return result;

            SerializedObjectManager som = new SerializedObjectManager(
                null, true, true);

            for (int i = 0; i < count; i++)
            {
                PushedFile file = new PushedFile();

                file.DstRevId = br.ReadInt64();

                file.SrcRevInfo = som.DeserializeRevisionInfo(
                    bIncludeRevGuids,
                    hashInfoOptions,
                    br);

                result.Add(file);
            }

            // The table follows all entries, so Owner fields can only be resolved in this second
            // pass once every revision has been read.
            SEID[] SEIDs = SerializeSeids.DeserializeSeidArray(br);

            foreach (PushedFile pushedFile in result)
            {
                if (pushedFile == null)
                    continue;

                pushedFile.SrcRevInfo.Owner = SerializeSeids.ResolveSeidField(
                    pushedFile.SrcRevInfo.Owner, SEIDs);
            }

            return result;
        }

        /// <summary>
        /// Writes a ReplicationStatus as status, progress, optional exception and optional data
        /// info; the two marks below tell the reader whether a nested object follows.
        /// </summary>
        public static class ReplicationStatusSerializer
        {
            /// <summary>
            /// Written as Int16 in place of the status for a null ReplicationStatus, and as Int64
            /// in place of a nested object elsewhere in this class.
            /// </summary>
            const int SERIALIZATION_NULL_OBJECT_MARK = -5;
            /// <summary>
            /// Int64 written before a nested object that is present; readers only compare against
            /// the null mark, so any other value means an object follows.
            /// </summary>
            const int SERIALIZED_OBJECT_MARK = -7;

            public static void SerializeReplicationStatus(
                ReplicationStatus replicationStatus,
                PlasticBinaryWriter writer)
            {
                if (replicationStatus == null)
                {
                    writer.WriteInt16(SERIALIZATION_NULL_OBJECT_MARK);
                    return;
                }

                writer.WriteInt16((short)replicationStatus.Status);

                writer.WriteInt64(replicationStatus.Progress);

                SerializeException(replicationStatus.ErrorException, writer);

                SerializeReplicatedDataInfo(replicationStatus.Info, writer);
            }

            public static ReplicationStatus DeserializeReplicationStatus(
                PlasticBinaryReader reader)
            {
                // The first Int16 is either the status value or the null mark, so a null status
                // stops here with nothing else read.
                short status = reader.ReadInt16();

                if (status == SERIALIZATION_NULL_OBJECT_MARK)
                    return null;

                ReplicationStatus replicationStatus = new ReplicationStatus();

                replicationStatus.Status = (EnumReplicationStatus)status;
                replicationStatus.Progress = reader.ReadInt64();

                replicationStatus.ErrorException = DeserializeException(reader);

                replicationStatus.Info = DeserializeReplicatedDataInfo(reader);

                return replicationStatus;
            }

            static void SerializeException(
                System.Exception exception, PlasticBinaryWriter writer)
            {
                if (exception == null)
                {
                    writer.WriteInt64(SERIALIZATION_NULL_OBJECT_MARK);
                    return;
                }

                writer.WriteInt64(SERIALIZED_OBJECT_MARK);

                ExceptionSerialization.SerializeException(exception, writer);
            }

            static System.Exception DeserializeException(
                PlasticBinaryReader reader)
            {
                if (reader.ReadInt64() == SERIALIZATION_NULL_OBJECT_MARK)
                    return null;

                // A failure while reading the exception is logged with its message and stack trace
                // and turns into a null ErrorException, and reading goes on to the data info.
                try
                {
                    return ExceptionSerialization.DeserializeException(reader);
                }
                catch(System.Exception ex)
                {
                    LogManager.GetLogger("ReplicationHandlerMessagesSerialization").ErrorFormat(
                        "Error deserializing Exception. {0}", ex.Message);
                    LogManager.GetLogger("ReplicationHandlerMessagesSerialization").Debug(ex.StackTrace);
                    return null;
                }
            }

            static void SerializeReplicatedDataInfo(
                ReplicatedDataInfo replicatedDataInfo, PlasticBinaryWriter writer)
            {
                if (replicatedDataInfo == null)
                {
                    writer.WriteInt64(SERIALIZATION_NULL_OBJECT_MARK);
                    return;
                }

                // After the mark come fourteen Int64 counters in a fixed order, then the created
                // branches and the messages; DeserializeReplicatedDataInfo reads them in the same
                // order.
                writer.WriteInt64(SERIALIZED_OBJECT_MARK);
                writer.WriteInt64(replicatedDataInfo.CreatedRevs);
                writer.WriteInt64(replicatedDataInfo.CreatedLinkReals);
                writer.WriteInt64(replicatedDataInfo.CreatedMoveReals);
                writer.WriteInt64(replicatedDataInfo.CreatedLinks);
                writer.WriteInt64(replicatedDataInfo.CreatedRevisionMerges);
                writer.WriteInt64(replicatedDataInfo.CreatedItems);
                writer.WriteInt64(replicatedDataInfo.CreatedLabels);
                writer.WriteInt64(replicatedDataInfo.CreatedLabelReals);
                writer.WriteInt64(replicatedDataInfo.CreatedChangesets);
                writer.WriteInt64(replicatedDataInfo.CreatedAttributes);
                writer.WriteInt64(replicatedDataInfo.CreatedAttributeReals);
                writer.WriteInt64(replicatedDataInfo.CreatedReviewComments);
                writer.WriteInt64(replicatedDataInfo.CreatedReviews);
                writer.WriteInt64(replicatedDataInfo.CreatedACLs);

                // CreatedBranches is a non-generic IList, so GetBranchInfoArray copies it into a
                // BranchInfo array before it is written.
                ObjectSerialization.SerializeBranchInfoArray(
                    GetBranchInfoArray(replicatedDataInfo.CreatedBranches), writer, false);

                SerializeMessages(replicatedDataInfo.Messages, writer);
            }

            static ReplicatedDataInfo DeserializeReplicatedDataInfo(
                PlasticBinaryReader reader)
            {
                if (reader.ReadInt64() == SERIALIZATION_NULL_OBJECT_MARK)
                    return null;

                ReplicatedDataInfo repDataInfo = new ReplicatedDataInfo();

                repDataInfo.CreatedRevs = reader.ReadInt64();
                repDataInfo.CreatedLinkReals = reader.ReadInt64();
                repDataInfo.CreatedMoveReals = reader.ReadInt64();
                repDataInfo.CreatedLinks = reader.ReadInt64();
                repDataInfo.CreatedRevisionMerges = reader.ReadInt64();
                repDataInfo.CreatedItems = reader.ReadInt64();
                repDataInfo.CreatedLabels = reader.ReadInt64();
                repDataInfo.CreatedLabelReals = reader.ReadInt64();
                repDataInfo.CreatedChangesets = reader.ReadInt64();
                repDataInfo.CreatedAttributes = reader.ReadInt64();
                repDataInfo.CreatedAttributeReals = reader.ReadInt64();
                repDataInfo.CreatedReviewComments = reader.ReadInt64();
                repDataInfo.CreatedReviews = reader.ReadInt64();
                repDataInfo.CreatedACLs = reader.ReadInt64();
                // The branch array read back is wrapped in a List<BranchInfo> to fill
                // CreatedBranches.
                repDataInfo.CreatedBranches = new List<BranchInfo>(
                    ObjectSerialization.DeserializeBranchInfoArray(
                        reader)
                );

                repDataInfo.Messages = DeserializeMessages(reader);

                return repDataInfo;
            }

            static BranchInfo[] GetBranchInfoArray(IList branchInfos)
            {
                // A null list stays null instead of becoming an empty array.
                if (branchInfos == null)
                    return null;

                BranchInfo[] data = new BranchInfo[branchInfos.Count];

                // CopyTo fills the array from index 0, so every element must be a BranchInfo.
                branchInfos.CopyTo(data, 0);

                return data;
            }

            static void SerializeMessages(
                IList messages,
                PlasticBinaryWriter writer)
            {
                // A null message list writes count 0, so on read it comes back as an empty list,
                // not null.
                if (messages == null)
                {
                    writer.WriteInt32(0);
                    return;
                }

                writer.WriteInt32(messages.Count);

                // The foreach casts each element to PlasticMessage, so an element of another type
                // throws InvalidCastException.
                foreach (PlasticMessage message in messages)
                    SerializePlasticMessage(message, writer);
            }

            static List<PlasticMessage> DeserializeMessages(
                PlasticBinaryReader reader)
            {
                int count = reader.ReadInt32();

                // A negative count gives null; SerializeMessages never writes one, since it uses 0
                // for null.
                if (count < 0)
                    return null;

                List<PlasticMessage> result = new List<PlasticMessage>();

                for (int i = 0; i < count; i++)
                    result.Add(DeserializePlasticMessage(reader));

                return result;
            }

            static void SerializePlasticMessage(
                PlasticMessage message,
                PlasticBinaryWriter writer)
            {
                if (message == null)
                {
                    writer.WriteInt64(SERIALIZATION_NULL_OBJECT_MARK);
                    return;
                }

                // After the mark come the message key and its argument array;
                // DeserializePlasticMessage rebuilds the message from the two.
                writer.WriteInt64(SERIALIZED_OBJECT_MARK);

                writer.WriteString(message.GetKey());
                SerializeStringArray(message.GetMsgArgs(), writer);
            }

            static PlasticMessage DeserializePlasticMessage(
                PlasticBinaryReader reader)
            {
                if (reader.ReadInt64() == SERIALIZATION_NULL_OBJECT_MARK)
                    return null;

                string key = reader.ReadString();
                string[] args = DeserializeStringArray(reader);

                return new PlasticMessage(key, args);
            }

            static void SerializeStringArray(
                string[] strings, PlasticBinaryWriter writer)
            {
                if (strings == null)
                {
                    // -1 marks a null array; DeserializeStringArray treats any negative count as
                    // null, and 0 as an empty array.
                    writer.WriteInt32(-1);
                    return;
                }

                writer.WriteInt32(strings.Length);

                foreach (string str in strings)
                    writer.WriteString(str);
            }

            static string[] DeserializeStringArray(PlasticBinaryReader reader)
            {
                int count = reader.ReadInt32();

                if (count < 0)
                    return null;

                List<string> result = new List<string>();

                for (int i = 0; i < count; i++)
                    result.Add(reader.ReadString());

                return result.ToArray();
            }
        }

        /// <summary>
        /// Writes the incoming changesets and then the outgoing ones; Deserialize reads the two
        /// arrays in that order, so swapping either side swaps the sets.
        /// </summary>
        public class PendingChangesetsSerializer
        {
            public static void Serialize(
                PendingChangesets pendingCsets, PlasticBinaryWriter writer)
            {
                ObjectSerialization.SerializeChangesetInfoArray(
                    pendingCsets.Incoming, writer);

                ObjectSerialization.SerializeChangesetInfoArray(
                    pendingCsets.Outgoing, writer);
            }

            public static PendingChangesets Deserialize(PlasticBinaryReader reader)
            {
                PendingChangesets pendingCsets = new PendingChangesets();

                pendingCsets.Incoming = ObjectSerialization.DeserializeChangesetInfoArray(
                    reader);

                pendingCsets.Outgoing = ObjectSerialization.DeserializeChangesetInfoArray(
                    reader);

                return pendingCsets;
            }
        }
    }
}
