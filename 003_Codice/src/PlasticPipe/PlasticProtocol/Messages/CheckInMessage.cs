/*
 * Carries a check-in request for a branch from a root revision, with a checkin source and options.
 * The same class holds static helpers that CheckInChangedTreeMessage also calls. Version 1 adds an
 * options byte and version 2 a response-version byte. In version 0, SkipCheckMergeNeeded is
 * encoded as an extra last pending merge link: source and base changeset -2, type
 * IntervalCherrypickSubtractive. Serialize appends this link, and Deserialize detects and removes
 * it, restoring the option.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class CheckInMessage : INetworkMessage
    {
        internal RepId RepId;
        internal long BranchId;
        internal long RootRevId;
        internal CheckinSource CiSource;
        internal CheckinOptions Options;

        internal byte Version = 2;
        internal byte MaxResponseVersion = 3;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
            writer.WriteInt64(RootRevId);

            if (Version == 0 && IsFlagSet(Options, CheckinOptions.SkipCheckMergeNeeded))
            {
                CiSource.pendingMergeLinks = AppendSkipMergeNeededCheckHackMergeLink(
                CiSource.pendingMergeLinks);
            }

            ItemHandlerMessagesSerialization.Checkin.SerializeCheckinSource(CiSource, writer);

            // A version 0 message ends after the checkin source, because the options byte exists
            // only from version 1.
            if (Version == 0)
                return;

            writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);
            MaxResponseVersion = (Version >= 2) ? reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            RootRevId = reader.ReadInt64();

            CiSource = ItemHandlerMessagesSerialization.Checkin.DeserializeCheckinSource(reader);

            if (Version > 0)
            {
                Options = (CheckinOptions)reader.ReadByte();
                return;
            }

            // V0 Message

            if (!IsSkipMergeNeededCheckSet(CiSource.pendingMergeLinks))
                return;

            // This point is reached only when the sentinel is the last link, so the array is
            // non-empty and dropping one element leaves a length of zero or more.
            CiSource.pendingMergeLinks = RemoveSkipMergeNeededCheckHackMergeLink(
                CiSource.pendingMergeLinks.Data);

            // Assigned outright rather than OR-ed in, because a version 0 message carries no other
            // option.
            Options = CheckinOptions.SkipCheckMergeNeeded;
        }

        /// <summary>
        /// Only the last link is inspected. Null wrappers, null data and empty arrays all count as
        /// not set.
        /// </summary>
        internal static bool IsSkipMergeNeededCheckSet(SerializedPendingMergeLinks mergeLinks)
        {
            if (mergeLinks == null || mergeLinks.Data == null || mergeLinks.Data.Length == 0)
                return false;

            PendingMergeLink lastMerge = mergeLinks.Data[mergeLinks.Data.Length - 1];

            // -2,-2 and IntervalCherrypickSubtractive are ignored values basically
            // as they don't apply to branch to branch merges where SkipCheckMergeNeeded applies,
            // so these values are used to trigger the hack
            return lastMerge.MergeType == MergeType.IntervalCherrypickSubtractive &&
                lastMerge.SourceChangesetId == -2 && lastMerge.BaseChangesetId == -2;
        }

        /// <summary>
        /// Builds and returns a new wrapper and does not modify the one passed in. For example,
        /// links [A, B] become [A, B, sentinel], and null or empty input becomes [sentinel].
        /// </summary>
        internal static SerializedPendingMergeLinks AppendSkipMergeNeededCheckHackMergeLink(
            SerializedPendingMergeLinks current)
        {
            PendingMergeLink mergeLinkToAppend = new PendingMergeLink(-2, -2,
                MergeType.IntervalCherrypickSubtractive);

            if (current == null || current.Data == null || current.Data.Length == 0)
            {
                return new SerializedPendingMergeLinks(
                    new PendingMergeLink[] { mergeLinkToAppend });
            }

            var newList = new System.Collections.Generic.List<PendingMergeLink>(current.Data);
            newList.Add(mergeLinkToAppend);

            return new SerializedPendingMergeLinks(newList.ToArray());
        }

        internal static SerializedPendingMergeLinks RemoveSkipMergeNeededCheckHackMergeLink(
            PendingMergeLink[] current)
        {
            // Callers pass a non-empty array whose last element is the sentinel. All but the last
            // element are copied, so [A, B, sentinel] becomes [A, B].
            PendingMergeLink[] newMergeLinks = new PendingMergeLink[current.Length - 1];

            Array.Copy(current, newMergeLinks, newMergeLinks.Length);

            return new SerializedPendingMergeLinks(newMergeLinks);
        }

        /// <summary>
        /// True only when every bit of flag is also set in options.
        /// </summary>
        internal static bool IsFlagSet(CheckinOptions options, CheckinOptions flag)
        {
            return ((options & flag) == flag);
        }
    }
}
