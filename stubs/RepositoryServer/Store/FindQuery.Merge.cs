// STAND-IN: the fields of code reviews and their comments that find queries of the stand-in
// repository server (stubs/RepositoryServer) compare (FindQuery).
using System;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    static partial class FindQuery
    {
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
