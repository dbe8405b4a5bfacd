// STAND-IN: the repository server's ReviewHandler (IServerReviewHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class ReviewHandler : IServerReviewHandler
    {
        public ReviewHandler(Store store)
        {
            mStore = store;
        }

        public ReviewInfo CreateReview(
            uint orgId,
            RepId repId,
            ReviewInfo rwInfo,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CreateReview");
        }

        public ReviewInfo GetReviewInfo(
            uint orgId,
            RepId repId,
            long reviewId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetReviewInfo");
        }

        public void DeleteReview(
            uint orgId,
            RepId repId,
            long reviewId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("DeleteReview");
        }

        public ReviewInfo EditLegacyReview(
            uint orgId,
            RepId repId,
            ReviewInfo editedReview,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("EditLegacyReview");
        }

        public void EditReviewTitle(
            uint orgId,
            RepId repId,
            long reviewId,
            string title,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("EditReviewTitle");
        }

        public void EditMergeRequestStatus(
            uint orgId,
            RepId repId,
            long reviewId,
            MergeRequestStatus status,
            long mergeChangesetId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("EditMergeRequestStatus");
        }

        public void EditMergeRequestDestinationBranch(
            uint orgId,
            RepId repId,
            long reviewId,
            long mergeDestinationBranchId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("EditMergeRequestDestinationBranch");
        }

        public ReviewCommentInfo CreateComment(
            uint orgId,
            RepId repId,
            ReviewCommentInfo commentInfo,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CreateComment");
        }

        public void DeleteComment(
            uint orgId,
            RepId repId,
            long commentId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("DeleteComment");
        }

        public ReviewCommentInfo EditComment(
            uint orgId,
            RepId repId,
            ReviewCommentInfo editedComment,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("EditComment");
        }

        public long CreateCodeReviewComment(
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
            string clientMachine)
        {
            throw new NotSupportedException("CreateCodeReviewComment");
        }

        public long CreateCodeReviewCommentReply(
            uint orgId,
            RepId repId,
            long parentCommentId,
            string comment,
            CodeReviewCommentType type,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CreateCodeReviewCommentReply");
        }

        public void SetCodeReviewCommentAppliedInChangeset(
            uint orgId,
            RepId repId,
            long codeReviewCommentId,
            long changesetId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("SetCodeReviewCommentAppliedInChangeset");
        }

        public List<CodeReviewerInfo> GetReviewers(
            uint orgId,
            RepId repId,
            long reviewId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetReviewers");
        }

        public List<ReviewInfo> GetReviewsByTypeId(
            uint orgId,
            RepId repId,
            ObjectType type,
            long id,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetReviewsByTypeId");
        }

        public CodeReviewerInfo AddReviewer(
            uint orgId,
            RepId repId,
            long reviewId,
            SEID reviewer,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("AddReviewer");
        }

        public void RemoveReviewer(
            uint orgId,
            RepId repId,
            long reviewId,
            SEID reviewer,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("RemoveReviewer");
        }

        public CodeReviewerInfo UpdateReviewer(
            uint orgId,
            RepId repId,
            long reviewId,
            SEID reviewer,
            CodeReviewStatus status,
            string statusChangeComment,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("UpdateReviewer");
        }

        readonly Store mStore;
    }
}
