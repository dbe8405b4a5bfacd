/*
 * Client-side code review operations: creating a review on a changeset, shelve or branch
 * (optionally as a merge request toward a destination branch), editing its title, status, assignee
 * and merge state, managing reviewers, and adding, replying to, editing and deleting comments.
 * Each entry point turns user-supplied strings into server identifiers through SpecGenerator,
 * SpecResolver, UserInfo and the connection's replication handler. Those strings include review
 * ids or GUIDs, object specs, user and group names, status names and line numbers. The change is
 * then made through a new CodeReviewCmdImpl. A lookup that finds nothing throws CmException or
 * CmClientException with a message key, and in most operations these lookups run before any change
 * is sent. Calls share no state except the static read-only status and comment-type tables and the
 * constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.BaseCommands;

namespace Codice.Client.Cm.Commands
{
    internal static class CodeReviewOperations
    {
        /// <summary>
        /// Status id used when no code review status is given; it is the index of "Under review" in
        /// mAvailableStatuses.
        /// </summary>
        private const int DEFAULT_STATUS = 0;

        /// <summary>
        /// Creates a review and returns its ReviewInfo. With no destination spec, inputSpec may
        /// name a changeset, shelve or branch. With a destination spec, both specs must parse as
        /// branches and the review is created with a merge request status and destination branch
        /// id.
        /// </summary>
        internal static ReviewInfo CreateCodeReview(
            ICmdNotifier notifier,
            RepositoryInfo repInfoByOmission,
            string inputSpec,
            string title,
            string codeReviewStatus,
            string mergeRequestStatus,
            string usersList,
            string groupsList,
            string assignee,
            string inputDestinationSpec,
            bool isGuidRequired,
            IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator specGenerator = new SpecGenerator(repInfoByOmission);

            // When a destination is given, inputSpec must parse as a branch spec, otherwise
            // GetBranchSpec throws INCORRECT_SPEC before anything is resolved on the server.
            RepObjectSpec objectSpec = string.IsNullOrEmpty(inputDestinationSpec)
                ? GetObjectSpec(specGenerator, inputSpec, unityOrgResolver)
                : GetBranchSpec(specGenerator, inputSpec, unityOrgResolver);

            BranchSpec destinationBranchSpec = string.IsNullOrEmpty(inputDestinationSpec)
                ? null
                : GetBranchSpec(specGenerator, inputDestinationSpec, unityOrgResolver);

            SpecResolver specResolver = new SpecResolver(repInfoByOmission);

            // The repository comes from the resolved object spec, so it can differ from
            // repInfoByOmission when the spec names one. Its server is where reviewer and assignee
            // names are looked up.
            RepositoryInfo repInfo = GetRepInfo(specResolver, objectSpec);

            // Empty status gives DEFAULT_STATUS; an unknown name throws here, before the review is
            // created.
            int statusId = GetCodeReviewStatusId(codeReviewStatus);

            List<SEID> reviewerSeidsOnServer = GetReviewerSeidsOnServer(usersList, groupsList, repInfo.Server);

            // The assignee is appended after the users and groups. If the same user is also in
            // usersList, that SEID appears twice in the list passed on.
            if (!string.IsNullOrEmpty(assignee))
                reviewerSeidsOnServer.Add(GetUserSeidOnServer(assignee, repInfo.Server));

            ReviewInfo reviewInfo = CreateCodeReviewForObjectSpec(
                notifier,
                repInfo,
                specResolver,
                objectSpec,
                title,
                statusId,
                mergeRequestStatus,
                reviewerSeidsOnServer,
                destinationBranchSpec);

            // Only when the caller needs a GUID and the created ReviewInfo came back with
            // Guid.Empty is the GUID fetched from the replication handler by repository and review
            // id.
            if (isGuidRequired && (reviewInfo.GUID == Guid.Empty))
            {
                reviewInfo.GUID = CmConnection.Get().GetReplicationHandler(repInfo.Server).
                    GetObjectGuid(repInfo.Id, reviewInfo.Id);
            }

            return reviewInfo;
        }

        /// <summary>
        /// Applies only the changes whose argument is non-empty to the review named by reviewId
        /// (numeric id or GUID). Statuses, assignee, merge changeset and destination spec are
        /// parsed and resolved before any edit is sent. The destination branch itself is looked up
        /// only in the last step. Edits go out as separate calls (title, assignee/status, merge
        /// status, destination), and an exception in a later call does not undo earlier calls.
        /// </summary>
        internal static void EditCodeReview(
            ICmdNotifier notifier,
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            string reviewId,
            string newTitle,
            string newCodeReviewStatusString,
            string newAssigneeString,
            string newMergeRequestStatusString,
            string mergeChangesetSpecString,
            string newDestinationBranchSpecString,
            Codice.CM.Common.IUnityOrgResolver unityOrgResolver)
        {
            if (repInfo == null)
                throw new CmException("REP_NEEDED");

            SpecGenerator specGenerator = new SpecGenerator(repInfo);
            SpecResolver specResolver = new SpecResolver(repInfo);
            // The review must exist before any argument is processed, so an unknown id fails with
            // NO_SUCH_CODE_REVIEW first.
            ReviewInfo reviewInfo = GetReviewInfo(notifier, baseCommands, repInfo, GetCodeReviewId(repInfo, reviewId));

            // With no status string the value is 0, which is "Under review" in mAvailableStatuses.
            // If only an assignee is given, this 0 is still sent with it.
            CodeReviewStatus newCodeReviewStatus = string.IsNullOrEmpty(newCodeReviewStatusString) ? (CodeReviewStatus)0
                : (CodeReviewStatus)GetCodeReviewStatusId(newCodeReviewStatusString);

            // None means no merge request change. A non-empty string goes through
            // GetMergeRequestStatus, which itself never returns None.
            MergeRequestStatus newMergeRequestStatus = string.IsNullOrEmpty(newMergeRequestStatusString) ? MergeRequestStatus.None
                : GetMergeRequestStatus(newMergeRequestStatusString);

            // Throws if a merge changeset is given while the new merge status is not Merged,
            // including when no merge status was given at all. Without a changeset this is
            // NO_CHANGESET_ID.
            long mergeChangesetId = GetMergeChangesetId(newMergeRequestStatus,
                mergeChangesetSpecString, specGenerator, specResolver, unityOrgResolver);

            // With no new assignee the current one is kept, so a status-only edit re-sends the
            // existing assignee with the new status. If the review has no assignee, a status-only
            // edit sends nothing.
            SEID newAssignee = string.IsNullOrEmpty(newAssigneeString) ? reviewInfo.Assignee
                : GetUserSeidOnServer(newAssigneeString, repInfo.Server);

            BranchSpec newDestinationBranchSpec = string.IsNullOrEmpty(newDestinationBranchSpecString) ? null
                : GetBranchSpec(specGenerator, newDestinationBranchSpecString, unityOrgResolver);

            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);

            if (!string.IsNullOrEmpty(newTitle))
                codeReviewCmdImpl.EditReviewTitle(repInfo, reviewInfo.Id, newTitle);

            // Either argument triggers the call, because status and assignee are sent together in
            // one AddOrUpdateAssignee call.
            bool bAssigneeIsToBeUpdated = !string.IsNullOrEmpty(newCodeReviewStatusString) || !string.IsNullOrEmpty(newAssigneeString);
            if ((newAssignee != null) && bAssigneeIsToBeUpdated)
                codeReviewCmdImpl.AddOrUpdateAssignee(repInfo, reviewInfo.Id, newAssignee, newCodeReviewStatus);

            if (newMergeRequestStatus != MergeRequestStatus.None)
                codeReviewCmdImpl.EditMergeRequestStatus(repInfo, reviewInfo.Id, newMergeRequestStatus, mergeChangesetId);

            // The destination branch's existence is checked only here, after the earlier edits; a
            // missing branch throws BR_NOT_FOUND at this point.
            if (newDestinationBranchSpec != null)
                codeReviewCmdImpl.EditMergeRequestDestinationBranch(repInfo, reviewInfo.Id,
                    GetBranchInfoFromSpec(specResolver, newDestinationBranchSpec).Id);
        }

        /// <summary>
        /// Resolves the review id (numeric or GUID), checks that the review exists, and returns its
        /// reviewer list as CodeReviewCmdImpl reports it.
        /// </summary>
        internal static List<CodeReviewerInfo> GetReviewers(
            ICmdNotifier notifier,
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            string reviewId)
        {
            if (repInfo == null)
                throw new CmException("REP_NEEDED");

            ReviewInfo reviewInfo = GetReviewInfo(notifier, baseCommands, repInfo, GetCodeReviewId(repInfo, reviewId));

            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);
            return codeReviewCmdImpl.GetReviewers(repInfo, reviewInfo.Id);
        }

        /// <summary>
        /// Uses the status's numeric value as an index into mAvailableStatuses, the inverse of
        /// GetCodeReviewStatusId: 0 gives "Under review" and 2 gives "Rework required".
        /// </summary>
        internal static string GetCodeReviewStatusName(CodeReviewStatus status)
        {
            return mAvailableStatuses[(int)status];
        }

        /// <summary>
        /// All user and group names are resolved to SEIDs before the first AddReviewer call, so an
        /// unknown name adds nobody. Reviewers are then added one call each, users before groups.
        /// </summary>
        internal static void AddReviewers(
            ICmdNotifier notifier,
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            string reviewId,
            string usersList,
            string groupsList)
        {
            if (repInfo == null)
                throw new CmException("REP_NEEDED");

            ReviewInfo reviewInfo = GetReviewInfo(notifier, baseCommands, repInfo, GetCodeReviewId(repInfo, reviewId));

            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);

            List<SEID> reviewerSeidsOnServer = GetReviewerSeidsOnServer(usersList, groupsList, repInfo.Server);
            foreach (SEID reviewerSeidOnServer in reviewerSeidsOnServer)
            {
                codeReviewCmdImpl.AddReviewer(repInfo, reviewInfo.Id, reviewerSeidOnServer);
            }
        }

        /// <summary>
        /// Resolves names as AddReviewers does: every name must resolve before any removal is sent,
        /// then there is one RemoveReviewer call per SEID.
        /// </summary>
        internal static void RemoveReviewers(
            ICmdNotifier notifier,
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            string reviewId,
            string usersList,
            string groupsList)
        {
            if (repInfo == null)
                throw new CmException("REP_NEEDED");

            ReviewInfo reviewInfo = GetReviewInfo(notifier, baseCommands, repInfo, GetCodeReviewId(repInfo, reviewId));

            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);

            List<SEID> reviewerSeidsOnServer = GetReviewerSeidsOnServer(usersList, groupsList, repInfo.Server);
            foreach (SEID reviewerSeidOnServer in reviewerSeidsOnServer)
            {
                codeReviewCmdImpl.RemoveReviewer(repInfo, reviewInfo.Id, reviewerSeidOnServer);
            }
        }

        /// <summary>
        /// Creates a general comment when serverPath is empty, or an inline comment tied to a
        /// revision and line when it is set. Returns the stored comment read back by its new id.
        /// </summary>
        internal static CodeReviewCommentInfo AddCodeReviewComment(
            ICmdNotifier notifier,
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            string reviewId,
            string comment,
            string serverPath,
            string lineString,
            string changesetSpecString,
            string typeString,
            Codice.CM.Common.IUnityOrgResolver unityOrgResolver)
        {
            if (repInfo == null)
                throw new CmException("REP_NEEDED");

            // Option combinations are checked before the review is looked up, so an invalid
            // combination fails without a review lookup.
            ValidateInlineCommentOptions(serverPath, lineString, changesetSpecString, typeString);

            ReviewInfo reviewInfo = GetReviewInfo(
                notifier, baseCommands, repInfo, GetCodeReviewId(repInfo, reviewId));

            // Defaults describe a general comment: type Comment and no revision, location or
            // changeset.
            CodeReviewCommentType inlineCommentType = CodeReviewCommentType.Comment;
            long revisionId = NO_REVISION_ID;
            string locationSpec = NO_LOCATION_SPEC;
            long changesetId = NO_CHANGESET_ID;

            // Inline comment: the type defaults to Added, the 1-based line becomes a 0-based
            // location, and the revision is resolved within the review's scope.
            if (!string.IsNullOrEmpty(serverPath))
            {
                inlineCommentType = GetInlineCommentType(typeString);
                locationSpec = GetLocationSpec(lineString);
                ResolveInlineCommentTarget(baseCommands, repInfo, reviewInfo, serverPath, changesetSpecString,
                    unityOrgResolver, out revisionId, out changesetId);
            }

            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);

            long commentId = codeReviewCmdImpl.CreateCodeReviewComment(
                repInfo, reviewInfo.Id, comment, inlineCommentType, revisionId, locationSpec, changesetId);

            // Reading the comment back returns the full stored CodeReviewCommentInfo rather than
            // just the new id.
            return GetReviewCommentInfo(
                codeReviewCmdImpl, baseCommands, repInfo, reviewInfo.Id, commentId);
        }

        /// <summary>
        /// Replies to the comment identified by a GUID string. A discard reply is stored with type
        /// Discarded, otherwise with type Comment. The reply is read back under the parent
        /// comment's ReviewId.
        /// </summary>
        internal static CodeReviewCommentInfo ReplyCodeReviewComment(
            ICmdNotifier notifier,
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            string commentGuidString,
            string comment,
            bool bDiscard)
        {
            if (repInfo == null)
                throw new CmException("REP_NEEDED");

            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);

            CodeReviewCommentInfo comInfo = GetReviewCommentFromGuid(
                codeReviewCmdImpl, baseCommands, repInfo, commentGuidString);

            long commentId = codeReviewCmdImpl.CreateCodeReviewCommentReply(
                repInfo,
                comInfo.Id,
                comment,
                bDiscard ? CodeReviewCommentType.Discarded : CodeReviewCommentType.Comment);

            return GetReviewCommentInfo(
                codeReviewCmdImpl, baseCommands, repInfo, comInfo.ReviewId, commentId);
        }

        /// <summary>
        /// Loads the comment by GUID, replaces only its text on the loaded object, and sends the
        /// whole object back, so every other field is sent as it was loaded.
        /// </summary>
        internal static void EditCodeReviewComment(
            ICmdNotifier notifier,
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            string commentGuidString,
            string comment)
        {
            if (repInfo == null)
                throw new CmException("REP_NEEDED");

            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);

            CodeReviewCommentInfo comInfo = GetReviewCommentFromGuid(
                codeReviewCmdImpl, baseCommands, repInfo, commentGuidString);

            comInfo.Comment = comment;

            codeReviewCmdImpl.EditReviewComment(repInfo, comInfo.ReviewId, comInfo);
        }

        /// <summary>
        /// Deletes each comment by GUID independently. A bad GUID, missing comment or failed delete
        /// is reported through notifier.NotifyError and the loop continues. Returns true only if
        /// every deletion succeeded, and true for an empty list.
        /// </summary>
        internal static bool DeleteCodeReviewComments(
            ICmdNotifier notifier,
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            List<string> commentGuidStrings)
        {
            if (repInfo == null)
                throw new CmException("REP_NEEDED");

            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);

            bool bAllSuccess = true;
            foreach (string commentGuidString in commentGuidStrings)
            {
                try
                {
                    CodeReviewCommentInfo comInfo = GetReviewCommentFromGuid(
                        codeReviewCmdImpl, baseCommands, repInfo, commentGuidString);

                    codeReviewCmdImpl.DeleteReviewComment(repInfo, comInfo.Id);
                }
                catch (Exception ex)
                {
                    notifier.NotifyError(CmLocalization.GetString(CmLocalization.Name.CommentDeleteFailed,
                        commentGuidString, Localization.GetCorrectExceptionMessage(ex.Message)));
                    bAllSuccess = false;
                }
            }
            return bAllSuccess;
        }

        /// <summary>
        /// Sets the review status for the current user as reviewer, with an optional comment on the
        /// change. The user's SEID is taken from the connection's credentials for the review's
        /// server.
        /// </summary>
        internal static void UpdateReviewerStatus(
            ICmdNotifier notifier,
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            string reviewId,
            CodeReviewStatus status,
            string statusChangeComment)
        {
            if (repInfo == null)
                throw new CmException("REP_NEEDED");

            ReviewInfo reviewInfo = GetReviewInfo(notifier, baseCommands, repInfo, GetCodeReviewId(repInfo, reviewId));

            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);
            codeReviewCmdImpl.UpdateReviewer(
                repInfo, reviewInfo.Id, GetCurrentUserSeidOnServer(repInfo.Server), status, statusChangeComment);
        }

        /// <summary>
        /// Sets each chosen reviewer back to UnderReview with no comment. With bAllReviewers the
        /// name lists are ignored and the review's current reviewers are used; otherwise the names
        /// are resolved as in AddReviewers.
        /// </summary>
        internal static void ReRequestReview(
            ICmdNotifier notifier,
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            string reviewId,
            bool bAllReviewers,
            string usersList,
            string groupsList)
        {
            if (repInfo == null)
                throw new CmException("REP_NEEDED");

            ReviewInfo reviewInfo = GetReviewInfo(notifier, baseCommands, repInfo, GetCodeReviewId(repInfo, reviewId));

            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);

            List<SEID> reviewerSeidsOnServer = bAllReviewers ? GetAllReviewerSeids(codeReviewCmdImpl, repInfo, reviewInfo.Id)
                : GetReviewerSeidsOnServer(usersList, groupsList, repInfo.Server);

            foreach (SEID reviewerSeidOnServer in reviewerSeidsOnServer)
            {
                codeReviewCmdImpl.UpdateReviewer(
                    repInfo, reviewInfo.Id, reviewerSeidOnServer, CodeReviewStatus.UnderReview, null);
            }
        }

        /// <summary>
        /// Checks that the review exists before asking for deletion, so an unknown id fails with
        /// NO_SUCH_CODE_REVIEW rather than reaching DeleteCodeReview.
        /// </summary>
        internal static void DeleteCodeReview(
            ICmdNotifier notifier,
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            string reviewId)
        {
            if (repInfo == null)
                throw new CmException("REP_NEEDED");

            ReviewInfo reviewInfo = GetReviewInfo(notifier, baseCommands, repInfo, GetCodeReviewId(repInfo, reviewId));

            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);
            codeReviewCmdImpl.DeleteCodeReview(repInfo, reviewInfo.Id);
        }

        /// <summary>
        /// Dispatches on the spec's runtime type. Anything that is neither a changeset nor a shelve
        /// spec is cast to BranchSpec, which holds because GetObjectSpec and GetBranchSpec return
        /// only these three kinds. Merge request status and destination are used only on the branch
        /// path.
        /// </summary>
        static ReviewInfo CreateCodeReviewForObjectSpec(
            ICmdNotifier notifier,
            RepositoryInfo repInfo,
            SpecResolver specResolver,
            RepObjectSpec objectSpec,
            string title,
            int codeReviewStatus,
            string mergeRequestStatus,
            List<SEID> reviewers,
            BranchSpec destinationBranchSpec)
        {
            if (objectSpec is ChangesetSpec)
            {
                return CreateCodeReviewForChangeset(
                    notifier,
                    repInfo,
                    specResolver,
                    (ChangesetSpec)objectSpec,
                    title,
                    codeReviewStatus,
                    reviewers);
            }

            if (objectSpec is ShelveSpec)
            {
                return CreateCodeReviewForShelve(
                    notifier,
                    repInfo,
                    specResolver,
                    (ShelveSpec)objectSpec,
                    title,
                    codeReviewStatus,
                    reviewers);
            }

            return CreateCodeReviewForBranch(
                notifier,
                repInfo,
                specResolver,
                (BranchSpec)objectSpec,
                title,
                codeReviewStatus,
                reviewers,
                mergeRequestStatus,
                destinationBranchSpec);
        }

        /// <summary>
        /// Resolves the changeset, throwing CHANGESET_DOESNTEXIST if absent, and creates the review
        /// on it.
        /// </summary>
        static ReviewInfo CreateCodeReviewForChangeset(
            ICmdNotifier notifier,
            RepositoryInfo repInfo,
            SpecResolver specResolver,
            ChangesetSpec csetSpec,
            string title,
            int status,
            List<SEID> reviewers)
        {
            ChangesetInfo reviewedChangesetInfo = GetChangesetInfoFromChangesetSpec(specResolver, csetSpec);

            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);
            return codeReviewCmdImpl.CreateCodeReviewForChangeset(
                repInfo, reviewedChangesetInfo, title, status, reviewers);
        }

        /// <summary>
        /// A shelve resolves to a ChangesetInfo and goes through the same changeset creation call
        /// as a regular changeset.
        /// </summary>
        static ReviewInfo CreateCodeReviewForShelve(
            ICmdNotifier notifier,
            RepositoryInfo repInfo,
            SpecResolver specResolver,
            ShelveSpec shelveSpec,
            string title,
            int status,
            List<SEID> reviewers)
        {
            ChangesetInfo reviewedChangesetInfo = GetChangesetInfoFromShelveSpec(specResolver, shelveSpec);

            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);
            return codeReviewCmdImpl.CreateCodeReviewForChangeset(
                repInfo, reviewedChangesetInfo, title, status, reviewers);
        }

        /// <summary>
        /// Without a destination branch, the review is created with merge request status 0 and
        /// destination id -1, and the status string is ignored. With one, an empty status string
        /// gives Open.
        /// </summary>
        static ReviewInfo CreateCodeReviewForBranch(
            ICmdNotifier notifier,
            RepositoryInfo repInfo,
            SpecResolver specResolver,
            BranchSpec branchSpec,
            string title,
            int status,
            List<SEID> reviewers,
            string mergeRequestStatusString,
            BranchSpec destinationBranchSpec)
        {
            BranchInfo reviewedBranchInfo = GetBranchInfoFromSpec(specResolver, branchSpec);

            MergeRequestStatus mergeRequestStatus = 0;
            long destinationBranchId = -1;

            if (destinationBranchSpec != null)
            {
                mergeRequestStatus = GetMergeRequestStatus(mergeRequestStatusString);
                destinationBranchId = GetBranchInfoFromSpec(specResolver, destinationBranchSpec).Id;
            }

            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);
            return codeReviewCmdImpl.CreateCodeReviewForBranch(
                repInfo, reviewedBranchInfo, title, status, reviewers, mergeRequestStatus, destinationBranchId);
        }

        /// <summary>
        /// Accepts only changeset, branch or shelve specs. Any other kind, or a null result from
        /// the generator, throws INCORRECT_SPEC.
        /// </summary>
        static RepObjectSpec GetObjectSpec(
            SpecGenerator specGenerator,
            string spec,
            Codice.CM.Common.IUnityOrgResolver unityOrgResolver)
        {
            RepObjectSpec objectSpec = specGenerator.GetRepObjectSpec(spec, unityOrgResolver);
            if ((objectSpec is ChangesetSpec) || (objectSpec is BranchSpec) || (objectSpec is ShelveSpec))
                return objectSpec;

            throw new CmException("INCORRECT_SPEC");
        }

        /// <summary>
        /// Returns the parsed branch spec, or throws INCORRECT_SPEC when the generator yields null.
        /// </summary>
        static BranchSpec GetBranchSpec(
            SpecGenerator specGenerator,
            string spec,
            Codice.CM.Common.IUnityOrgResolver unityOrgResolver)
        {
            BranchSpec branchSpec = specGenerator.GenBranchSpec(false, spec, unityOrgResolver);
            if (branchSpec != null)
                return branchSpec;

            throw new CmException("INCORRECT_SPEC");
        }

        /// <summary>
        /// Returns the parsed changeset spec, or throws INCORRECT_SPEC when the generator yields
        /// null.
        /// </summary>
        static ChangesetSpec GetChangesetSpec(
            SpecGenerator specGenerator,
            string spec,
            Codice.CM.Common.IUnityOrgResolver unityOrgResolver)
        {
            ChangesetSpec csetSpec = specGenerator.GenChangesetSpec(false, spec, unityOrgResolver);
            if (csetSpec != null)
                return csetSpec;

            throw new CmException("INCORRECT_SPEC");
        }

        /// <summary>
        /// Resolves the repository named in the spec. On failure, a spec that named a repository is
        /// reported by its display string, and one without a repository reports REP_NEEDED.
        /// </summary>
        static RepositoryInfo GetRepInfo(SpecResolver specResolver, RepObjectSpec spec)
        {
            RepositoryInfo repInfo = specResolver.GetRepInfo(spec.repSpec);
            if (repInfo != null)
                return repInfo;

            if (spec.repSpec != null)
                throw new CmException("INCORRECT_REP_CLIENT_SPEC", spec.repSpec.ToDisplayString());

            throw new CmException("REP_NEEDED");
        }

        /// <summary>
        /// A null result, or a result that is not a ChangesetInfo, throws CHANGESET_DOESNTEXIST
        /// with the spec's changeset number.
        /// </summary>
        static ChangesetInfo GetChangesetInfoFromChangesetSpec(SpecResolver specResolver, ChangesetSpec csetSpec)
        {
            ChangesetInfo csetInfo = specResolver.GetObjectInfoFromSpec(csetSpec) as ChangesetInfo;
            if (csetInfo == null)
                throw new CmException("CHANGESET_DOESNTEXIST", csetSpec.csNumber);

            return csetInfo;
        }

        /// <summary>
        /// A null result, or a result that is not a ChangesetInfo, throws SHELVE_DOESNTEXIST with
        /// the spec's shelve number.
        /// </summary>
        static ChangesetInfo GetChangesetInfoFromShelveSpec(SpecResolver specResolver, ShelveSpec shelveSpec)
        {
            ChangesetInfo csetInfo = specResolver.GetObjectInfoFromSpec(shelveSpec) as ChangesetInfo;
            if (csetInfo == null)
                throw new CmException("SHELVE_DOESNTEXIST", shelveSpec.shNumber);

            return csetInfo;
        }

        /// <summary>
        /// A null result, or a result that is not a BranchInfo, throws BR_NOT_FOUND with the
        /// branch's printable name.
        /// </summary>
        static BranchInfo GetBranchInfoFromSpec(SpecResolver specResolver, BranchSpec branchSpec)
        {
            BranchInfo branchInfo = specResolver.GetObjectInfoFromSpec(branchSpec) as BranchInfo;
            if (branchInfo == null)
                throw new CmException("BR_NOT_FOUND", branchSpec.GetPrintableName());

            return branchInfo;
        }

        /// <summary>
        /// Loads the review through its own CodeReviewCmdImpl; a null result becomes
        /// NO_SUCH_CODE_REVIEW with the numeric id.
        /// </summary>
        static ReviewInfo GetReviewInfo(
            ICmdNotifier notifier,
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            long reviewId)
        {
            CodeReviewCmdImpl codeReviewCmdImpl = new CodeReviewCmdImpl(notifier);
            ReviewInfo reviewInfo = codeReviewCmdImpl.GetCodeReviewInfo(baseCommands, repInfo, reviewId);

            if (reviewInfo == null)
                throw new CmClientException("NO_SUCH_CODE_REVIEW", reviewId);

            return reviewInfo;
        }

        /// <summary>
        /// Without a server path, a type, line or changeset is each rejected. With a path, a line
        /// is required and type and changeset stay optional; for example, path "/a.cs" with no line
        /// throws COMMENT_PATH_REQUIRES_LINE.
        /// </summary>
        static void ValidateInlineCommentOptions(string serverPath, string lineString,
            string changesetSpecString, string typeString)
        {
            if (string.IsNullOrEmpty(serverPath))
            {
                if (!string.IsNullOrEmpty(typeString))
                    throw new CmClientException("COMMENT_TYPE_REQUIRES_PATH");
                if (!string.IsNullOrEmpty(lineString))
                    throw new CmClientException("COMMENT_LINE_REQUIRES_PATH");
                if (!string.IsNullOrEmpty(changesetSpecString))
                    throw new CmClientException("COMMENT_CHANGESET_REQUIRES_PATH");
                return;
            }

            if (string.IsNullOrEmpty(lineString))
                throw new CmClientException("COMMENT_PATH_REQUIRES_LINE");
        }

        /// <summary>
        /// Matches the name case-insensitively against the three inline types, so "deleted" gives
        /// Deleted. An empty name gives Added, and an unknown name throws with the list "Added,
        /// Deleted, Comment".
        /// </summary>
        static CodeReviewCommentType GetInlineCommentType(string typeString)
        {
            if (string.IsNullOrEmpty(typeString))
                return CodeReviewCommentType.Added;

            foreach (CodeReviewCommentType commentType in mInlineCommentTypes)
            {
                if (typeString.Equals(commentType.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return commentType;
                }
            }

            throw new CmClientException("NO_SUCH_COMMENT_TYPE", typeString, GetInlineCommentTypeNames());
        }

        static string GetInlineCommentTypeNames()
        {
            List<string> typeNames = new List<string>();
            foreach (CodeReviewCommentType commentType in mInlineCommentTypes)
                typeNames.Add(commentType.ToString());

            return string.Join(", ", typeNames.ToArray());
        }

        /// <summary>
        /// Converts the user's 1-based line into the 0-based string stored as the location: "12"
        /// gives "11". Zero, negative numbers and non-numbers throw COMMENT_LINE_MUST_BE_POSITIVE.
        /// </summary>
        static string GetLocationSpec(string lineString)
        {
            long lineNumber;
            if (!long.TryParse(lineString, out lineNumber) || lineNumber < 1)
                throw new CmClientException("COMMENT_LINE_MUST_BE_POSITIVE", lineString);

            return (lineNumber - 1).ToString();
        }

        /// <summary>
        /// Chooses the version that the path is looked up in and the changeset stored with the
        /// comment. For a branch review with no changeset, the path is taken on the branch via
        /// "br:&lt;name&gt;" and no changeset is recorded. For any other review, the only changeset
        /// allowed is the target itself, and the target id is used either way: target 42 gives
        /// "cs:42".
        /// </summary>
        static void ResolveInlineCommentTarget(
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            ReviewInfo reviewInfo,
            string serverPath,
            string changesetSpecString,
            Codice.CM.Common.IUnityOrgResolver unityOrgResolver,
            out long revisionId,
            out long changesetId)
        {
            string versionSpec;

            if (reviewInfo.TargetType == ObjectType.Branch)
            {
                if (string.IsNullOrEmpty(changesetSpecString))
                {
                    versionSpec = "br:" + GetReviewBranch(baseCommands, repInfo, reviewInfo).Name;
                    changesetId = NO_CHANGESET_ID;
                }
                else
                {
                    ChangesetInfo changesetInfo =
                        GetChangesetFromSpecString(repInfo, changesetSpecString, unityOrgResolver);

                    // For branch reviews TargetId is the branch id, so a changeset whose BranchId
                    // differs is refused.
                    if (changesetInfo.BranchId != reviewInfo.TargetId)
                        throw new CmClientException("CHANGESET_NOT_IN_REVIEWED_BRANCH", changesetInfo.ChangesetId);

                    versionSpec = "cs:" + changesetInfo.ChangesetId.ToString();
                    changesetId = changesetInfo.ChangesetId;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(changesetSpecString))
                {
                    ChangesetInfo changesetInfo =
                        GetChangesetFromSpecString(repInfo, changesetSpecString, unityOrgResolver);

                    // A changeset that is not the reviewed changeset is refused; the error reports
                    // both ids.
                    if (changesetInfo.ChangesetId != reviewInfo.TargetId)
                        throw new CmClientException("CHANGESET_NOT_REVIEW_TARGET", changesetInfo.ChangesetId, reviewInfo.TargetId);
                }

                versionSpec = "cs:" + reviewInfo.TargetId.ToString();
                changesetId = reviewInfo.TargetId;
            }

            revisionId = GetRevisionIdFromServerPath(repInfo, serverPath, versionSpec, unityOrgResolver);
        }

        /// <summary>
        /// Uses TargetId as the branch id and throws BR_NOT_FOUND with it when baseCommands returns
        /// null.
        /// </summary>
        static BranchInfo GetReviewBranch(IBaseCommands baseCommands, RepositoryInfo repInfo, ReviewInfo reviewInfo)
        {
            BranchInfo branchInfo = baseCommands.GetBranch(reviewInfo.TargetId, repInfo);
            if (branchInfo == null)
                throw new CmException("BR_NOT_FOUND", reviewInfo.TargetId);

            return branchInfo;
        }

        /// <summary>
        /// Builds a generator and resolver on the review's repository, so the changeset spec is
        /// read against that repository.
        /// </summary>
        static ChangesetInfo GetChangesetFromSpecString(
            RepositoryInfo repInfo,
            string changesetSpecString,
            Codice.CM.Common.IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator specGenerator = new SpecGenerator(repInfo);
            SpecResolver specResolver = new SpecResolver(repInfo);

            return GetChangesetInfoFromChangesetSpec(
                specResolver,
                GetChangesetSpec(specGenerator, changesetSpecString, unityOrgResolver));
        }

        /// <summary>
        /// Builds a spec of the form serverpath:&lt;path&gt;#&lt;version&gt;, for example
        /// "serverpath:/src/a.cs#cs:42", and returns that revision's id. A parse failure throws
        /// INCORRECT_SPEC, and a path absent in that version throws
        /// COMMENT_PATH_NOT_FOUND_IN_SCOPE.
        /// </summary>
        static long GetRevisionIdFromServerPath(
            RepositoryInfo repInfo,
            string serverPath,
            string versionSpec,
            Codice.CM.Common.IUnityOrgResolver unityOrgResolver)
        {
            string revSpecStringToResolve = "serverpath:" + serverPath + "#" + versionSpec;
            SpecGenerator specGenerator = new SpecGenerator(repInfo);
            BaseRevSpec revSpec = specGenerator.GenRevSpec(false, revSpecStringToResolve, unityOrgResolver);
            if (revSpec == null)
                throw new CmException("INCORRECT_SPEC");

            SpecResolver specResolver = new SpecResolver(repInfo);
            RevisionInfo revInfo = specResolver.GetObjectInfoFromSpec(revSpec) as RevisionInfo;
            if (revInfo == null)
                throw new CmClientException("COMMENT_PATH_NOT_FOUND_IN_SCOPE", serverPath, versionSpec);

            return revInfo.Id;
        }

        /// <summary>
        /// Comments are addressed by GUID only; a string that does not parse as a GUID is rejected
        /// before any lookup.
        /// </summary>
        static CodeReviewCommentInfo GetReviewCommentFromGuid(
            CodeReviewCmdImpl codeReviewCmdImpl,
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            string commentGuidString)
        {
            Guid commentGuid;
            if (!Guid.TryParse(commentGuidString, out commentGuid))
                throw new CmClientException("COMMENT_GUID_REQUIRED", commentGuidString);

            CodeReviewCommentInfo comInfo = codeReviewCmdImpl.GetReviewCommentByGuid(
                baseCommands, repInfo, commentGuid);

            if (comInfo == null)
                throw new CmClientException("NO_SUCH_COMMENT", commentGuidString);

            return comInfo;
        }

        /// <summary>
        /// Reads a comment by review id and comment id, throwing NO_SUCH_COMMENT with the id when
        /// it is absent.
        /// </summary>
        static CodeReviewCommentInfo GetReviewCommentInfo(
            CodeReviewCmdImpl codeReviewCmdImpl,
            IBaseCommands baseCommands,
            RepositoryInfo repInfo,
            long reviewId,
            long commentId)
        {
            CodeReviewCommentInfo comInfo = codeReviewCmdImpl.GetReviewComment(
                baseCommands, repInfo, reviewId, commentId);

            if (comInfo == null)
                throw new CmClientException("NO_SUCH_COMMENT", commentId);

            return comInfo;
        }

        /// <summary>
        /// Collects the reviewer SEIDs in the order CodeReviewCmdImpl returns the reviewers.
        /// </summary>
        static List<SEID> GetAllReviewerSeids(
            CodeReviewCmdImpl codeReviewCmdImpl,
            RepositoryInfo repInfo,
            long reviewId)
        {
            List<CodeReviewerInfo> reviewerList = codeReviewCmdImpl.GetReviewers(repInfo, reviewId);

            List<SEID> reviewerSeids = new List<SEID>();
            foreach (CodeReviewerInfo reviewerInfo in reviewerList)
            {
                reviewerSeids.Add(reviewerInfo.Reviewer);
            }

            return reviewerSeids;
        }

        /// <summary>
        /// Resolves users before groups. Any name that cannot be resolved throws, so a list is
        /// returned only when every name is known.
        /// </summary>
        static List<SEID> GetReviewerSeidsOnServer(string usersList, string groupsList, string server)
        {
            List<SEID> reviewerSeidsOnServer = new List<SEID>();

            List<string> userNames = ReadReviewerNames.FromUsersList(usersList);
            foreach (string user in userNames)
                reviewerSeidsOnServer.Add(GetUserSeidOnServer(user, server));

            List<string> groupNames = ReadReviewerNames.FromGroupsList(groupsList);
            foreach (string group in groupNames)
                reviewerSeidsOnServer.Add(GetGroupSeidOnServer(group, server));

            return reviewerSeidsOnServer;
        }

        /// <summary>
        /// "me", in any letter case, is taken from the connection's credentials instead of a name
        /// lookup, so that literal name always means the current user.
        /// </summary>
        static SEID GetUserSeidOnServer(string user, string server)
        {
            if (user.Equals(CURRENT_USER_NAME, StringComparison.OrdinalIgnoreCase))
                return GetCurrentUserSeidOnServer(server);

            SEID seid = UserInfo.Get().GetSeidFromNameOnServer(server, user, false);
            if (seid == null)
                throw new CmException("NO_SUCH_USER", user);

            return seid;
        }

        /// <summary>
        /// Same server lookup as for users but with true as the last argument. There is no "me"
        /// shortcut for groups, and an unknown name throws NO_SUCH_GROUP.
        /// </summary>
        static SEID GetGroupSeidOnServer(string group, string server)
        {
            SEID seid = UserInfo.Get().GetSeidFromNameOnServer(server, group, true);
            if (seid == null)
                throw new CmClientException("NO_SUCH_GROUP", group);

            return seid;
        }

        /// <summary>
        /// The current user is the user in the connection's credentials for that server. Missing
        /// credentials, or a null user, throw NO_SUCH_USER with "me".
        /// </summary>
        static SEID GetCurrentUserSeidOnServer(string server)
        {
            Credentials credentials = CmConnection.Get().GetRemoteCreds(server);
            if ((credentials == null) || (credentials.User == null))
                throw new CmException("NO_SUCH_USER", CURRENT_USER_NAME);

            return credentials.User;
        }

        /// <summary>
        /// Empty input defaults to Open. The zero value is rejected even if typed by name or
        /// as "0", because zero means "no change" to callers. Enum.TryParse also accepts numeric
        /// strings, so any non-zero number, even undefined, passes.
        /// </summary>
        static MergeRequestStatus GetMergeRequestStatus(string value)
        {
            if (string.IsNullOrEmpty(value))
                return MergeRequestStatus.Open;

            MergeRequestStatus status;
            if (Enum.TryParse(value, true, out status) && status != MergeRequestStatus.None)
                return status;

            throw new CmClientException(
                "NO_SUCH_MERGE_REQUEST_STATUS",
                value,
                GetAllowedMergeRequestStatusNames());
        }

        /// <summary>
        /// Returns NO_CHANGESET_ID when no changeset is given. A changeset is allowed only with the
        /// Merged status and must exist; for example, "cs:10" with Merged returns that changeset's
        /// id, 10.
        /// </summary>
        static long GetMergeChangesetId(
            MergeRequestStatus mergeRequestStatus,
            string changesetSpecString,
            SpecGenerator specGenerator,
            SpecResolver specResolver,
            Codice.CM.Common.IUnityOrgResolver unityOrgResolver)
        {
            if (string.IsNullOrEmpty(changesetSpecString))
                return NO_CHANGESET_ID;

            if (mergeRequestStatus != MergeRequestStatus.Merged)
                throw new CmClientException("MERGE_REQUEST_MERGE_CHANGESET_REQUIRES_MERGED_STATUS");

            ChangesetSpec csetSpec = GetChangesetSpec(specGenerator, changesetSpecString, unityOrgResolver);
            return GetChangesetInfoFromChangesetSpec(specResolver, csetSpec).ChangesetId;
        }

        /// <summary>
        /// Lists every enum name except None, in enum value order, for the error message.
        /// </summary>
        static string GetAllowedMergeRequestStatusNames()
        {
            List<string> names = new List<string>();
            foreach (MergeRequestStatus status in Enum.GetValues(typeof(MergeRequestStatus)))
            {
                if (status == MergeRequestStatus.None)
                    continue;

                names.Add(Enum.GetName(typeof(MergeRequestStatus), status));
            }
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Accepts either a GUID or a non-negative number. The GUID form is tried first and
        /// resolved through the server. "15" gives 15 directly, while "-3" or "abc" throw
        /// NO_SUCH_CODE_REVIEW.
        /// </summary>
        static long GetCodeReviewId(RepositoryInfo repInfo, string reviewId)
        {
            long codeReviewId;
            Guid reviewGuid;
            if (Guid.TryParse(reviewId, out reviewGuid))
                return GetCodeReviewIdFromGuid(repInfo, reviewGuid);

            if (!long.TryParse(reviewId, out codeReviewId))
            {
                throw new CmClientException("NO_SUCH_CODE_REVIEW", reviewId);
            }

            if (codeReviewId < 0)
                throw new CmClientException("NO_SUCH_CODE_REVIEW", reviewId);

            return codeReviewId;
        }

        /// <summary>
        /// A negative id from the replication handler means the GUID is not known in that
        /// repository.
        /// </summary>
        static long GetCodeReviewIdFromGuid(RepositoryInfo repInfo, Guid reviewGuid)
        {
            long reviewId = CmConnection.Get().GetReplicationHandler(repInfo.Server).GetObjectId(
                repInfo.Id, reviewGuid);
            if (reviewId < 0)
                throw new CmClientException("NO_SUCH_CODE_REVIEW", reviewGuid.ToString());

            return reviewId;
        }

        /// <summary>
        /// The status id is the list index of the case-insensitive match: "reviewed" gives 1,
        /// "REWORK REQUIRED" gives 2 and empty gives 0. Unknown names throw with all three names
        /// listed.
        /// </summary>
        static int GetCodeReviewStatusId(string status)
        {
            if (string.IsNullOrEmpty(status))
                return DEFAULT_STATUS;

            int statusIdx = mAvailableStatuses.FindIndex(x => x.Equals(status, StringComparison.OrdinalIgnoreCase));
            if (statusIdx < 0)
            {
                throw new CmClientException("NO_SUCH_CODE_REVIEW_STATUS",
                    status, string.Join(", ", mAvailableStatuses.ToArray()));
            }

            return statusIdx;
        }

        /// <summary>
        /// Index order defines the numeric status ids used by GetCodeReviewStatusId and
        /// GetCodeReviewStatusName, so reordering entries changes which status each id means.
        /// </summary>
        static readonly List<string> mAvailableStatuses = new List<string>(new string[] {
            "Under review", "Reviewed", "Rework required" });

        /// <summary>
        /// Allowed inline comment types, in the order used for matching and for the error message
        /// list.
        /// </summary>
        static readonly CodeReviewCommentType[] mInlineCommentTypes = new CodeReviewCommentType[] {
            CodeReviewCommentType.Added, CodeReviewCommentType.Deleted, CodeReviewCommentType.Comment };

        /// <summary>
        /// Reviewer or assignee name, compared case-insensitively, that stands for the current
        /// user.
        /// </summary>
        const string CURRENT_USER_NAME = "me";
        /// <summary>
        /// Sentinel values sent for general comments, and for reviews or edits that have no
        /// changeset.
        /// </summary>
        const long NO_REVISION_ID = -1;
        const string NO_LOCATION_SPEC = "-1";
        const long NO_CHANGESET_ID = -1;
    }
}
