/*
 * Wraps code review operations for a repository: creating reviews for a changeset or branch,
 * editing reviews and merge request fields, and managing reviewers and comments. Writes go through
 * the review handler that CmConnection returns for the repository's server, with the repository id
 * passed along. Reads of reviews and comments go through IBaseCommands.FindQuery with query text
 * built here. AddOrUpdateAssignee layers a one-assignee model on top of the handler's reviewer
 * list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Codice.Client.Commands;
using Codice.Client.Common;

using Codice.CM.Common;
using System;
using PlasticServiceReview = Codice.CM.Interfaces.IReviewHandler;

namespace Codice.Client.BaseCommands
{
    public class CodeReviewCmdImpl : CmdImpl
    {
        public CodeReviewCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        /// <summary>
        /// Changeset reviews get default(MergeRequestStatus) and -1 as the merge destination branch
        /// id; only branch reviews take these from the caller.
        /// </summary>
        public ReviewInfo CreateCodeReviewForChangeset(
            RepositoryInfo repInfo, ChangesetInfo csetInfo, string title, int status, List<SEID> reviewers)
        {
            return CreateCodeReview(repInfo, ObjectType.ChangeSet, csetInfo.ChangesetId, title, status, reviewers, default(MergeRequestStatus), -1L);
        }

        public ReviewInfo CreateCodeReviewForBranch(
            RepositoryInfo repInfo, BranchInfo brInfo, string title, int status, List<SEID> reviewers,
            MergeRequestStatus mergeRequestStatus, long mergeDestinationBranchId)
        {
            return CreateCodeReview(repInfo, ObjectType.Branch, brInfo.Id, title, status, reviewers, mergeRequestStatus, mergeDestinationBranchId);
        }

        /// <summary>
        /// Builds the query from the id and repository spec: review 12 gives "find review where
        /// id=12 on repository '&lt;spec&gt;'". Returns null when there is no result set or the
        /// first set is empty; otherwise it casts the first item of the first set to ReviewInfo.
        /// Unlike the comment queries, no org resolver is passed.
        /// </summary>
        public ReviewInfo GetCodeReviewInfo(IBaseCommands baseCommands, RepositoryInfo repInfo, long reviewId)
        {
            QueryResult qr = baseCommands.FindQuery(repInfo,
                String.Format("find review where id={0} on repository '{1}'", reviewId, repInfo.GetRepSpec()),
                null);

            if (qr.Result.Length == 0 ||
                qr.Result[0].Count == 0)
                return null;

            return (ReviewInfo)qr.Result[0][0];
        }

        /// <summary>
        /// Sends the whole edited ReviewInfo through EditLegacyReview under repInfo.Id.
        /// </summary>
        public void EditCodeReview(
            RepositoryInfo repInfo, ReviewInfo editedReviewInfo)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);
            rh.EditLegacyReview(repInfo.Id, editedReviewInfo);
        }

        /// <summary>
        /// Treats the review as having at most one assignee. More than one current reviewer throws
        /// CmException, and no reviewer leads straight to adding newAssignee. For example, with
        /// current reviewer U1 and newAssignee U2 with a status other than UnderReview, U1 is
        /// removed, U2 is added and U2's status is then set. Had U2 already been the reviewer, only
        /// a differing status would be sent.
        /// </summary>
        public void AddOrUpdateAssignee(
            RepositoryInfo repInfo, long reviewId, SEID newAssignee, CodeReviewStatus newStatus)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);

            List<CodeReviewerInfo> reviewers = rh.GetReviewers(
                repInfo.Id, reviewId);

            if (reviewers.Count > 1)
                throw new CmException("CANNOT_UPDATE_ASSIGNEE_WITH_MULTIPLE_REVIEWERS");

            if (reviewers.Count == 1)
            {
                CodeReviewerInfo previousReviewer = reviewers[0];
                //in this case we don't need to delete/add the user as a reviewer

                if (previousReviewer.Reviewer.Equals(newAssignee))
                {
                    //but still, we need to update the status
                    if (previousReviewer.Status != newStatus)
                    {
                        rh.LegacyUpdateReviewer(
                            repInfo.Id, reviewId, newAssignee, newStatus,
                            null /*statusChangeComment*/);
                    }

                    return;
                }

                //otherwise, we first remove the old user...
                rh.RemoveReviewer(repInfo.Id, reviewId, previousReviewer.Reviewer);
            }

            //...and then we add the new one
            rh.AddReviewer(repInfo.Id, reviewId, newAssignee);

            // A newly added reviewer is left without a status update when no status was given
            // (zero, the initial UnderReview).
            if (newStatus != CodeReviewStatus.UnderReview)
            {
                //finally update the status of the new reviewer, if needed
                rh.LegacyUpdateReviewer(
                    repInfo.Id, reviewId, newAssignee, newStatus,
                    null /*statusChangeComment*/);
            }
        }

        public IList GetReviewComments(
            IBaseCommands baseCommands, RepositoryInfo repInfo, long reviewId)
        {
            // For reviewId 8 this gives "reviewid = 8", which is appended to
            // FIND_COMMENTS_QUERY_PREFIX.
            string condition = "reviewid = " + reviewId;

            return GetReviewCommentsFromQuery(baseCommands, repInfo, condition);
        }

        /// <summary>
        /// Matches on both review and comment id; the result is null unless the query returns
        /// exactly one CodeReviewCommentInfo.
        /// </summary>
        public CodeReviewCommentInfo GetReviewComment(
            IBaseCommands baseCommands, RepositoryInfo repInfo, long reviewId, long commentId)
        {
            string condition = "reviewid = " + reviewId + " and id = " + commentId;

            return GetReviewCommentFromQuery(baseCommands, repInfo, condition);
        }

        public CodeReviewCommentInfo GetReviewCommentByGuid(
            IBaseCommands baseCommands, RepositoryInfo repInfo, Guid commentGuid)
        {
            // Guid's default ToString gives the hyphenated 32-digit form, which is quoted as a
            // string literal in the condition.
            string condition = "guid = '" + commentGuid + "'";

            return GetReviewCommentFromQuery(baseCommands, repInfo, condition);
        }

        /// <summary>
        /// An empty id list returns an empty ArrayList without querying; ids 3 and 7 give
        /// "reviewid=3 OR reviewid=7".
        /// </summary>
        public IList GetReviewCommentsFromReviewIds(
            IBaseCommands baseCommands, RepositoryInfo repInfo, List<long>reviewIds)
        {
            if (reviewIds.Count == 0)
                return new ArrayList(0);

            StringBuilder bld = new StringBuilder();

            for (int idx = 0; idx < reviewIds.Count; idx++)
            {
                if (idx > 0)
                    bld.Append(" OR ");

                bld.Append("reviewid=").Append(reviewIds[idx]);
            }

            return GetReviewCommentsFromQuery(baseCommands, repInfo, bld.ToString());
        }

        /// <summary>
        /// Forwards to the review handler and returns the long it gives back.
        /// </summary>
        public long CreateCodeReviewComment(RepositoryInfo repInfo, long reviewId, string comment,
            CodeReviewCommentType type,
            long revisionId,
            string locationSpec,
            long changesetId)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);

            return rh.CreateCodeReviewComment(
                repInfo.Id, reviewId, comment, type, revisionId, locationSpec, changesetId);
        }

        public long CreateCodeReviewCommentReply(RepositoryInfo repInfo, long parentCommentId, string comment, CodeReviewCommentType type)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);

            return rh.CreateCodeReviewCommentReply(repInfo.Id, parentCommentId, comment, type);
        }

        /// <summary>
        /// Sets RepId on the caller's object, then sends a ReviewCommentInfo copy built by
        /// GetOldCommentObjectFromNewCommentObject. Only the values copied there, with the reviewId
        /// argument, reach EditComment.
        /// </summary>
        public ReviewCommentInfo EditReviewComment(
            RepositoryInfo repInfo, long reviewId, CodeReviewCommentInfo editedComment)
        {
            editedComment.RepId = repInfo.Id;

            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);

            return rh.EditComment(repInfo.Id, GetOldCommentObjectFromNewCommentObject(editedComment, reviewId));
        }

        public void DeleteReviewComment(RepositoryInfo repInfo, long commentId)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);
            rh.DeleteComment(repInfo.Id, commentId);
        }

        public List<CodeReviewerInfo> GetReviewers(
            RepositoryInfo repInfo, long reviewId)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);
            return rh.GetReviewers(repInfo.Id, reviewId);
        }

        public CodeReviewerInfo AddReviewer(
            RepositoryInfo repInfo, long reviewId, SEID reviewer)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);
            return rh.AddReviewer(repInfo.Id, reviewId, reviewer);
        }

        public void RemoveReviewer(
            RepositoryInfo repInfo, long reviewId, SEID reviewer)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);
            rh.RemoveReviewer(repInfo.Id, reviewId, reviewer);
        }

        /// <summary>
        /// LegacyUpdateReviewer and UpdateReviewer take the same arguments and differ only in which
        /// handler method they call; AddOrUpdateAssignee uses the legacy one.
        /// </summary>
        public CodeReviewerInfo LegacyUpdateReviewer(
            RepositoryInfo repInfo, long reviewId, SEID reviewer,
            CodeReviewStatus status, string statusChangeComment)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);
            return rh.LegacyUpdateReviewer(
                repInfo.Id, reviewId, reviewer, status, statusChangeComment);
        }

        public CodeReviewerInfo UpdateReviewer(
            RepositoryInfo repInfo, long reviewId, SEID reviewer,
            CodeReviewStatus status, string statusChangeComment)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);
            return rh.UpdateReviewer(
                repInfo.Id, reviewId, reviewer, status, statusChangeComment);
        }

        /// <summary>
        /// The handler call uses reviewInfo.RepId; repInfo only selects the server whose review
        /// handler is used.
        /// </summary>
        public ReviewInfo CreateCodeReview(
            RepositoryInfo repInfo, ReviewInfo reviewInfo)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);
            return rh.CreateReview(reviewInfo.RepId, reviewInfo);
        }

        public void EditReviewTitle(RepositoryInfo repInfo, long reviewId, string title)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);

            rh.EditReviewTitle(repInfo.Id, reviewId, title);
        }

        public void EditMergeRequestStatus(RepositoryInfo repInfo, long reviewId, MergeRequestStatus newStatus, long mergeChangesetId)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);

            rh.EditMergeRequestStatus(repInfo.Id, reviewId, newStatus, mergeChangesetId);
        }

        public void EditMergeRequestDestinationBranch(RepositoryInfo repInfo, long reviewId, long newMergeDestinationBranchId)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);

            rh.EditMergeRequestDestinationBranch(repInfo.Id, reviewId, newMergeDestinationBranchId);
        }

        public void DeleteCodeReview(
            RepositoryInfo repInfo, long reviewId)
        {
            PlasticServiceReview rh = CmConnection.Get().GetReviewHandler(repInfo.Server);
            rh.DeleteReview(repInfo.Id, reviewId);
        }

        /// <summary>
        /// Returns null when the query gives zero items, more than one item, or an item of another
        /// type.
        /// </summary>
        static CodeReviewCommentInfo GetReviewCommentFromQuery(
            IBaseCommands baseCommands, RepositoryInfo repInfo, string condition)
        {
            IList resultList =
                GetReviewCommentsFromQuery(baseCommands, repInfo, condition);

            if (resultList.Count != 1 ||
                !(resultList[0] is CodeReviewCommentInfo))
                return null;

            return (CodeReviewCommentInfo)(resultList[0]);
        }

        /// <summary>
        /// Prepends FIND_COMMENTS_QUERY_PREFIX, so "reviewid = 5" becomes "find changereviewcomment
        /// where reviewid = 5", and resolves with CmConnection's UnityOrgResolver. A null result, a
        /// null result array or no result sets give a new empty ArrayList; otherwise only the first
        /// result set is returned.
        /// </summary>
        static IList GetReviewCommentsFromQuery(
            IBaseCommands baseCommands, RepositoryInfo repInfo, string condition)
        {
            QueryResult qr = baseCommands.FindQuery(
                repInfo, FIND_COMMENTS_QUERY_PREFIX + condition, CmConnection.Get().UnityOrgResolver);

            if (qr == null || qr.Result == null || qr.Result.Length < 1)
                return new ArrayList();

            return qr.Result[0];
        }

        /// <summary>
        /// Copies six values into the ReviewCommentInfo that EditComment takes; the review id comes
        /// from the argument, not from the comment.
        /// </summary>
        static ReviewCommentInfo GetOldCommentObjectFromNewCommentObject(
            CodeReviewCommentInfo comment, long reviewId)
        {
            ReviewCommentInfo result = new ReviewCommentInfo();
            result.ReviewId = reviewId;
            result.RevisionId = comment.RevisionId;
            result.Id = comment.Id;
            result.Comment = comment.Comment;
            result.Owner = comment.Owner;
            result.LocationSpec = comment.LocationSpec;
            return result;
        }

        /// <summary>
        /// Both the repository id stored in the new ReviewInfo and the server come from repInfo.
        /// </summary>
        ReviewInfo CreateCodeReview(
            RepositoryInfo repInfo, ObjectType type, long objId, string title, int status, List<SEID> reviewers,
            MergeRequestStatus mergeRequestStatus, long mergeDestinationBranchId)
        {
            return CreateCodeReview(
                repInfo,
                BuildReviewInfo(repInfo.Id, type, objId, title, status, reviewers, mergeRequestStatus, mergeDestinationBranchId));
        }

        /// <summary>
        /// The status is stored as StatusId as given; reviewers go through BuildReviewers.
        /// </summary>
        ReviewInfo BuildReviewInfo(
            RepId repId, ObjectType type, long targetId, string title, int status, List<SEID> reviewers,
            MergeRequestStatus mergeRequestStatus, long mergeDestinationBranchId)
        {
            ReviewInfo result = new ReviewInfo();
            result.TargetType = type;
            result.TargetId = targetId;
            result.Title = title;
            result.StatusId = status;
            result.Reviewers = BuildReviewers(reviewers);
            result.RepId = repId;
            result.MergeRequestStatus = mergeRequestStatus;
            result.MergeDestinationBranchId = mergeDestinationBranchId;

            return result;
        }

        /// <summary>
        /// A null list gives an empty reviewer list; each SEID becomes a CodeReviewerInfo with only
        /// Reviewer set.
        /// </summary>
        static List<CodeReviewerInfo> BuildReviewers(List<SEID> reviewers)
        {
            List<CodeReviewerInfo> result = new List<CodeReviewerInfo>();

            if (reviewers == null)
                return result;

            foreach (SEID reviewer in reviewers)
                result.Add(new CodeReviewerInfo() { Reviewer = reviewer });

            return result;
        }

        /// <summary>
        /// Ends in a space so conditions can be appended directly.
        /// </summary>
        const string FIND_COMMENTS_QUERY_PREFIX = "find changereviewcomment where ";
    }
}
