/*
 * Declares review and code-review operations in a repository. It covers creating, editing and
 * deleting reviews and merge requests, review comments, code-review comments with replies, and
 * reviewers. Reviews and reviewers are found by long ids plus SEID values, and several methods
 * return an info object while others return only a long id.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IReviewHandler
    {
        ReviewInfo CreateReview(RepId repId, ReviewInfo rwInfo);
        ReviewInfo GetReviewInfo(RepId repId, long reviewId);
        void DeleteReview(RepId repId, long reviewId);
        /// <summary>
        /// EditLegacyReview replaces a whole ReviewInfo. The title, merge-request status and
        /// destination-branch methods each change a single field by review id.
        /// </summary>
        ReviewInfo EditLegacyReview(RepId repId, ReviewInfo editedReview);
        void EditReviewTitle(RepId repId, long reviewId, string title);
        /// <summary>
        /// Takes a merge changeset id together with the new status.
        /// </summary>
        void EditMergeRequestStatus(RepId repId, long reviewId, MergeRequestStatus status, long mergeChangesetId);
        void EditMergeRequestDestinationBranch(RepId repId, long reviewId, long mergeDestinationBranchId);

        ReviewCommentInfo CreateComment(RepId repId, ReviewCommentInfo commentInfo);
        void DeleteComment(RepId repId, long commentId);
        ReviewCommentInfo EditComment(RepId repId, ReviewCommentInfo editedComment);

        /// <summary>
        /// Returns a long id rather than an info object. The location is a string spec, tied to a
        /// revision and a changeset.
        /// </summary>
        long CreateCodeReviewComment(
            RepId repId,
            long reviewId,
            string comment,
            CodeReviewCommentType type,
            long revisionId,
            string locationSpec,
            long changesetId);

        /// <summary>
        /// A reply is anchored by its parent comment id instead of a review id.
        /// </summary>
        long CreateCodeReviewCommentReply(
            RepId repId,
            long parentCommentId,
            string comment,
            CodeReviewCommentType type);

        /// <summary>
        /// Links an existing code-review comment to a changeset id.
        /// </summary>
        void SetCodeReviewCommentAppliedInChangeset(
            RepId repId,
            long codeReviewCommentId,
            long changesetId);

        List<CodeReviewerInfo> GetReviewers(RepId repId, long reviewId);
        List<ReviewInfo> GetReviewsByTypeId(RepId repId, ObjectType type, long id);
        CodeReviewerInfo AddReviewer(RepId repId, long reviewId, SEID reviewer);
        void RemoveReviewer(RepId repId, long reviewId, SEID reviewer);

        /// <summary>
        /// LegacyUpdateReviewer and UpdateReviewer have identical parameter and return types, so
        /// they differ only by name.
        /// </summary>
        CodeReviewerInfo LegacyUpdateReviewer(
                    RepId repId,
                    long reviewId,
                    SEID reviewer,
                    CodeReviewStatus status,
                    string statusChangeComment);

        CodeReviewerInfo UpdateReviewer(
            RepId repId,
            long reviewId,
            SEID reviewer,
            CodeReviewStatus status,
            string statusChangeComment);
    }
}
