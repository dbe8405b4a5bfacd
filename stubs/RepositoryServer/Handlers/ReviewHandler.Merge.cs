// STAND-IN: the code reviews and merge requests of the stand-in repository server
// (stubs/RepositoryServer) that cm codereview and cm mergerequest make: a review of a changeset,
// shelve or branch (a merge request: of a branch into a destination branch, with its own
// status), its title, reviewers and their status, and its comments and their replies. find review
// and find reviewcomment queries read them (FindQuery).
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class ReviewHandler
    {
        public ReviewInfo CreateReview(
            uint orgId, RepId repId, ReviewInfo rwInfo, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                rep.NewObject(rwInfo, user);
                rwInfo.UtcModifiedTimeStamp = rwInfo.UtcTimeStamp;
                if (rwInfo.Reviewers == null)
                    rwInfo.Reviewers = new List<CodeReviewerInfo>();
                rep.Reviews.Add(rwInfo);
                return rwInfo;
            }
        }

        public ReviewInfo GetReviewInfo(
            uint orgId, RepId repId, long reviewId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).Reviews.Find(r => r.Id == reviewId);
        }

        public void DeleteReview(
            uint orgId, RepId repId, long reviewId, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                rep.Reviews.Remove(Review(rep, reviewId));
                rep.ReviewComments.RemoveAll(c => c.ReviewId == reviewId);
            }
        }

        public void EditReviewTitle(
            uint orgId, RepId repId, long reviewId, string title, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
                Modified(Review(mStore.GetRepository(repId), reviewId)).Title = title;
        }

        public void EditMergeRequestStatus(
            uint orgId, RepId repId, long reviewId, MergeRequestStatus status, long mergeChangesetId,
            Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
                Modified(Review(mStore.GetRepository(repId), reviewId)).MergeRequestStatus = status;
        }

        public void EditMergeRequestDestinationBranch(
            uint orgId, RepId repId, long reviewId, long mergeDestinationBranchId,
            Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                if (rep.FindBranch(mergeDestinationBranchId) == null)
                    throw new CmException("BR_NOT_FOUND", mergeDestinationBranchId.ToString());
                Modified(Review(rep, reviewId)).MergeDestinationBranchId = mergeDestinationBranchId;
            }
        }

        public long CreateCodeReviewComment(
            uint orgId, RepId repId, long reviewId, string comment, CodeReviewCommentType type,
            long revisionId, string locationSpec, long changesetId, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                Modified(Review(rep, reviewId));
                return NewComment(rep, reviewId, -1, comment, type, revisionId, locationSpec,
                    changesetId, user).Id;
            }
        }

        public long CreateCodeReviewCommentReply(
            uint orgId, RepId repId, long parentCommentId, string comment, CodeReviewCommentType type,
            Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                CodeReviewCommentInfo parent = Comment(rep, parentCommentId);
                Modified(Review(rep, parent.ReviewId));
                return NewComment(rep, parent.ReviewId, parent.Id, comment, type,
                    parent.RevisionId, parent.LocationSpec, parent.ChangesetId, user).Id;
            }
        }

        public ReviewCommentInfo EditComment(
            uint orgId, RepId repId, ReviewCommentInfo editedComment, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                CodeReviewCommentInfo comment = Comment(mStore.GetRepository(repId), editedComment.Id);
                comment.Comment = editedComment.Comment;
                comment.UtcModifiedTimeStamp = DateTime.UtcNow;
                return editedComment;
            }
        }

        // The comment and the replies to it.
        public void DeleteComment(
            uint orgId, RepId repId, long commentId, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                Comment(rep, commentId);
                rep.ReviewComments.RemoveAll(c => c.Id == commentId || c.ParentCommentId == commentId);
            }
        }

        public List<CodeReviewerInfo> GetReviewers(
            uint orgId, RepId repId, long reviewId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return new List<CodeReviewerInfo>(Review(mStore.GetRepository(repId), reviewId).Reviewers);
        }

        public CodeReviewerInfo AddReviewer(
            uint orgId, RepId repId, long reviewId, SEID reviewer, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                ReviewInfo review = Review(mStore.GetRepository(repId), reviewId);
                CodeReviewerInfo result = review.Reviewers.Find(r => r.Reviewer.Equals(reviewer));
                if (result != null)
                    return result;
                result = new CodeReviewerInfo { Reviewer = reviewer };
                review.Reviewers.Add(result);
                Modified(review);
                return result;
            }
        }

        public void RemoveReviewer(
            uint orgId, RepId repId, long reviewId, SEID reviewer, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                ReviewInfo review = Review(mStore.GetRepository(repId), reviewId);
                review.Reviewers.RemoveAll(r => r.Reviewer.Equals(reviewer));
                Modified(review);
            }
        }

        public CodeReviewerInfo UpdateReviewer(
            uint orgId, RepId repId, long reviewId, SEID reviewer, CodeReviewStatus status,
            string statusChangeComment, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                ReviewInfo review = Review(mStore.GetRepository(repId), reviewId);
                CodeReviewerInfo result = review.Reviewers.Find(r => r.Reviewer.Equals(reviewer));
                if (result == null)
                    throw new CmException("DOES_NOT_EXIST", "reviewer " + reviewer.Data);
                result.Status = status;
                Modified(review);
                return result;
            }
        }

        static CodeReviewCommentInfo NewComment(RepositoryData rep, long reviewId, long parentId,
            string text, CodeReviewCommentType type, long revisionId, string locationSpec,
            long changesetId, SEID user)
        {
            CodeReviewCommentInfo comment = rep.NewObject(new CodeReviewCommentInfo(), user);
            comment.ReviewId = reviewId;
            comment.ParentCommentId = parentId;
            comment.Comment = text;
            comment.Type = type;
            comment.RevisionId = revisionId;
            comment.LocationSpec = locationSpec;
            comment.ChangesetId = changesetId;
            comment.AppliedInChangesetId = -1;
            comment.UtcModifiedTimeStamp = comment.UtcTimeStamp;
            rep.ReviewComments.Add(comment);
            return comment;
        }

        static ReviewInfo Review(RepositoryData rep, long reviewId)
        {
            ReviewInfo result = rep.Reviews.Find(r => r.Id == reviewId);
            if (result == null)
                throw new CmException("DOES_NOT_EXIST", "review " + reviewId);
            return result;
        }

        static CodeReviewCommentInfo Comment(RepositoryData rep, long commentId)
        {
            CodeReviewCommentInfo result = rep.ReviewComments.Find(c => c.Id == commentId);
            if (result == null)
                throw new CmException("DOES_NOT_EXIST", "comment " + commentId);
            return result;
        }

        // A change to the review: its status follows its reviewers' (reviewed when all reviewed
        // it, rework required when one asked for it).
        static ReviewInfo Modified(ReviewInfo review)
        {
            review.UtcModifiedTimeStamp = DateTime.UtcNow;
            List<CodeReviewerInfo> reviewers = review.Reviewers;
            review.StatusId = (int)(reviewers.Exists(r => r.Status == CodeReviewStatus.ReworkRequired) ?
                CodeReviewStatus.ReworkRequired : reviewers.Count > 0 && reviewers.TrueForAll(
                    r => r.Status == CodeReviewStatus.Reviewed) ?
                CodeReviewStatus.Reviewed : CodeReviewStatus.UnderReview);
            return review;
        }
    }
}
