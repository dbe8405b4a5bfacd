using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Codice.CM.Common
{
    public static class TimelineCommentSpec
    {
        /// <summary>
        /// Kinds that GetCommentValueAndType assigns; None is returned for a comment that matches
        /// no known prefix.
        /// </summary>
        public enum TimelineCommentType
        {
            Description,
            RenamedTitle,
            RequestedReviewFrom,
            ReRequestedReviewFrom,
            RemovedRequestedReviewFrom,
            ReviewStatusReworkRequired,
            ReviewStatusUnderReview,
            ReviewStatusReviewed,
            MergeRequestStatusDraftToOpen,
            MergeRequestStatusDraftToClosed,
            MergeRequestStatusOpenToDraft,
            MergeRequestStatusOpenToClosed,
            MergeRequestStatusOpenToMerged,
            MergeRequestStatusClosedToOpen,
            MergeRequestStatusMergedToOpen,
            ChangedMergeRequestDestination,
            HiddenMergeRequestBranch,
            UnhiddenMergeRequestBranch,
            None
        }

        const string DESCRIPTION_PREFIX = "[description]";
        const string RENAMED_TITLE_PREFIX = "[renamed-title]";
        const string REQUESTED_REVIEW_FROM_PREFIX = "[requested-review-from]";
        const string RE_REQUESTED_REVIEW_FROM_PREFIX = "[re-requested-review-from]";
        const string REMOVE_REQUESTED_REVIEW_FROM_PREFIX = "[removed-requested-review-from]";
        const string REVIEW_STATUS_UNDER_REVIEW_PREFIX = "[status-under-review]";
        const string REVIEW_STATUS_REWORK_REQUIRED_PREFIX = "[status-rework-required]";
        const string REVIEW_STATUS_REVIEWED_PREFIX = "[status-reviewed]";
        const string MERGEREQUEST_STATUS_DRAFT_TO_OPEN_PREFIX = "[mergerequest-status-draft-to-open]";
        const string MERGEREQUEST_STATUS_DRAFT_TO_CLOSED_PREFIX = "[mergerequest-status-draft-to-closed]";
        const string MERGEREQUEST_STATUS_OPEN_TO_DRAFT_PREFIX = "[mergerequest-status-open-to-draft]";
        const string MERGEREQUEST_STATUS_OPEN_TO_CLOSED_PREFIX = "[mergerequest-status-open-to-closed]";
        const string MERGEREQUEST_STATUS_OPEN_TO_MERGED_PREFIX = "[mergerequest-status-open-to-merged]";
        const string MERGEREQUEST_STATUS_CLOSED_TO_OPEN_PREFIX = "[mergerequest-status-closed-to-open]";
        const string MERGEREQUEST_STATUS_MERGED_TO_OPEN_PREFIX = "[mergerequest-status-merged-to-open]";
        const string CHANGED_MERGEREQUEST_DESTINATION_PREFIX = "[changed-mergerequest-destination]";
        const string HIDDEN_MERGEREQUEST_BRANCH_PREFIX = "[hidden-mergerequest-branch]";
        const string UNHIDDEN_MERGEREQUEST_BRANCH_PREFIX = "[unhidden-mergerequest-branch]";

        /// <summary>
        /// Legacy shapes put the data inside the bracket, e.g. "[requested-review-from-x]", which
        /// is why these constants lack the closing bracket.
        /// </summary>
        const string REQUESTED_REVIEW_FROM_LEGACY_PREFIX = "[requested-review-from-";
        const string RE_REQUESTED_REVIEW_FROM_LEGACY_PREFIX = "[re-requested-review-from-";
        // Workaround: To extract from [requested-review-from-{data}] regex. This regex is not entirely correct as it does not allow
        // SEIDs that contain closing square brackets (]) since this char is used as a delimiter. But doesn't affect us since SEIDs are
        // only [a-zA-Z0-9_\-\.] chars
        static readonly Regex RequestedReviewFromRegex =
            new Regex(@"\[requested-review-from-(.*?)\]", RegexOptions.Compiled | RegexOptions.NonBacktracking, TimeSpan.FromSeconds(1));
        /// <summary>
        /// Joins several reviewer entries in one requested-review comment, e.g.
        /// "[requested-review-from]a;b".
        /// </summary>
        const char SEID_LIST_SEPARATOR = ';';
        /// <summary>
        /// Separates old and new ids in a destination-change comment, e.g.
        /// "[changed-mergerequest-destination]5;9".
        /// </summary>
        const char BRANCH_IDS_SEPARATOR = ';';

        /// <summary>
        /// Separates old and new titles; BuildRenamedTitleComment writes it and
        /// TryGetRenamedTitleCommentData splits on its first occurrence.
        /// </summary>
        const string RENAMED_TITLE_SEPARATOR = "#->#";

        public static bool IsDescription(string comment)
        {
            return comment.StartsWith(DESCRIPTION_PREFIX);
        }

        public static bool IsRenamedTitle(string comment)
        {
            return comment.StartsWith(RENAMED_TITLE_PREFIX);
        }

        public static bool IsRequestedReviewFrom(string comment)
        {
            // Accepts both the current shape and the legacy bracketed one, so
            // GetRequestedReviewListFromSeidData must handle either.
            return comment.StartsWith(REQUESTED_REVIEW_FROM_PREFIX) ||
                comment.StartsWith(REQUESTED_REVIEW_FROM_LEGACY_PREFIX);
        }

        public static bool IsReRequestedReviewFrom(string comment)
        {
            // Accepts both shapes; GetReRequestedReviewFromSeidData picks the parser by checking
            // the current prefix first.
            return comment.StartsWith(RE_REQUESTED_REVIEW_FROM_PREFIX) ||
                comment.StartsWith(RE_REQUESTED_REVIEW_FROM_LEGACY_PREFIX);
        }

        public static bool IsRemovedRequestedReviewFrom(string comment)
        {
            return comment.StartsWith(REMOVE_REQUESTED_REVIEW_FROM_PREFIX);
        }

        public static bool IsReviewStatusUnderReview(string comment)
        {
            return comment.StartsWith(REVIEW_STATUS_UNDER_REVIEW_PREFIX);
        }

        public static bool IsReviewStatusReworkRequired(string comment)
        {
            return comment.StartsWith(REVIEW_STATUS_REWORK_REQUIRED_PREFIX);
        }

        public static bool IsReviewStatusReviewed(string comment)
        {
            return comment.StartsWith(REVIEW_STATUS_REVIEWED_PREFIX);
        }

        public static bool IsMergeRequestStatusDraftToOpen(string comment)
        {
            return comment.StartsWith(MERGEREQUEST_STATUS_DRAFT_TO_OPEN_PREFIX);
        }

        public static bool IsMergeRequestStatusDraftToClosed(string comment)
        {
            return comment.StartsWith(MERGEREQUEST_STATUS_DRAFT_TO_CLOSED_PREFIX);
        }

        public static bool IsMergeRequestStatusOpenToDraft(string comment)
        {
            return comment.StartsWith(MERGEREQUEST_STATUS_OPEN_TO_DRAFT_PREFIX);
        }

        public static bool IsMergeRequestStatusOpenToClosed(string comment)
        {
            return comment.StartsWith(MERGEREQUEST_STATUS_OPEN_TO_CLOSED_PREFIX);
        }

        public static bool IsMergeRequestStatusOpenToMerged(string comment)
        {
            return comment.StartsWith(MERGEREQUEST_STATUS_OPEN_TO_MERGED_PREFIX);
        }

        public static bool IsMergeRequestStatusClosedToOpen(string comment)
        {
            return comment.StartsWith(MERGEREQUEST_STATUS_CLOSED_TO_OPEN_PREFIX);
        }

        public static bool IsMergeRequestStatusMergedToOpen(string comment)
        {
            return comment.StartsWith(MERGEREQUEST_STATUS_MERGED_TO_OPEN_PREFIX);
        }

        public static bool IsChangedMergeRequestDestination(string comment)
        {
            return comment.StartsWith(CHANGED_MERGEREQUEST_DESTINATION_PREFIX);
        }

        public static bool IsHiddenMergeRequestBranch(string comment)
        {
            return comment.StartsWith(HIDDEN_MERGEREQUEST_BRANCH_PREFIX);
        }

        public static bool IsUnhiddenMergeRequestBranch(string comment)
        {
            return comment.StartsWith(UNHIDDEN_MERGEREQUEST_BRANCH_PREFIX);
        }

        public static string GetDescriptionData(string comment)
        {
            // Returns everything after the prefix unchanged, which may be an empty string.
            return comment.Substring(DESCRIPTION_PREFIX.Length);
        }

        public static bool TryGetRenamedTitleCommentData(
            string comment, out string oldTitle, out string newTitle)
        {
            // Outputs are set to empty strings first so they are defined even when false is
            // returned.
            oldTitle = string.Empty;
            newTitle = string.Empty;

            string removedPrefix = comment.Substring(RENAMED_TITLE_PREFIX.Length);

            // IndexOf finds the first separator, so for "[renamed-title]Old#->#New" this gives
            // oldTitle "Old" and newTitle "New", and any later "#->#" stays inside newTitle.
            int separatorPosition = removedPrefix.IndexOf(RENAMED_TITLE_SEPARATOR);
            if (separatorPosition == -1)
                return false;

            oldTitle = removedPrefix.Substring(0, separatorPosition);
            newTitle = removedPrefix.Substring(separatorPosition +
                RENAMED_TITLE_SEPARATOR.Length);

            return true;
        }

        public static List<string> GetRequestedReviewListFromSeidData(string comment)
        {
            if (comment.StartsWith(REQUESTED_REVIEW_FROM_PREFIX))
            {
                // Current shape: "[requested-review-from]a;b" yields ["a", "b"]; with no data
                // after the prefix, Split returns one empty string rather than an empty list.
                return comment.Substring(REQUESTED_REVIEW_FROM_PREFIX.Length).Split(SEID_LIST_SEPARATOR).ToList();
            }

            return GetRequestedReviewListFromSeidDataLegacy(comment);
        }

        /// <summary>
        /// Collects the text between "[requested-review-from-" and the next "]" for every match, so
        /// "[requested-review-from-a][requested-review-from-b]" yields ["a", "b"]; no match yields
        /// an empty list.
        /// </summary>
        static List<string> GetRequestedReviewListFromSeidDataLegacy(string comment)
        {
            var matches = RequestedReviewFromRegex.Matches(comment);
            var guidList = new List<string>(matches.Count);
            foreach (Match match in matches)
                guidList.Add(match.Groups[1].Value);
            return guidList;
        }

        public static string GetReRequestedReviewFromSeidData(string comment)
        {
            // Current shape returns the whole remainder as a single value; otherwise the legacy
            // bracketed form is parsed.
            if (comment.StartsWith(RE_REQUESTED_REVIEW_FROM_PREFIX))
                return comment.Substring(RE_REQUESTED_REVIEW_FROM_PREFIX.Length);

            return GetReRequestedReviewFromSeidDataLegacy(comment);
        }

        public static string GetRemovedRequestedReviewFromSeidData(string comment)
        {
            return comment.Substring(REMOVE_REQUESTED_REVIEW_FROM_PREFIX.Length);
        }

        /// <summary>
        /// Takes the characters between the legacy prefix and the first "]". For
        /// "[re-requested-review-from-abc]" the prefix is 26 characters long and "]" is at index
        /// 29, so Substring(26, 3) returns "abc".
        /// </summary>
        static string GetReRequestedReviewFromSeidDataLegacy(string comment)
        {
            return comment.Substring(
                RE_REQUESTED_REVIEW_FROM_LEGACY_PREFIX.Length, 
                comment.IndexOf("]", StringComparison.Ordinal) - 
                    RE_REQUESTED_REVIEW_FROM_LEGACY_PREFIX.Length);
        }

        public static string GetReviewStatusUnderReviewData(string comment)
        {
            return comment.Substring(REVIEW_STATUS_UNDER_REVIEW_PREFIX.Length);
        }

        public static string GetReviewStatusReworkRequiredData(string comment)
        {
            return comment.Substring(REVIEW_STATUS_REWORK_REQUIRED_PREFIX.Length);
        }

        public static string GetReviewStatusReviewedData(string comment)
        {
            return comment.Substring(REVIEW_STATUS_REVIEWED_PREFIX.Length);
        }

        public static bool TryGetMergeRequestMergeChangesetIdData(string comment, out long mergeChangesetId)
        {
            // Expects the open-to-merged shape, which BuildMergeRequestStatusComment writes as the
            // prefix directly followed by the changeset id.
            var prefixRemoved = comment.Substring(MERGEREQUEST_STATUS_OPEN_TO_MERGED_PREFIX.Length);

            // A bare prefix means no id was written (the builder omits -1), so this reports
            // failure with -1 instead of trying to parse.
            if (prefixRemoved.Length == 0)
            {
                mergeChangesetId = -1;
                return false;
            }

            // "[mergerequest-status-open-to-merged]42" gives 42; non-numeric text makes TryParse
            // return false and set the output to 0.
            return long.TryParse(prefixRemoved, out mergeChangesetId);
        }

        public static bool TryGetChangedMergeRequestDestinationData(string comment, out long oldBranchId, out long newBranchId)
        {
            oldBranchId = -1;
            newBranchId = -1;
            var data = comment.Substring(CHANGED_MERGEREQUEST_DESTINATION_PREFIX.Length);

            // Only the first ';' counts, so "5;9;1" leaves "9;1" as the second part, which then
            // fails to parse.
            int branchIdsSeparatorPosition = data.IndexOf(BRANCH_IDS_SEPARATOR);
            if (branchIdsSeparatorPosition == -1)
                return false;

            // Because of short-circuiting, a bad old id leaves newBranchId at -1 while oldBranchId
            // is set to 0 by the failed TryParse.
            return long.TryParse(data.Substring(0, branchIdsSeparatorPosition), out oldBranchId) &&
                long.TryParse(data.Substring(branchIdsSeparatorPosition + 1), out newBranchId);
        }

        public static bool TryGetHiddenMergeRequestBranchIdData(string comment, out long branchId)
        {
            // The whole remainder after the prefix must be a number, e.g.
            // "[hidden-mergerequest-branch]12" gives 12.
            return long.TryParse(comment.Substring(HIDDEN_MERGEREQUEST_BRANCH_PREFIX.Length), out branchId);
        }

        public static bool TryGetUnhiddenMergeRequestBranchIdData(string comment, out long branchId)
        {
            return long.TryParse(comment.Substring(UNHIDDEN_MERGEREQUEST_BRANCH_PREFIX.Length), out branchId);
        }

        public static string BuildDescriptionComment(string editedDescription)
        {
            return DESCRIPTION_PREFIX + editedDescription;
        }

        public static string BuildRenamedTitleComment(string oldTitle, string newTitle)
        {
            // "Old" and "New" become "[renamed-title]Old#->#New"; neither title is escaped, so a
            // title containing the separator changes where the reader splits.
            return RENAMED_TITLE_PREFIX + $"{oldTitle}{RENAMED_TITLE_SEPARATOR}{newTitle}";
        }

        public static string BuildRequestedReviewListFromComment(List<string> seidDataArray)
        {
            // Inverse of the current-shape reader: ["a", "b"] becomes
            // "[requested-review-from]a;b".
            return REQUESTED_REVIEW_FROM_PREFIX + string.Join(SEID_LIST_SEPARATOR, seidDataArray);
        }

        public static string BuildReRequestedReviewFromComment(string seidData)
        {
            return RE_REQUESTED_REVIEW_FROM_PREFIX + seidData;
        }

        public static string BuildRemovedRequestedReviewFromComment(string seidData)
        {
            return REMOVE_REQUESTED_REVIEW_FROM_PREFIX + seidData;
        }

        public static string BuildStatusComment(CodeReviewStatus status, string comment)
        {
            // For a status that GetReviewStatusPrefix does not map, the prefix is empty and only
            // the comment text is returned.
            return GetReviewStatusPrefix(status) + comment;
        }

        public static string BuildMergeRequestStatusComment(
            MergeRequestStatus oldStatus, MergeRequestStatus newStatus, long mergeChangesetId = -1)
        {
            // Holds the transition prefix; the changeset id, when given, is appended right after
            // it.
            string changesetIdString = GetMergeRequestStatusPrefix(oldStatus, newStatus);

            // -1 marks "no changeset", so only the prefix is written and
            // TryGetMergeRequestMergeChangesetIdData later sees an empty remainder.
            if (mergeChangesetId == -1)
                return changesetIdString;

            return changesetIdString + mergeChangesetId.ToString();
        }

        public static string BuildChangedMergeRequestDestinationComment(long oldBranchId, long newBranchId)
        {
            // Ids 5 and 9 give "[changed-mergerequest-destination]5;9", the shape
            // TryGetChangedMergeRequestDestinationData splits on ';'.
            return CHANGED_MERGEREQUEST_DESTINATION_PREFIX + oldBranchId + BRANCH_IDS_SEPARATOR + newBranchId;
        }

        public static string BuildHiddenMergeRequestBranchComment(long branchId)
        {
            return HIDDEN_MERGEREQUEST_BRANCH_PREFIX + branchId;
        }

        public static string BuildUnhiddenMergeRequestBranchComment(long branchId)
        {
            return UNHIDDEN_MERGEREQUEST_BRANCH_PREFIX + branchId;
        }

        public static (string, TimelineCommentType) GetCommentValueAndType(string comment)
        {
            if (IsDescription(comment))
                return (GetDescriptionData(comment), TimelineCommentType.Description);

            if (IsRenamedTitle(comment))
                return (comment, TimelineCommentType.RenamedTitle);

            if (IsRequestedReviewFrom(comment))
                return (comment, TimelineCommentType.RequestedReviewFrom);

            if (IsReRequestedReviewFrom(comment))
                return (comment, TimelineCommentType.ReRequestedReviewFrom);

            if (IsRemovedRequestedReviewFrom(comment))
                return (comment, TimelineCommentType.RemovedRequestedReviewFrom);

            if (IsReviewStatusReworkRequired(comment))
                return (GetReviewStatusReworkRequiredData(comment), TimelineCommentType.ReviewStatusReworkRequired);

            if (IsReviewStatusUnderReview(comment))
                return (GetReviewStatusUnderReviewData(comment), TimelineCommentType.ReviewStatusUnderReview);

            if (IsReviewStatusReviewed(comment))
                return (GetReviewStatusReviewedData(comment), TimelineCommentType.ReviewStatusReviewed);

            if (IsMergeRequestStatusDraftToOpen(comment))
                return (comment, TimelineCommentType.MergeRequestStatusDraftToOpen);

            if (IsMergeRequestStatusDraftToClosed(comment))
                return (comment, TimelineCommentType.MergeRequestStatusDraftToClosed);

            if (IsMergeRequestStatusOpenToDraft(comment))
                return (comment, TimelineCommentType.MergeRequestStatusOpenToDraft);

            if (IsMergeRequestStatusOpenToClosed(comment))
                return (comment, TimelineCommentType.MergeRequestStatusOpenToClosed);

            if (IsMergeRequestStatusOpenToMerged(comment))
                return (comment, TimelineCommentType.MergeRequestStatusOpenToMerged);

            if (IsMergeRequestStatusClosedToOpen(comment))
                return (comment, TimelineCommentType.MergeRequestStatusClosedToOpen);

            if (IsMergeRequestStatusMergedToOpen(comment))
                return (comment, TimelineCommentType.MergeRequestStatusMergedToOpen);

            if (IsChangedMergeRequestDestination(comment))
                return (comment, TimelineCommentType.ChangedMergeRequestDestination);

            if (IsHiddenMergeRequestBranch(comment))
                return (comment, TimelineCommentType.HiddenMergeRequestBranch);

            if (IsUnhiddenMergeRequestBranch(comment))
                return (comment, TimelineCommentType.UnhiddenMergeRequestBranch);

            // Text without a known prefix is treated as an ordinary comment and returned as is.
            return (comment, TimelineCommentType.None);
        }

        /// <summary>
        /// Maps only the three listed review statuses; any other value gets an empty prefix.
        /// </summary>
        static string GetReviewStatusPrefix(CodeReviewStatus status)
        {
            switch (status)
            {
                case CodeReviewStatus.UnderReview:
                    return REVIEW_STATUS_UNDER_REVIEW_PREFIX;
                case CodeReviewStatus.ReworkRequired:
                    return REVIEW_STATUS_REWORK_REQUIRED_PREFIX;
                case CodeReviewStatus.Reviewed:
                    return REVIEW_STATUS_REVIEWED_PREFIX;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only the seven listed transitions have prefixes; any other old/new pair yields an empty
        /// string.
        /// </summary>
        static string GetMergeRequestStatusPrefix(MergeRequestStatus oldStatus, MergeRequestStatus newStatus)
        {
            if (oldStatus == MergeRequestStatus.Draft && newStatus == MergeRequestStatus.Open)
                return MERGEREQUEST_STATUS_DRAFT_TO_OPEN_PREFIX;

            if (oldStatus == MergeRequestStatus.Draft && newStatus == MergeRequestStatus.Closed)
                return MERGEREQUEST_STATUS_DRAFT_TO_CLOSED_PREFIX;

            if (oldStatus == MergeRequestStatus.Open && newStatus == MergeRequestStatus.Draft)
                return MERGEREQUEST_STATUS_OPEN_TO_DRAFT_PREFIX;

            if (oldStatus == MergeRequestStatus.Open && newStatus == MergeRequestStatus.Closed)
                return MERGEREQUEST_STATUS_OPEN_TO_CLOSED_PREFIX;

            if (oldStatus == MergeRequestStatus.Open && newStatus == MergeRequestStatus.Merged)
                return MERGEREQUEST_STATUS_OPEN_TO_MERGED_PREFIX;

            if (oldStatus == MergeRequestStatus.Closed && newStatus == MergeRequestStatus.Open)
                return MERGEREQUEST_STATUS_CLOSED_TO_OPEN_PREFIX;

            if (oldStatus == MergeRequestStatus.Merged && newStatus == MergeRequestStatus.Open)
                return MERGEREQUEST_STATUS_MERGED_TO_OPEN_PREFIX;

            return string.Empty;
        }
    }
}
