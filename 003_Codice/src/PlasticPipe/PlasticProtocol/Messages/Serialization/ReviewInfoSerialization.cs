/*
 * Writes and reads a code review record in a binary layout chosen by a set of option flags, so one
 * pair of routines serves replication packages, query results and handler messages. Serialize
 * writes the shared repository-object fields first, then the title, assignee, status, target,
 * timestamps and, where the options ask for them, reviewers, stats and merge-request fields.
 * Deserialize reads the same sequence back. The stream holds no record of which options were used,
 * so the reader must pass exactly the writer's options or every later field is misread. Callers
 * may share a SEID cache across calls, as a dictionary when writing and as an array when reading.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class ReviewInfoSerialization
    {
        /// <summary>
        /// Each bit turns one field or one encoding choice on or off; the named combinations below
        /// are the layouts in use.
        /// </summary>
        [Flags]
        public enum Options
        {
            None = 0,
            UseLegacyRepObjectFieldsSerialization = 1,
            SkipRepIdSerialization = 2,
            SerializeFIdAssignee = 4,
            SerializeAssignee = 8,
            UseInt32ForTargetType = 16,
            SerializeReviewers = 32,
            SerializeStats = 64,
            UseSeidsCache = 128,
            SerializeMergeRequestFields = 256,
        }

        /// <summary>
        /// 1|2|4 = 7: legacy base fields without the repository id, plus the numeric assignee id.
        /// </summary>
        public const Options REPLICATION_PACKAGE_OPTIONS = Options.UseLegacyRepObjectFieldsSerialization | Options.SkipRepIdSerialization | Options.SerializeFIdAssignee;
        /// <summary>
        /// 1|8|128 = 137: legacy base fields and an assignee SEID written as a cache index.
        /// </summary>
        public const Options QUERY_SERIALIZATION_V0_AND_V1 = Options.UseLegacyRepObjectFieldsSerialization | Options.SerializeAssignee | Options.UseSeidsCache;
        /// <summary>
        /// 32|64|128 = 224: newer base fields, the reviewer list and comment stats, with no single
        /// assignee.
        /// </summary>
        public const Options QUERY_SERIALIZATION_V2 = Options.SerializeReviewers | Options.SerializeStats | Options.UseSeidsCache;
        /// <summary>
        /// Adds merge-request status and destination branch, giving 480.
        /// </summary>
        public const Options QUERY_SERIALIZATION_V3 = QUERY_SERIALIZATION_V2 | Options.SerializeMergeRequestFields;

        /// <summary>
        /// 4|8|16 = 28; UseSeidsCache is off, so the assignee SEID is written in full and the
        /// target type takes four bytes.
        /// </summary>
        public const Options REVIEWHANDLER_MESSAGES_V0 = Options.SerializeFIdAssignee | Options.SerializeAssignee | Options.UseInt32ForTargetType;
        /// <summary>
        /// These two carry the same bits as QUERY_SERIALIZATION_V2 (224) and QUERY_SERIALIZATION_V3
        /// (480).
        /// </summary>
        public const Options REVIEWHANDLER_MESSAGES_V1 = Options.SerializeReviewers | Options.SerializeStats | Options.UseSeidsCache;
        public const Options REVIEWHANDLER_MESSAGES_V2 = Options.SerializeReviewers | Options.SerializeStats | Options.UseSeidsCache | Options.SerializeMergeRequestFields;

        /// <summary>
        /// Same value, 28, as REVIEWHANDLER_MESSAGES_V0.
        /// </summary>
        public const Options SECURITY_HANDLER_MESSAGES_OPTIONS = Options.SerializeFIdAssignee | Options.SerializeAssignee | Options.UseInt32ForTargetType;

        /// <summary>
        /// No cache is passed because the replication options leave UseSeidsCache off.
        /// </summary>
        public static void SerializeForReplicationPackage(ReviewInfo reviewInfo, PlasticBinaryWriter writer)
        {
            Serialize(reviewInfo, writer, REPLICATION_PACKAGE_OPTIONS, null);
        }

        public static ReviewInfo DeserializeForReplicationPackage(PlasticBinaryReader reader)
        {
            return Deserialize(reader, REPLICATION_PACKAGE_OPTIONS, null);
        }

        public static void Serialize(
            ReviewInfo reviewInfo,
            PlasticBinaryWriter writer,
            Options options,
            Dictionary<SEID, short> seidIndexCache)
        {
            // Base fields are written before the null check, so a null review still writes those
            // bytes.
            SerializeRepObjectInfoFields(reviewInfo, writer, options, seidIndexCache);

            // After the base fields, nothing more is written for a null review.
            if (reviewInfo == null)
                return;

            writer.WriteString(reviewInfo.Title);

            // The dictionary is handed on only with UseSeidsCache; otherwise the assignee SEID is
            // written in full.
            if (HasFlag(options, Options.SerializeAssignee))
                SerializeAssignee(
                    reviewInfo.Assignee, writer,
                    HasFlag(options, Options.UseSeidsCache) ? seidIndexCache : null);

            if (HasFlag(options, Options.SerializeFIdAssignee))
                writer.WriteInt64(reviewInfo.FIdAssignee);

            writer.WriteInt32(reviewInfo.StatusId);
            writer.WriteInt64(reviewInfo.TargetId);
            SerializeTargetType(reviewInfo.TargetType, writer, options);
            // Ticks are written as unsigned 64-bit; Deserialize reads them back as signed 64-bit.
            writer.WriteUInt64((ulong)reviewInfo.UtcModifiedTimeStamp.Ticks);
            writer.WriteUInt64(reviewInfo.mDateClosed);

            // Reviewers use the dictionary whenever it is non-null, whether or not UseSeidsCache
            // is set.
            if (HasFlag(options, Options.SerializeReviewers))
                SerializeReviewers(
                    reviewInfo.Reviewers, writer, seidIndexCache);

            if (HasFlag(options, Options.SerializeStats))
            {
                writer.WriteInt32(reviewInfo.CommentsCount);
                writer.WriteInt32(reviewInfo.UserCommentsCount);
                writer.WriteInt32(reviewInfo.UnresolvedChangesCount);
                writer.WriteInt32(reviewInfo.UnansweredQuestionsCount);
            }

            if (HasFlag(options, Options.SerializeMergeRequestFields))
            {
                // Merge-request status takes a single byte.
                writer.WriteByte((byte)reviewInfo.MergeRequestStatus);
                writer.WriteInt64(reviewInfo.MergeDestinationBranchId);
            }
        }

        public static ReviewInfo Deserialize(
            PlasticBinaryReader reader, Options options, SEID[] seidIndexCache)
        {
            ReviewInfo review = new ReviewInfo();

            // This call fills in review.Id, which the next check reads.
            DeserializeRepObjectInfoFields(reader, options, review);

            // An id of -5 stops reading here and yields null, so none of the later fields are
            // consumed.
            if (review.Id == -5L)
                return null;

            review.Title = reader.ReadString();

            // The assignee goes through SetLegacyAssignee instead of a property setter.
            if (HasFlag(options, Options.SerializeAssignee))
                review.SetLegacyAssignee(DeserializeAssignee(reader, options));

            if (HasFlag(options, Options.SerializeFIdAssignee))
                review.FIdAssignee = reader.ReadInt64();

            review.StatusId = reader.ReadInt32();
            review.TargetId = reader.ReadInt64();
            // Reads two or four bytes, matching UseInt32ForTargetType, then casts to ObjectType.
            review.TargetType = (ObjectType)DeserializeTargetType(reader, options);
            review.UtcModifiedTimeStamp = new DateTime(reader.ReadInt64());
            review.mDateClosed = (ulong)reader.ReadInt64();

            // A null array means each reviewer is read as a full SEID.
            if (HasFlag(options, Options.SerializeReviewers))
                review.Reviewers = DeserializeReviewers(reader, seidIndexCache);

            if (HasFlag(options, Options.SerializeStats))
            {
                review.CommentsCount = reader.ReadInt32();
                review.UserCommentsCount = reader.ReadInt32();
                review.UnresolvedChangesCount = reader.ReadInt32();
                review.UnansweredQuestionsCount = reader.ReadInt32();
            }

            if (HasFlag(options, Options.SerializeMergeRequestFields))
            {
                review.MergeRequestStatus = (MergeRequestStatus)reader.ReadByte();
                review.MergeDestinationBranchId = reader.ReadInt64();
            }

            return review;
        }

        static void SerializeRepObjectInfoFields(
            ReviewInfo reviewInfo,
            PlasticBinaryWriter writer,
            Options options,
            Dictionary<SEID, short> seidIndexCache)
        {
            // In the legacy path the repository id is written unless SkipRepIdSerialization is
            // set, and the dictionary is passed only with UseSeidsCache.
            if (HasFlag(options, Options.UseLegacyRepObjectFieldsSerialization))
            {
                SerializedObjectManager.SerializeRepObjectInfo(
                    reviewInfo,
                    SerializedObjectManager.GetTimeStamp(reviewInfo),
                    writer,
                    HasFlag(options, Options.UseSeidsCache) ? seidIndexCache : null,
                    !HasFlag(options, Options.SkipRepIdSerialization));
                return;
            }

            // Without the legacy flag, SkipRepIdSerialization and UseSeidsCache play no part in
            // the base fields.
            ObjectSerialization.SerializeRepObjectInfoFields(reviewInfo, writer);
        }

        static void DeserializeRepObjectInfoFields(
            PlasticBinaryReader reader,
            Options options,
            ReviewInfo reviewInfo)
        {
            if (HasFlag(options, Options.UseLegacyRepObjectFieldsSerialization))
            {
                // The reader side gets only a bool for cache use, not a cache.
                SerializedObjectManager.DeserializeRepObjectInfo(
                    reviewInfo,
                    reader,
                    HasFlag(options, Options.UseSeidsCache),
                    !HasFlag(options, Options.SkipRepIdSerialization));
                return;
            }

            ObjectSerialization.DeserializeRepObjectInfoFields(reviewInfo, reader);
        }

        /// <summary>
        /// Writes a full SEID when there is no dictionary; otherwise writes a 16-bit index from
        /// GetOrAddSeidIndexFromCache, which may add the SEID to the shared dictionary.
        /// </summary>
        static void SerializeAssignee(
            SEID assignee,
            PlasticBinaryWriter writer,
            Dictionary<SEID, short> seidIndexCache)
        {
            if (seidIndexCache == null)
            {
                SerializedSecurityObjectManager.SerializeSEID(assignee, writer);
                return;
            }

            writer.WriteInt16(
                SerializeSeids.GetOrAddSeidIndexFromCache(
                    assignee, seidIndexCache));
        }

        /// <summary>
        /// With UseSeidsCache the 16-bit index is not looked up; its decimal text becomes the SEID
        /// value, so index 3 gives a SEID built from "3".
        /// </summary>
        static SEID DeserializeAssignee(PlasticBinaryReader reader, Options options)
        {
            return HasFlag(options, Options.UseSeidsCache) ?
                new SEID(reader.ReadInt16().ToString(), false) :
                SerializedSecurityObjectManager.DeserializeSEID(reader);
        }

        /// <summary>
        /// Layout is an Int32 count, or -1 for a null list, then for each reviewer its SEID or
        /// cache index followed by one status byte.
        /// </summary>
        static void SerializeReviewers(
            List<CodeReviewerInfo> reviewers,
            PlasticBinaryWriter writer,
            Dictionary<SEID, short> seidIndexCache)
        {
            if (reviewers == null)
            {
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(reviewers.Count);

            foreach (CodeReviewerInfo reviewer in reviewers)
            {
                if (seidIndexCache == null)
                    SerializedSecurityObjectManager.SerializeSEID(reviewer.Reviewer, writer);
                else
                    writer.WriteInt16(
                        SerializeSeids.GetOrAddSeidIndexFromCache(
                            reviewer.Reviewer, seidIndexCache));
                writer.WriteByte((byte)reviewer.Status);
            }
        }

        /// <summary>
        /// A count of -1 gives null and 0 gives an empty list; any other negative throws, so -2
        /// raises "Invalid reviewers count: -2".
        /// </summary>
        static List<CodeReviewerInfo> DeserializeReviewers(
            PlasticBinaryReader reader, SEID[] seidIndexCache)
        {
            int count = reader.ReadInt32();

            if (count == -1)
                return null;

            if (count < 0)
                throw new FormatException(
                    string.Format("Invalid reviewers count: {0}", count));

            List<CodeReviewerInfo> result = new List<CodeReviewerInfo>();

            for (int i = 0; i < count; i++)
            {
                CodeReviewerInfo reviewer = new CodeReviewerInfo();
                if (seidIndexCache == null)
                    reviewer.Reviewer = SerializedSecurityObjectManager.DeserializeSEID(reader);
                else
                    reviewer.Reviewer = SerializeSeids.DeserializeSeidFromIndex(seidIndexCache, reader);
                reviewer.Status = (CodeReviewStatus)reader.ReadByte();
                result.Add(reviewer);
            }

            return result;
        }

        /// <summary>
        /// The short cast keeps only the low 16 bits, so values outside the Int16 range do not
        /// survive the two-byte form.
        /// </summary>
        static void SerializeTargetType(
            ObjectType targetType,
            PlasticBinaryWriter writer,
            Options options)
        {
            if (HasFlag(options, Options.UseInt32ForTargetType))
            {
                writer.WriteInt32((int)targetType);
                return;
            }

            writer.WriteInt16((short)targetType);
        }

        static int DeserializeTargetType(PlasticBinaryReader reader, Options options)
        {
            if (HasFlag(options, Options.UseInt32ForTargetType))
                return reader.ReadInt32();

            return reader.ReadInt16();
        }

        /// <summary>
        /// True only when every bit of flag is set: with options 137 and flag 8, 137 &amp; 8 = 8,
        /// so true. A flag of None always yields true.
        /// </summary>
        static bool HasFlag(Options options, Options flag)
        {
            return (options & flag) == flag;
        }
    }
}
