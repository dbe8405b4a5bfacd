/*
 * Turns review and merge-request calls that arrive as binary protocol messages into calls on a
 * server review handler, and wraps each result in a response message. The owning dispatcher first
 * asks Handles whether a method code belongs to this stub, then calls ProcessMessage, which
 * switches on the code to one private method per operation. Each of these methods follows the same
 * order: deserialize a request message from the reader, call finished.Notify, call the matching
 * IServerReviewHandler method, then build the reply. Every handler call gets the organization id,
 * current transaction, user and machine name of the current CmCallContext, so the stub keeps no
 * state of its own about the request.
 */
using System;
using System.Collections.Generic;


using PlasticPipe.PlasticProtocol.Messages;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Review stub
    /// </summary>
    internal class ReviewHandlerStub : IStub
    {
        /// <summary>
        /// Stores both collaborators for reuse by every request and fixes the accepted method range
        /// once, so a stub's range does not change after construction.
        /// </summary>
        internal ReviewHandlerStub(
            IServerReviewHandler handler, IGetOrganizationId getOrganizationId)
        {
            mReviewHandler = handler;
            mGetOrganizationId = getOrganizationId;

            // Begin and End are set straight after creation; Handles reads only this range and
            // never looks at the switch in ProcessMessage.
            mMethodRange = new MethodRange();

            mMethodRange.Begin = PlasticMethods.CreateReview;
            mMethodRange.End = PlasticMethods.EditMergeRequestDestinationBranch;
        }

        /// <summary>
        /// Answers purely from MethodRange.Contains with the Begin and End bounds set in the
        /// constructor. A new review operation must fall inside those bounds as MethodRange judges
        /// them and must also get a case in ProcessMessage; either step alone leaves the call
        /// unserved.
        /// </summary>
        public bool Handles(
            PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Maps each supported method code to the private method that reads, runs and answers it.
        /// The reader is passed on still positioned at the request body, so the chosen method is
        /// the only code that reads that body.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.CreateReview:
                    return CreateReview(reader, finished);
                case PlasticMethods.DeleteReview:
                    return DeleteReview(reader, finished);
                case PlasticMethods.EditReview:
                    return EditReview(reader, finished);
                case PlasticMethods.EditReviewTitle:
                    return EditReviewTitle(reader, finished);
                case PlasticMethods.EditMergeRequestStatus:
                    return EditMergeRequestStatus(reader, finished);
                case PlasticMethods.EditMergeRequestDestinationBranch:
                    return EditMergeRequestDestinationBranch(reader, finished);
                case PlasticMethods.CreateComment:
                    return CreateComment(reader, finished);
                case PlasticMethods.DeleteComment:
                    return DeleteComment(reader, finished);
                case PlasticMethods.EditComment:
                    return EditComment(reader, finished);
                case PlasticMethods.CreateCodeReviewComment:
                    return CreateCodeReviewComment(reader, finished);
                case PlasticMethods.CreateCodeReviewCommentReply:
                    return CreateCodeReviewCommentReply(reader, finished);
                case PlasticMethods.SetCodeReviewCommentAppliedInChangeset:
                    return SetCodeReviewCommentAppliedInChangeset(reader, finished);
                case PlasticMethods.GetReviewers:
                    return GetReviewers(reader, finished);
                case PlasticMethods.GetReviewsByTypeId:
                    return GetReviewsByTypeId(reader, finished);
                case PlasticMethods.AddReviewer:
                    return AddReviewer(reader, finished);
                case PlasticMethods.RemoveReviewer:
                    return RemoveReviewer(reader, finished);
                case PlasticMethods.UpdateReviewer:
                    return UpdateReviewer(reader, finished);
                case PlasticMethods.GetReviewInfo:
                    return GetReviewInfo(reader, finished);
                // A code that Handles accepted but that has no case here yields null rather than a
                // response message or an exception.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Creates a review and returns the stored ReviewInfo from the handler, not the one the
        /// client sent, so values filled in on the server reach the caller.
        /// </summary>
        INetworkMessage CreateReview(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            CreateReviewMessage createReviewMessage = new CreateReviewMessage();
            createReviewMessage.Deserialize(reader);
            // Notify marks the end of reading from reader. Each method calls it after Deserialize
            // and before the handler work, so no read of reader may follow it and none may be
            // moved below it.
            finished.Notify();

            // The organization name from the call context is turned into an id through
            // mGetOrganizationId before the handler sees it; transaction, user and machine name
            // come from the same context object.
            ReviewInfo reviewInfo = mReviewHandler.CreateReview(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                createReviewMessage.RepId,
                createReviewMessage.ReviewInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ReviewInfoResponseMessage response = new ReviewInfoResponseMessage();
            // The reply format depends on the client. A request whose Version is below 1 gets a
            // version 0 reply. Otherwise the reply keeps its own default version unless the
            // client's MaxResponseVersion is lower; for example a default of 2 and a client
            // maximum of 1 gives Math.Min(2, 1) = 1.
            response.Version = createReviewMessage.Version < 1
                ? (byte)0
                : Math.Min(response.Version, createReviewMessage.MaxResponseVersion);
            response.ReviewInfo = reviewInfo;
            return response;
        }

        INetworkMessage DeleteReview(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            DeleteReviewMessage deleteReviewMessage = new DeleteReviewMessage();
            deleteReviewMessage.Deserialize(reader);
            finished.Notify();

            mReviewHandler.DeleteReview(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                deleteReviewMessage.RepId,
                deleteReviewMessage.ReviewId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Edits go through EditLegacyReview, and the handler's returned ReviewInfo is sent back so
        /// the caller sees the review as stored.
        /// </summary>
        INetworkMessage EditReview(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            EditReviewMessage editReviewMessage = new EditReviewMessage();
            editReviewMessage.Deserialize(reader);

            finished.Notify();

            ReviewInfo reviewInfo = mReviewHandler.EditLegacyReview(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                editReviewMessage.RepId,
                editReviewMessage.EditedReview,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ReviewInfoResponseMessage response = new ReviewInfoResponseMessage();
            // Unlike CreateReview, no negotiation happens here: the reply is always written in
            // version 0, whatever the request declares.
            response.Version = 0;
            response.ReviewInfo = reviewInfo;
            return response;
        }

        /// <summary>
        /// Changes only the title of the review identified by RepId and ReviewId; nothing comes
        /// back but an empty VoidMessage.
        /// </summary>
        INetworkMessage EditReviewTitle(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            EditReviewTitleMessage editReviewTitleMessage = new EditReviewTitleMessage();
            editReviewTitleMessage.Deserialize(reader);
            finished.Notify();

            mReviewHandler.EditReviewTitle(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                editReviewTitleMessage.RepId,
                editReviewTitleMessage.ReviewId,
                editReviewTitleMessage.Title,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Sets a merge request's status together with MergeChangesetId in one handler call, so
        /// both values reach the server at once; the reply carries no data.
        /// </summary>
        INetworkMessage EditMergeRequestStatus(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            EditMergeRequestStatusMessage editMergeRequestMessage = new EditMergeRequestStatusMessage();
            editMergeRequestMessage.Deserialize(reader);
            finished.Notify();

            mReviewHandler.EditMergeRequestStatus(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                editMergeRequestMessage.RepId,
                editMergeRequestMessage.ReviewId,
                editMergeRequestMessage.Status,
                editMergeRequestMessage.MergeChangesetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Points the merge request at the branch given by MergeDestinationBranchId; the client
        /// learns of success only by getting the VoidMessage back instead of an error.
        /// </summary>
        INetworkMessage EditMergeRequestDestinationBranch(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            EditMergeRequestDestinationBranchMessage editMergeRequestDestinationBranchMessage =
                new EditMergeRequestDestinationBranchMessage();
            editMergeRequestDestinationBranchMessage.Deserialize(reader);
            finished.Notify();

            mReviewHandler.EditMergeRequestDestinationBranch(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                editMergeRequestDestinationBranchMessage.RepId,
                editMergeRequestDestinationBranchMessage.ReviewId,
                editMergeRequestDestinationBranchMessage.MergeDestinationBranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Creates a general review comment from the CommentInfo in the request and returns the
        /// handler's version of it inside a ReviewCommentInfoResponseMessage.
        /// </summary>
        INetworkMessage CreateComment(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            CreateCommentMessage createCommentMessage = new CreateCommentMessage();
            createCommentMessage.Deserialize(reader);
            finished.Notify();

            ReviewCommentInfo commentInfo = mReviewHandler.CreateComment(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                createCommentMessage.RepId,
                createCommentMessage.CommentInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ReviewCommentInfoResponseMessage response = new ReviewCommentInfoResponseMessage();
            response.CommentInfo = commentInfo;
            return response;
        }

        /// <summary>
        /// Deletes the comment with CommentId in repository RepId; the reply carries no data.
        /// </summary>
        INetworkMessage DeleteComment(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            DeleteCommentMessage deleteCommentMessage = new DeleteCommentMessage();
            deleteCommentMessage.Deserialize(reader);
            finished.Notify();

            mReviewHandler.DeleteComment(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                deleteCommentMessage.RepId,
                deleteCommentMessage.CommentId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Sends the whole edited comment to the handler and returns the comment as the handler
        /// gives it back, so fields set on the server appear in the reply.
        /// </summary>
        INetworkMessage EditComment(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            EditCommentMessage editCommentMessage = new EditCommentMessage();
            editCommentMessage.Deserialize(reader);
            finished.Notify();

            ReviewCommentInfo commentInfo = mReviewHandler.EditComment(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                editCommentMessage.RepId,
                editCommentMessage.EditedComment,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ReviewCommentInfoResponseMessage response = new ReviewCommentInfoResponseMessage();
            response.CommentInfo = commentInfo;
            return response;
        }

        /// <summary>
        /// Code review comments carry position data (RevisionId, LocationSpec, ChangesetId) besides
        /// the text and Type. Only the new comment's id comes back, as a long wrapped in
        /// Int64ResponseMessage.
        /// </summary>
        INetworkMessage CreateCodeReviewComment(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            CreateCodeReviewCommentMessage createCodeReviewCommentMessage = new CreateCodeReviewCommentMessage();
            createCodeReviewCommentMessage.Deserialize(reader);
            finished.Notify();

            long commentId = mReviewHandler.CreateCodeReviewComment(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                createCodeReviewCommentMessage.RepId,
                createCodeReviewCommentMessage.ReviewId,
                createCodeReviewCommentMessage.Comment,
                createCodeReviewCommentMessage.Type,
                createCodeReviewCommentMessage.RevisionId,
                createCodeReviewCommentMessage.LocationSpec,
                createCodeReviewCommentMessage.ChangesetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            Int64ResponseMessage response = new Int64ResponseMessage();
            response.Response = commentId;
            return response;
        }

        /// <summary>
        /// A reply is tied to the review only through ParentCommentId; no review id, revision or
        /// location is read from the request or passed on. The new reply's id comes back as a long.
        /// </summary>
        INetworkMessage CreateCodeReviewCommentReply(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            CreateCodeReviewCommentReplyMessage createCodeReviewCommentReplyMessage = new CreateCodeReviewCommentReplyMessage();
            createCodeReviewCommentReplyMessage.Deserialize(reader);
            finished.Notify();

            long commentId = mReviewHandler.CreateCodeReviewCommentReply(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                createCodeReviewCommentReplyMessage.RepId,
                createCodeReviewCommentReplyMessage.ParentCommentId,
                createCodeReviewCommentReplyMessage.Comment,
                createCodeReviewCommentReplyMessage.Type,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            Int64ResponseMessage response = new Int64ResponseMessage();
            response.Response = commentId;
            return response;
        }

        /// <summary>
        /// Links the code review comment CodeReviewCommentId to changeset ChangesetId; the reply is
        /// empty.
        /// </summary>
        INetworkMessage SetCodeReviewCommentAppliedInChangeset(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            SetCodeReviewCommentAppliedInChangesetMessage setMessage =
                new SetCodeReviewCommentAppliedInChangesetMessage();
            setMessage.Deserialize(reader);
            finished.Notify();

            mReviewHandler.SetCodeReviewCommentAppliedInChangeset(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                setMessage.RepId,
                setMessage.CodeReviewCommentId,
                setMessage.ChangesetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Returns the handler's list of reviewers for one review as it is, with no filtering or
        /// sorting in this stub.
        /// </summary>
        INetworkMessage GetReviewers(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetReviewersMessage getReviewersMessage = new GetReviewersMessage();
            getReviewersMessage.Deserialize(reader);
            finished.Notify();

            List<CodeReviewerInfo> reviewers = mReviewHandler.GetReviewers(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                getReviewersMessage.RepId,
                getReviewersMessage.ReviewId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            GetReviewersResponseMessage response = new GetReviewersResponseMessage();
            response.Reviewers = reviewers;
            return response;
        }

        /// <summary>
        /// Reviews are looked up by the pair Type and Id from the request. The reply version
        /// follows the same rule as in CreateReview: 0 for requests below version 1, otherwise the
        /// lower of the response's default and the client's MaxResponseVersion.
        /// </summary>
        INetworkMessage GetReviewsByTypeId(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetReviewsByTypeIdMessage getReviewsByIdMessage = new GetReviewsByTypeIdMessage();
            getReviewsByIdMessage.Deserialize(reader);
            finished.Notify();

            List<ReviewInfo> reviews = mReviewHandler.GetReviewsByTypeId(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                getReviewsByIdMessage.RepId,
                getReviewsByIdMessage.Type,
                getReviewsByIdMessage.Id,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            GetReviewsByTypeIdResponseMessage response = new GetReviewsByTypeIdResponseMessage();
            response.Version = getReviewsByIdMessage.Version < 1
                ? (byte)0
                : Math.Min(response.Version, getReviewsByIdMessage.MaxResponseVersion);
            response.Reviews = reviews;
            return response;
        }

        /// <summary>
        /// Adds the reviewer from the request and returns the CodeReviewerInfo the handler creates
        /// for that reviewer.
        /// </summary>
        INetworkMessage AddReviewer(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            AddReviewerMessage addReviewerMessage = new AddReviewerMessage();
            addReviewerMessage.Deserialize(reader);
            finished.Notify();

            CodeReviewerInfo reviewerInfo = mReviewHandler.AddReviewer(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                addReviewerMessage.RepId,
                addReviewerMessage.ReviewId,
                addReviewerMessage.Reviewer,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            AddReviewerResponseMessage response = new AddReviewerResponseMessage();
            response.ReviewerInfo = reviewerInfo;
            return response;
        }

        /// <summary>
        /// Removes the reviewer from the review; success is signalled only by the empty
        /// VoidMessage.
        /// </summary>
        INetworkMessage RemoveReviewer(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            RemoveReviewerMessage removeReviewerMessage = new RemoveReviewerMessage();
            removeReviewerMessage.Deserialize(reader);
            finished.Notify();

            mReviewHandler.RemoveReviewer(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                removeReviewerMessage.RepId,
                removeReviewerMessage.ReviewId,
                removeReviewerMessage.Reviewer,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Sets a reviewer's Status, with StatusChangeComment sent along in the same call, and
        /// returns the reviewer info the handler gives back after the change.
        /// </summary>
        INetworkMessage UpdateReviewer(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            UpdateReviewerMessage updateReviewerMessage = new UpdateReviewerMessage();
            updateReviewerMessage.Deserialize(reader);
            finished.Notify();

            CodeReviewerInfo reviewerInfo = mReviewHandler.UpdateReviewer(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                updateReviewerMessage.RepId,
                updateReviewerMessage.ReviewId,
                updateReviewerMessage.Reviewer,
                updateReviewerMessage.Status,
                updateReviewerMessage.StatusChangeComment,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            UpdateReviewerResponseMessage response = new UpdateReviewerResponseMessage();
            response.ReviewerInfo = reviewerInfo;
            return response;
        }

        /// <summary>
        /// Fetches one review by RepId and ReviewId and returns it in the same response type
        /// CreateReview uses.
        /// </summary>
        INetworkMessage GetReviewInfo(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetReviewMessage getReviewMessage = new GetReviewMessage();
            getReviewMessage.Deserialize(reader);
            finished.Notify();

            ReviewInfo reviewInfo = mReviewHandler.GetReviewInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                getReviewMessage.RepId,
                getReviewMessage.ReviewId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ReviewInfoResponseMessage response = new ReviewInfoResponseMessage();
            // The version is fixed at 0 here as well, so even a client that sends
            // MaxResponseVersion gets the oldest reply format.
            response.Version = 0;
            response.ReviewInfo = reviewInfo;

            return response;
        }

        /// <summary>
        /// Maps the organization name taken from the call context to the id that every handler call
        /// needs as its first argument.
        /// </summary>
        IGetOrganizationId mGetOrganizationId;
        /// <summary>
        /// Receives every review operation; the stub only converts between wire messages and the
        /// arguments of this handler.
        /// </summary>
        IServerReviewHandler mReviewHandler;

        /// <summary>
        /// Holds the Begin and End method codes that decide what Handles accepts; it is built in
        /// the constructor and not replaced afterwards.
        /// </summary>
        MethodRange mMethodRange;
    }
}
