/*
 * Declares server operations for reviews and their comments, grouped under the inline section
 * comments. Every call carries orgId, RepId, trId, a SEID user and the client machine. Reviews and
 * plain comments are created from info objects and come back as info objects, while code review
 * comments are created from loose arguments and return only a long id; reviewers are managed by
 * reviewId plus a separate reviewer SEID.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IServerReviewHandler
    {
        // Review

        ReviewInfo CreateReview(
            uint orgId,
            RepId repId,
            ReviewInfo rwInfo,
            System.Guid trId,
            SEID user,
            string clientMachine);

        ReviewInfo GetReviewInfo(
            uint orgId,
            RepId repId,
            long reviewId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        void DeleteReview(
            uint orgId,
            RepId repId,
            long reviewId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Replaces a review from a whole edited ReviewInfo, whereas EditReviewTitle,
        /// EditMergeRequestStatus and EditMergeRequestDestinationBranch each change one part
        /// addressed by reviewId.
        /// </summary>
        ReviewInfo EditLegacyReview(
            uint orgId,
            RepId repId,
            ReviewInfo editedReview,
            System.Guid trId,
            SEID user,
            string clientMachine);

        void EditReviewTitle(
            uint orgId,
            RepId repId,
            long reviewId,
            string title,
            System.Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// reviewId and mergeChangesetId are both long, so only their position tells them apart.
        /// </summary>
        void EditMergeRequestStatus(
            uint orgId,
            RepId repId,
            long reviewId,
            MergeRequestStatus status,
            long mergeChangesetId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        void EditMergeRequestDestinationBranch(
            uint orgId,
            RepId repId,
            long reviewId,
            long mergeDestinationBranchId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        // Comment

        ReviewCommentInfo CreateComment(
            uint orgId,
            RepId repId,
            ReviewCommentInfo commentInfo,
            System.Guid trId,
            SEID user,
            string clientMachine);

        void DeleteComment(
            uint orgId,
            RepId repId,
            long commentId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Like EditLegacyReview, it takes a whole info object rather than an id.
        /// </summary>
        ReviewCommentInfo EditComment(
            uint orgId,
            RepId repId,
            ReviewCommentInfo editedComment,
            System.Guid trId,
            SEID user,
            string clientMachine);

        //  Code review comment

        long CreateCodeReviewComment(
            uint orgId,
            RepId repId,
            long reviewId,
            string comment,
            CodeReviewCommentType type,
            long revisionId,
            string locationSpec,
            long changesetId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// A reply is anchored by parentCommentId alone and, unlike CreateCodeReviewComment, takes
        /// no revisionId, locationSpec or changesetId.
        /// </summary>
        long CreateCodeReviewCommentReply(
            uint orgId,
            RepId repId,
            long parentCommentId,
            string comment,
            CodeReviewCommentType type,
            System.Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Both ids are long and adjacent, so a call with codeReviewCommentId and changesetId
        /// swapped still compiles.
        /// </summary>
        void SetCodeReviewCommentAppliedInChangeset(
            uint orgId,
            RepId repId,
            long codeReviewCommentId,
            long changesetId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        //  Code review

        List<CodeReviewerInfo> GetReviewers(
            uint orgId,
            RepId repId,
            long reviewId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        //  Code review search

        List<ReviewInfo> GetReviewsByTypeId(
            uint orgId,
            RepId repId,
            ObjectType type,
            long id,
            System.Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// reviewer is a separate argument from the trailing user; both have type SEID, so their
        /// order is not checked by the compiler.
        /// </summary>
        CodeReviewerInfo AddReviewer(
            uint orgId,
            RepId repId,
            long reviewId,
            SEID reviewer,
            System.Guid trId,
            SEID user,
            string clientMachine);

        void RemoveReviewer(
            uint orgId,
            RepId repId,
            long reviewId,
            SEID reviewer,
            System.Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Besides the reviewer, takes a CodeReviewStatus and a free-text statusChangeComment, and
        /// returns a CodeReviewerInfo as AddReviewer does.
        /// </summary>
        CodeReviewerInfo UpdateReviewer(
            uint orgId,
            RepId repId,
            long reviewId,
            SEID reviewer,
            CodeReviewStatus status,
            string statusChangeComment,
            System.Guid trId,
            SEID user,
            string clientMachine);
    }
}
