/*
 * Defines the wire messages for code-review operations. Each class keeps its payload in public
 * fields. Serialize writes a version header and then the fields, and Deserialize reads the header
 * and then the same fields in the same order, so the two methods must always be changed together.
 * GetReviewsByTypeIdMessage and UpdateReviewerMessage add extra fields when Version is 1 or more;
 * every other reader here uses the version-zero check. Reviewer entries go through the shared
 * SerializeCodeReviewerInfo helper, which writes each entry as a SEID plus a status byte and also
 * handles null entries and null lists.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Carries one reviewer entry. Its body is written by
    /// SerializeCodeReviewerInfo.SerializeSingle, so the null-entry handling described on that
    /// helper applies here too.
    /// </summary>
    public class UpdateReviewerResponseMessage : INetworkMessage
    {
        public CodeReviewerInfo ReviewerInfo;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializeCodeReviewerInfo.SerializeSingle(ReviewerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version header comes first on the wire, so it must be read before any payload
            // field or every later read would be misaligned.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ReviewerInfo = SerializeCodeReviewerInfo.DeserializeSingle(reader);
        }
    }

    /// <summary>
    /// Wraps a single ReviewCommentInfo. The body layout is defined by ObjectSerialization, not by
    /// this class, so a change to the comment encoding belongs there.
    /// </summary>
    public class ReviewCommentInfoResponseMessage : INetworkMessage
    {
        public ReviewCommentInfo CommentInfo;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeSingleReviewCommentInfo(CommentInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            CommentInfo = ObjectSerialization.DeserializeSingleReviewCommentInfo(reader);
        }
    }

    /// <summary>
    /// Wire layout after the version header is RepId, ReviewId (int64), Comment (string), Type (one
    /// byte), RevisionId (int64), LocationSpec (string) and ChangesetId (int64). Deserialize must
    /// read the fields in exactly this order.
    /// </summary>
    public class CreateCodeReviewCommentMessage : INetworkMessage
    {
        public RepId RepId;

        public long ReviewId;
        public string Comment;
        public CodeReviewCommentType Type;

        public long RevisionId;
        public string LocationSpec;

        public long ChangesetId;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(ReviewId);
            writer.WriteString(Comment);
            // Type travels as a single byte, so only enum values from 0 to 255 survive the round
            // trip. Deserialize casts the byte straight back to the enum without checking its
            // range.
            writer.WriteByte((byte)Type);

            writer.WriteInt64(RevisionId);
            writer.WriteString(LocationSpec);

            writer.WriteInt64(ChangesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            ReviewId = reader.ReadInt64();
            Comment = reader.ReadString();
            Type = (CodeReviewCommentType)reader.ReadByte();

            RevisionId = reader.ReadInt64();
            LocationSpec = reader.ReadString();

            ChangesetId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Has the same shape as the create message, minus the review, revision, location and changeset
    /// fields. The reply is tied only to ParentCommentId inside the given repository.
    /// </summary>
    public class CreateCodeReviewCommentReplyMessage : INetworkMessage
    {
        public RepId RepId;

        public long ParentCommentId;
        public string Comment;
        public CodeReviewCommentType Type;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(ParentCommentId);
            writer.WriteString(Comment);
            writer.WriteByte((byte)Type);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            ParentCommentId = reader.ReadInt64();
            Comment = reader.ReadString();
            Type = (CodeReviewCommentType)reader.ReadByte();
        }
    }

    /// <summary>
    /// Layout after the header is RepId, then two int64 values: the comment id first and the
    /// changeset id second. Because both are int64, swapping them on one side would not fail; it
    /// would only exchange the two ids.
    /// </summary>
    public class SetCodeReviewCommentAppliedInChangesetMessage : INetworkMessage
    {
        public RepId RepId;

        public long CodeReviewCommentId;
        public long ChangesetId;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(CodeReviewCommentId);
            writer.WriteInt64(ChangesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            CodeReviewCommentId = reader.ReadInt64();
            ChangesetId = reader.ReadInt64();
        }
    }

    public class GetReviewersMessage : INetworkMessage
    {
        public RepId RepId;

        public long ReviewId;
        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(ReviewId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            ReviewId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Defaults to version 1, which puts a MaxResponseVersion byte (default 2) right after the
    /// version header and before the RepId.
    /// </summary>
    public class GetReviewsByTypeIdMessage : INetworkMessage
    {
        public RepId RepId;

        public ObjectType Type;
        public long Id;

        public byte Version = 1;
        public byte MaxResponseVersion = 2;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // For example, with Version=1 the stream is the header, the byte 2, RepId, the type
            // byte and Id. With Version=0 the MaxResponseVersion byte is left out entirely.
            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteByte((byte)Type);
            writer.WriteInt64(Id);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Versions 0 and 1 are the bounds passed to the check. A version 0 stream carries no
            // MaxResponseVersion, so that field is set to 0 instead of being read, which keeps the
            // following RepId read aligned.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 1);

            MaxResponseVersion = Version >= 1 ?
                reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            Type = (ObjectType)reader.ReadByte();
            Id = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Layout is RepId, then ReviewId (int64), then the reviewer's SEID, in that order.
    /// </summary>
    public class AddReviewerMessage : INetworkMessage
    {
        public RepId RepId;
        public long ReviewId;

        public SEID Reviewer;

        public byte Version = 0;
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(ReviewId);

            SerializedSecurityObjectManager.SerializeSEID(Reviewer, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            ReviewId = reader.ReadInt64();

            Reviewer = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    /// <summary>
    /// Matches AddReviewerMessage byte for byte; only the class differs.
    /// </summary>
    public class RemoveReviewerMessage : INetworkMessage
    {
        public RepId RepId;
        public long ReviewId;

        public SEID Reviewer;

        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(ReviewId);

            SerializedSecurityObjectManager.SerializeSEID(Reviewer, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            ReviewId = reader.ReadInt64();

            Reviewer = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    /// <summary>
    /// Defaults to version 2 with MaxResponseVersion 0. From version 1 onward two fields are added:
    /// MaxResponseVersion right after the header, and StatusChangeComment at the very end. Versions
    /// 1 and 2 produce the same layout in this code.
    /// </summary>
    public class UpdateReviewerMessage : INetworkMessage
    {
        public RepId RepId;
        public long ReviewId;

        public SEID Reviewer;
        public CodeReviewStatus Status;
        public string StatusChangeComment;

        public byte Version = 2;
        public byte MaxResponseVersion = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(ReviewId);

            SerializedSecurityObjectManager.SerializeSEID(Reviewer, writer);
            writer.WriteByte((byte)Status);

            // A null StatusChangeComment is sent as an empty string, so a reader of a version 1 or
            // 2 stream gets an empty string rather than null.
            if (Version >= 1)
                writer.WriteString(StatusChangeComment == null ?
                    string.Empty : StatusChangeComment);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // For example, a version 0 stream ends after the status byte, leaving
            // MaxResponseVersion at 0 and StatusChangeComment unread. A version 2 stream reads
            // both fields.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            MaxResponseVersion = Version >= 1 ?
                reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            ReviewId = reader.ReadInt64();

            Reviewer = SerializedSecurityObjectManager.DeserializeSEID(reader);
            Status = (CodeReviewStatus)reader.ReadByte();

            if (Version >= 1)
                StatusChangeComment = reader.ReadString();
        }
    }

    /// <summary>
    /// Shared encoding for reviewer entries. An entry is a SEID followed by one status byte, and a
    /// list is an int32 count followed by that many entries.
    /// </summary>
    static class SerializeCodeReviewerInfo
    {
        internal static void SerializeList(
            List<CodeReviewerInfo> reviewers,
            PlasticBinaryWriter writer)
        {
            // A null list is written as count 0, which DeserializeList reads back as an empty list
            // rather than null.
            if (reviewers == null)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(reviewers.Count);

            foreach (CodeReviewerInfo rev in reviewers)
                SerializeSingle(rev, writer);
        }

        internal static List<CodeReviewerInfo> DeserializeList(
            PlasticBinaryReader reader)
        {
            int revsCount = reader.ReadInt32();

            // A negative count can only come from corrupt or mismatched data. It is rejected with
            // InvalidDataException before the loop runs.
            if (revsCount < 0)
                throw new InvalidDataException(
                    "Invalid reviewers count: " + revsCount);

            var result = new List<CodeReviewerInfo>();

            if (revsCount == 0)
                return result;

            for (int i = 0; i < revsCount; i++)
                result.Add(DeserializeSingle(reader));

            return result;
        }

        internal static void SerializeSingle(
            CodeReviewerInfo reviewer,
            PlasticBinaryWriter writer)
        {
            // A null reviewer still fills the same two slots, a null SEID and a zero status byte.
            // This keeps every later entry in the stream at its expected position.
            if (reviewer == null)
            {
                SerializedSecurityObjectManager.SerializeSEID(null, writer);
                writer.WriteByte(0);
                return;
            }

            SerializedSecurityObjectManager.SerializeSEID(
                reviewer.Reviewer, writer);

            writer.WriteByte((byte)reviewer.Status);
        }

        internal static CodeReviewerInfo DeserializeSingle(
            PlasticBinaryReader reader)
        {
            CodeReviewerInfo result = new CodeReviewerInfo();

            result.Reviewer = SerializedSecurityObjectManager.DeserializeSEID(
                reader);

            result.Status = (CodeReviewStatus)reader.ReadByte();

            // A null SEID paired with UnderReview status is treated as the null-entry marker and
            // returned as null. Any other status with a null SEID yields an object whose Reviewer
            // is null.
            if (result.Reviewer == null &&
                result.Status == CodeReviewStatus.UnderReview)
                return null;

            return result;
        }
    }
}
