/*
 * Turns each code review, review comment, reviewer and merge request operation into a remote call
 * to one server. Every method copies its arguments into a request message, creates an empty
 * response message, and passes both to the shared invoker with a method identifier and the stored
 * server. It then returns the needed field from the response, or nothing for void operations. The
 * two fields are set once in the constructor and used by every call; the invoker is also handed
 * out through the protocol proxy interface. Several methods turn a missing server method into a
 * CmException carrying the server's original URL, and some retry once at the highest message
 * version the server reports.
 */
using System.Collections.Generic;

using PlasticPipe.PlasticProtocol.Messages;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Every member is an explicit interface implementation, so callers can reach the operations
    /// only through an IReviewHandler or IPlasticProtocolProxy reference, not through a
    /// ReviewHandlerProxy variable.
    /// </summary>
    public class ReviewHandlerProxy : IReviewHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Stores both arguments as given, with no null check. Nothing is sent until a method is
        /// called.
        /// </summary>
        public ReviewHandlerProxy(
            PlasticServer server,
            IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// Catches nothing, so any exception from the invoker, including a missing server method,
        /// reaches the caller unchanged. The result is the comment info read back from the response
        /// after the call.
        /// </summary>
        ReviewCommentInfo IReviewHandler.CreateComment(
            RepId repId,
            ReviewCommentInfo commentInfo)
        {
            CreateCommentMessage request = new CreateCommentMessage();
            request.RepId = repId;
            request.CommentInfo = commentInfo;

            ReviewCommentInfoResponseMessage response =
                new ReviewCommentInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateComment,
                request, response);

            return response.CommentInfo;
        }

        /// <summary>
        /// Can make up to two calls. A version mismatch leads to one retry, while a missing server
        /// method is not translated here and propagates as is.
        /// </summary>
        ReviewInfo IReviewHandler.CreateReview(RepId repId, ReviewInfo rwInfo)
        {
            CreateReviewMessage request = new CreateReviewMessage();
            
            request.RepId = repId;
            request.ReviewInfo = rwInfo;
            // Requests for reviews that are not merge requests are sent as version 1; merge
            // requests keep the version the message starts with. rwInfo must not be null, because
            // IsMergeRequest is read before any call.
            if (!rwInfo.IsMergeRequest)
                request.Version = 1;

            try
            {
                ReviewInfoResponseMessage response =
                    new ReviewInfoResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.CreateReview,
                    request, response);

                return response.ReviewInfo;
            }
            catch (MethodVersionNotSupportedException ex)
            {
                // Resends the same request once at the highest version the server reports, and
                // asks for response version 0. For example, a version 1 request to a server whose
                // maximum is 0 goes out again as version 0. If the retry fails too, that exception
                // propagates.
                request.Version = ex.MaxVersionSupported;
                request.MaxResponseVersion = 0;

                // A fresh response object is used for the retry, so nothing from the failed
                // attempt can leak into the result.
                ReviewInfoResponseMessage response =
                    new ReviewInfoResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.CreateReview,
                    request, response);

                return response.ReviewInfo;
            }
        }

        /// <summary>
        /// Sends only the repository and review id. No version negotiation happens here.
        /// </summary>
        ReviewInfo IReviewHandler.GetReviewInfo(RepId repId, long reviewId)
        {
            GetReviewMessage request = new GetReviewMessage {
                RepId = repId,
                ReviewId = reviewId
            };

            ReviewInfoResponseMessage response =
                new ReviewInfoResponseMessage();

            try
            {
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetReviewInfo,
                    request, response);
            }
            catch (MethodNotFoundException)
            {
                // Replaces the raw protocol error with a CmException that names an upgrade message
                // and the server's original URL.
                throw new CmException("UPGRADE_SERVER_TO_110168767_FOR_NEW_CODE_REVIEW_ERROR",
                    mServer.OriginalUrl);
            }

            // Reached only after a successful call, so the review info comes from the server's
            // reply.
            return response.ReviewInfo;
        }

        /// <summary>
        /// Deletion has no result; the VoidMessage only satisfies the invoker's request/response
        /// shape. Errors propagate unchanged.
        /// </summary>
        void IReviewHandler.DeleteComment(RepId repId, long commentId)
        {
            DeleteCommentMessage request = new DeleteCommentMessage();
            request.RepId = repId;
            request.CommentId = commentId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteComment,
                request, response);
        }

        /// <summary>
        /// Same pattern as DeleteComment, but keyed by review id. No exception is caught.
        /// </summary>
        void IReviewHandler.DeleteReview(RepId repId, long reviewId)
        {
            DeleteReviewMessage request = new DeleteReviewMessage();
            request.RepId = repId;
            request.ReviewId = reviewId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteReview,
                request, response);
        }

        /// <summary>
        /// Sends the whole edited comment and returns the comment info the server sends back.
        /// </summary>
        ReviewCommentInfo IReviewHandler.EditComment(RepId repId,
            ReviewCommentInfo editedComment)
        {
            EditCommentMessage request = new EditCommentMessage();
            request.RepId = repId;
            request.EditedComment = editedComment;

            ReviewCommentInfoResponseMessage response =
                new ReviewCommentInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.EditComment,
                request, response);

            return response.CommentInfo;
        }

        /// <summary>
        /// Uses the plain EditReview method with no version handling and no error mapping.
        /// </summary>
        ReviewInfo IReviewHandler.EditLegacyReview(RepId repId, ReviewInfo editedReview)
        {
            EditReviewMessage request = new EditReviewMessage();
            request.RepId = repId;
            request.EditedReview = editedReview;

            ReviewInfoResponseMessage response =
                new ReviewInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.EditReview,
                request, response);

            return response.ReviewInfo;
        }

        /// <summary>
        /// Only this title edit, of the simple edits, maps a missing server method to the upgrade
        /// CmException. A missing method in EditLegacyReview or the delete calls propagates as a
        /// raw exception.
        /// </summary>
        void IReviewHandler.EditReviewTitle(RepId repId, long reviewId, string title)
        {
            EditReviewTitleMessage request = new EditReviewTitleMessage();
            request.RepId = repId;
            request.ReviewId = reviewId;
            request.Title = title;

            VoidMessage response = new VoidMessage();

            try
            {
                mInvokeMethod.Invoke(mServer, PlasticMethods.EditReviewTitle,
                    request, response);
            }
            catch (MethodNotFoundException)
            {
                throw new CmException("UPGRADE_SERVER_TO_110168321_FOR_NEW_CODE_REVIEW_ERROR",
                    mServer.OriginalUrl);
            }
        }

        /// <summary>
        /// A mergeChangesetId of -1 is the only value that changes the message version before the
        /// first attempt.
        /// </summary>
        void IReviewHandler.EditMergeRequestStatus(
            RepId repId, long reviewId, MergeRequestStatus status,
            long mergeChangesetId)
        {
            EditMergeRequestStatusMessage request =
                new EditMergeRequestStatusMessage();

            request.RepId = repId;
            request.ReviewId = reviewId;
            request.Status = status;
            request.MergeChangesetId = mergeChangesetId;
            // send a v0 message with no merge changeset id
            if (mergeChangesetId == -1)
                request.Version = 0;

            VoidMessage response = new VoidMessage();

            try
            {
                mInvokeMethod.Invoke(mServer, PlasticMethods.EditMergeRequestStatus,
                    request, response);
            }
            catch (MethodVersionNotSupportedException ex)
            {
                // Retries once at the server's highest version, reusing the same VoidMessage,
                // which holds no data to reset. Unlike the other retries, MaxResponseVersion is
                // left as it was.
                request.Version = ex.MaxVersionSupported;
                mInvokeMethod.Invoke(mServer, PlasticMethods.EditMergeRequestStatus,
                    request, response);
            }
            catch (MethodNotFoundException)
            {
                // Because C# does not pass an exception thrown inside one catch clause to a
                // sibling clause, a MethodNotFoundException raised by the retry above is not
                // converted here.
                throw new CmException("UPGRADE_SERVER_TO_1101610042_FOR_MERGE_REQUEST_ERROR",
                    mServer.OriginalUrl);
            }
        }

        /// <summary>
        /// Changes only the destination branch id. No version negotiation happens, only the
        /// missing-method mapping.
        /// </summary>
        void IReviewHandler.EditMergeRequestDestinationBranch(
            RepId repId, long reviewId, long mergeDestinationBranchId)
        {
            EditMergeRequestDestinationBranchMessage request =
                new EditMergeRequestDestinationBranchMessage();

            request.RepId = repId;
            request.ReviewId = reviewId;
            request.MergeDestinationBranchId = mergeDestinationBranchId;

            VoidMessage response = new VoidMessage();

            try
            {
                mInvokeMethod.Invoke(mServer, PlasticMethods.EditMergeRequestDestinationBranch,
                    request, response);
            }
            catch (MethodNotFoundException)
            {
                throw new CmException("UPGRADE_SERVER_TO_1101610042_FOR_MERGE_REQUEST_ERROR",
                    mServer.OriginalUrl);
            }
        }

        /// <summary>
        /// Carries every detail a code review comment can have. revisionId, locationSpec and
        /// changesetId are sent as given, without checks.
        /// </summary>
        long IReviewHandler.CreateCodeReviewComment(
            RepId repId,
            long reviewId,
            string comment,
            CodeReviewCommentType type,
            long revisionId,
            string locationSpec,
            long changesetId)
        {
            CreateCodeReviewCommentMessage request =
                new CreateCodeReviewCommentMessage();

            request.RepId = repId;
            request.ReviewId = reviewId;
            request.Comment = comment;
            request.Type = type;
            request.RevisionId = revisionId;
            request.LocationSpec = locationSpec;
            request.ChangesetId = changesetId;

            Int64ResponseMessage response = new Int64ResponseMessage();

            try
            {
                mInvokeMethod.Invoke(mServer,
                    PlasticMethods.CreateCodeReviewComment,
                    request, response);
            }
            catch (MethodNotFoundException)
            {
                throw new CmException("UPGRADE_SERVER_FOR_NEW_CODE_REVIEW_ERROR",
                    mServer.OriginalUrl);
            }

            // Returns the 64-bit value the server writes into the Int64ResponseMessage. It is read
            // only if the call returned normally.
            return response.Response;
        }

        /// <summary>
        /// A reply is attached by its parent comment id alone; no review id is sent.
        /// </summary>
        long IReviewHandler.CreateCodeReviewCommentReply(
            RepId repId,
            long parentCommentId,
            string comment,
            CodeReviewCommentType type)
        {
            CreateCodeReviewCommentReplyMessage request =
                new CreateCodeReviewCommentReplyMessage();

            request.RepId = repId;
            request.ParentCommentId = parentCommentId;
            request.Comment = comment;
            request.Type = type;

            Int64ResponseMessage response = new Int64ResponseMessage();

            try
            {
                mInvokeMethod.Invoke(mServer,
                    PlasticMethods.CreateCodeReviewCommentReply,
                    request, response);
            }
            catch (MethodNotFoundException)
            {
                throw new CmException("UPGRADE_SERVER_FOR_NEW_CODE_REVIEW_ERROR",
                    mServer.OriginalUrl);
            }

            return response.Response;
        }

        /// <summary>
        /// Links an existing code review comment to a changeset. Nothing is returned.
        /// </summary>
        void IReviewHandler.SetCodeReviewCommentAppliedInChangeset(
            RepId repId,
            long codeReviewCommentId,
            long changesetId)
        {
            SetCodeReviewCommentAppliedInChangesetMessage request =
                new SetCodeReviewCommentAppliedInChangesetMessage();

            request.RepId = repId;
            request.CodeReviewCommentId = codeReviewCommentId;
            request.ChangesetId = changesetId;

            VoidMessage response = new VoidMessage();

            try
            {
                mInvokeMethod.Invoke(mServer, PlasticMethods.SetCodeReviewCommentAppliedInChangeset,
                    request, response);
            }
            catch (MethodNotFoundException)
            {
                throw new CmException("UPGRADE_SERVER_FOR_NEW_CODE_REVIEW_ERROR",
                    mServer.OriginalUrl);
            }
        }

        /// <summary>
        /// Returns the Reviewers list from the response object as it is, without copying or
        /// checking it.
        /// </summary>
        List<CodeReviewerInfo> IReviewHandler.GetReviewers(RepId repId, long reviewId)
        {
            GetReviewersMessage request = new GetReviewersMessage();
            request.RepId = repId;
            request.ReviewId = reviewId;

            GetReviewersResponseMessage response =
                new GetReviewersResponseMessage();

            try
            {
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetReviewers,
                    request, response);
            }
            catch (MethodNotFoundException)
            {
                throw new CmException("UPGRADE_SERVER_TO_110168321_FOR_NEW_CODE_REVIEW_ERROR",
                    mServer.OriginalUrl);
            }

            return response.Reviewers;
        }

        /// <summary>
        /// Behaves like CreateReview's retry, but also maps a missing method from the first attempt
        /// to the upgrade CmException. Each attempt builds its own response object.
        /// </summary>
        List<ReviewInfo> IReviewHandler.GetReviewsByTypeId(RepId repId, ObjectType type,
            long id)
        {
            GetReviewsByTypeIdMessage request =
                new GetReviewsByTypeIdMessage();
            request.RepId = repId;
            request.Type = type;
            request.Id = id;

            try
            {
                GetReviewsByTypeIdResponseMessage response =
                    new GetReviewsByTypeIdResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.GetReviewsByTypeId,
                    request, response);

                return response.Reviews;
            }
            catch (MethodVersionNotSupportedException ex)
            {
                // Switches to the server's highest supported version and response version 0 for a
                // single retry. A second failure propagates, not the upgrade CmException, even if
                // it is a missing-method error.
                request.Version = ex.MaxVersionSupported;
                request.MaxResponseVersion = 0;

                GetReviewsByTypeIdResponseMessage response =
                    new GetReviewsByTypeIdResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.GetReviewsByTypeId,
                    request, response);

                return response.Reviews;
            }
            catch (MethodNotFoundException)
            {
                throw new CmException("UPGRADE_SERVER_TO_110168321_FOR_NEW_CODE_REVIEW_ERROR",
                    mServer.OriginalUrl);
            }
        }

        /// <summary>
        /// Adds a reviewer, identified by an SEID, and returns the reviewer info built by the
        /// server.
        /// </summary>
        CodeReviewerInfo IReviewHandler.AddReviewer(
            RepId repId,
            long reviewId,
            SEID reviewer)
        {
            AddReviewerMessage request = new AddReviewerMessage();
            request.RepId = repId;
            request.ReviewId = reviewId;
            request.Reviewer = reviewer;

            AddReviewerResponseMessage response =
                new AddReviewerResponseMessage();

            try
            {
                mInvokeMethod.Invoke(mServer, PlasticMethods.AddReviewer,
                    request, response);
            }
            catch (MethodNotFoundException)
            {
                throw new CmException("UPGRADE_SERVER_TO_110168321_FOR_NEW_CODE_REVIEW_ERROR",
                    mServer.OriginalUrl);
            }

            return response.ReviewerInfo;
        }

        /// <summary>
        /// Same request fields as AddReviewer, but with no result.
        /// </summary>
        void IReviewHandler.RemoveReviewer(RepId repId, long reviewId, SEID reviewer)
        {
            RemoveReviewerMessage request = new RemoveReviewerMessage();
            request.RepId = repId;
            request.ReviewId = reviewId;
            request.Reviewer = reviewer;

            VoidMessage response = new VoidMessage();

            try
            {
                mInvokeMethod.Invoke(mServer, PlasticMethods.RemoveReviewer,
                    request, response);
            }
            catch (MethodNotFoundException)
            {
                throw new CmException("UPGRADE_SERVER_TO_110168321_FOR_NEW_CODE_REVIEW_ERROR",
                    mServer.OriginalUrl);
            }
        }

        /// <summary>
        /// Picks the message version from the comment itself, before any call. Both the first
        /// attempt and a version retry go through the same UpdateReviewer server method as the
        /// non-legacy variant.
        /// </summary>
        CodeReviewerInfo IReviewHandler.LegacyUpdateReviewer(
            RepId repId,
            long reviewId,
            SEID reviewer,
            CodeReviewStatus status,
            string statusChangeComment)
        {
            UpdateReviewerMessage request = new UpdateReviewerMessage();
            request.RepId = repId;
            request.ReviewId = reviewId;
            request.Reviewer = reviewer;
            request.Status = status;
            request.StatusChangeComment = statusChangeComment;
            // A null or empty comment sends version 0, and any other text sends version 1. For
            // example, "" gives 0 and "ok" gives 1. The comment stays on the request either way.
            request.Version = (byte)(string.IsNullOrEmpty(statusChangeComment) ? 0 : 1);

            try
            {
                UpdateReviewerResponseMessage response =
                    new UpdateReviewerResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.UpdateReviewer,
                    request, response);

                return response.ReviewerInfo;
            }
            catch (MethodVersionNotSupportedException ex)
            {
                // On a version mismatch, resends once at the server's maximum with response
                // version 0. For example, a version 1 request to a server limited to 0 goes out
                // again as version 0.
                request.Version = ex.MaxVersionSupported;
                request.MaxResponseVersion = 0;

                UpdateReviewerResponseMessage response =
                    new UpdateReviewerResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.UpdateReviewer,
                    request, response);

                return response.ReviewerInfo;
            }
            catch (MethodNotFoundException)
            {
                throw new CmException("UPGRADE_SERVER_TO_110168321_FOR_NEW_CODE_REVIEW_ERROR",
                    mServer.OriginalUrl);
            }
        }

        /// <summary>
        /// Leaves Version at the message's starting value and never lowers it. A server that
        /// rejects that version therefore gets no retry, unlike LegacyUpdateReviewer.
        /// </summary>
        CodeReviewerInfo IReviewHandler.UpdateReviewer(
            RepId repId,
            long reviewId,
            SEID reviewer,
            CodeReviewStatus status,
            string statusChangeComment)
        {
            UpdateReviewerMessage request = new UpdateReviewerMessage();
            request.RepId = repId;
            request.ReviewId = reviewId;
            request.Reviewer = reviewer;
            request.Status = status;
            request.StatusChangeComment = statusChangeComment;

            try
            {
                UpdateReviewerResponseMessage response =
                    new UpdateReviewerResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.UpdateReviewer,
                    request, response);

                return response.ReviewerInfo;
            }
            catch (MethodVersionNotSupportedException)
            {
                // Client newer than server
                throw new CmException("REVIEWER_GROUP_MEMBER_STATUS_UPDATE_NOT_SUPPORTED",
                    mServer.OriginalUrl);
            }
            catch (MethodNotFoundException)
            {
                throw new CmException("UPGRADE_SERVER_TO_110168321_FOR_NEW_CODE_REVIEW_ERROR",
                    mServer.OriginalUrl);
            }
        }

        /// <summary>
        /// Hands out the same invoker instance that every call here uses, so other code can send
        /// calls through it.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// Target of every call, and the source of OriginalUrl for the upgrade and not-supported
        /// errors.
        /// </summary>
        PlasticServer mServer;
        /// <summary>
        /// Carries out each remote call. It is never replaced after construction.
        /// </summary>
        IInvokeMethod mInvokeMethod;
    }
}
