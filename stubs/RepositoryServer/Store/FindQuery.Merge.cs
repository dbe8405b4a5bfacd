// STAND-IN: the fields of code reviews and their comments that find queries of the stand-in
// repository server (stubs/RepositoryServer) compare (FindQuery), and the merges they find: the
// merge links that checkins recorded, numbered in the order of their changesets.
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Stubs.RepositoryServer
{
    static partial class FindQuery
    {
        // The link type of each MergeType, in its order.
        internal static readonly string[] MergeLinkNames = { InternalNames.MergeLink, InternalNames.CherryPickLink,
            InternalNames.IntervalCherryPickLink, InternalNames.CherryPickSubtractiveLink,
            InternalNames.IntervalCherryPickSubtractiveLink };

        // Each merge from its source changeset (and base) into the changeset that recorded it, with
        // that changeset's owner and date.
        static List<MergeLinkRealizationInfo> MergeRealizations(RepositoryData rep)
        {
            List<long> numbers = new List<long>(rep.MergeLinks.Keys);
            numbers.Sort();
            List<MergeLinkRealizationInfo> result = new List<MergeLinkRealizationInfo>();
            foreach (long number in numbers)
            {
                ChangesetInfo dst = rep.FindChangeset(number);
                foreach (PendingMergeLink link in rep.MergeLinks[number])
                {
                    MergeLinkRealizationInfo merge = new MergeLinkRealizationInfo();
                    rep.Init(merge, result.Count + 1, Guid.Empty, dst.UtcTimeStamp);
                    merge.Owner = dst.Owner;
                    merge.IdLink = (long)link.MergeType;
                    merge.LinkName = MergeLinkNames[(int)link.MergeType];
                    merge.SourceObject = rep.FindChangeset(link.SourceChangesetId);
                    merge.DestinationObject = dst;
                    merge.BaseObject = rep.FindChangeset(link.BaseChangesetId);
                    result.Add(merge);
                }
            }
            return result;
        }

        static object ReviewField(RepObjectInfo obj, EnumQueryAttributeType type)
        {
            ReviewInfo review = obj as ReviewInfo;
            CodeReviewCommentInfo comment = obj as CodeReviewCommentInfo;
            switch (type)
            {
                case EnumQueryAttributeType.ReviewTitle: return review.Title;
                case EnumQueryAttributeType.ReviewStatus: return review.StatusId;
                case EnumQueryAttributeType.ReviewTargetId: return review.TargetId;
                case EnumQueryAttributeType.ReviewTargetType: return (int)review.TargetType;
                case EnumQueryAttributeType.ReviewModifiedDate: return review.UtcModifiedTimeStamp;
                case EnumQueryAttributeType.ReviewMergeRequestStatus: return (int)review.MergeRequestStatus;
                case EnumQueryAttributeType.ReviewMergeDestinationBranch: return review.MergeDestinationBranchId;
                case EnumQueryAttributeType.CommentReviewId: return comment.ReviewId;
                case EnumQueryAttributeType.CommentParentId: return comment.ParentCommentId;
                case EnumQueryAttributeType.CommentType: return (int)comment.Type;
                case EnumQueryAttributeType.CommentRevisionId: return comment.RevisionId;
                case EnumQueryAttributeType.CommentChangesetId: return comment.ChangesetId;
                case EnumQueryAttributeType.CommentModifiedDate: return comment.UtcModifiedTimeStamp;
            }
            throw new NotSupportedException("ExecuteSimpleQuery: field " + type);
        }
    }
}
