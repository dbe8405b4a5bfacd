/*
 * Base for the command that either sets the caller's status on a changeset's code review or asks
 * reviewers to review it again. Execute validates the options, requires exactly one action flag
 * and reads the changeset argument. It then resolves the repository and records a feature-use
 * event before calling CodeReviewOperations. Re-requests take their reviewers from --all or from
 * --users/--groups, while status updates map the flag through mStatusByOption and take an optional
 * comment. Subclasses supply the two event names.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal abstract class ReviewCmd : BaseReviewCmd
    {
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] supportedOptions = new string[] {
                REVIEWED_OPTION, REWORK_REQUIRED_OPTION, UNDER_REVIEW_OPTION,
                RE_REQUEST_OPTION, ALL_OPTION, "--users", "--groups", "--repository" };

            string errorMsg;
            if (!CheckCommandOptions.Check(cla, supportedOptions, out errorMsg))
            {
                notifier.NotifyError(errorMsg);
                return 1;
            }

            // Passing "--reviewed --under-review" yields two actions and is rejected with the
            // usage text, as is passing no action at all.
            List<string> passedActions = GetPassedActions(cla);

            // --re-request is not a key of mStatusByOption, so the status lookup further down runs
            // only on the other path.
            bool bIsReReview = cla[RE_REQUEST_OPTION] != null;
            if (passedActions.Count != 1 ||
                !AreActionOptionsValid(cla, bIsReReview))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string changesetAsText;
            if (!TryReadArgument(cla, out changesetAsText))
                return 1;

            IBaseCommands baseCommands = BuildBaseCommands(notifier);
            RepositoryInfo repository = GetRepository(cla, baseCommands);

            if (bIsReReview)
            {
                TrackFeatureUseEvent.For(
                    repository.GetRepSpec(),
                    ReRequestFeatureUseEvent);

                CodeReviewOperations.ReRequestReview(
                    notifier,
                    baseCommands,
                    repository,
                    changesetAsText,
                    cla[ALL_OPTION] != null,
                    cla["--users"],
                    cla["--groups"]);
                return 0;
            }

            string commentText;
            // The comment is optional, so the success flag of the read is ignored.
            ReadCommentText.TryFromExplicitSources(cla, out commentText);

            TrackFeatureUseEvent.For(
                repository.GetRepSpec(),
                FeatureUseEvent);

            CodeReviewOperations.UpdateReviewerStatus(
                notifier,
                baseCommands,
                repository,
                changesetAsText,
                mStatusByOption[passedActions[0]],
                commentText);

            return 0;
        }

        /// <summary>
        /// Event recorded for re-requests, while status updates record FeatureUseEvent.
        /// </summary>
        protected abstract string ReRequestFeatureUseEvent { get; }

        static List<string> GetPassedActions(CommandLineArguments cla)
        {
            List<string> result = new List<string>();
            // Status flags are checked in the map's key order and --re-request is appended last,
            // so the count covers all four actions.
            foreach (string activeAction in mStatusByOption.Keys)
            {
                if (cla[activeAction] != null)
                    result.Add(activeAction);
            }

            if (cla[RE_REQUEST_OPTION] != null)
                result.Add(RE_REQUEST_OPTION);

            return result;
        }

        static bool AreActionOptionsValid(CommandLineArguments cla, bool bReRequest)
        {
            bool hasAllOption = cla[ALL_OPTION] != null;
            bool hasReviewersOption =
                cla["--users"] != null ||
                cla["--groups"] != null;

            // A re-request accepts no comment and needs exactly one of --all or a reviewer list:
            // --all together with --users fails, a bare --re-request fails, and --groups alone
            // passes.
            if (bReRequest)
                return !HasCommentOption(cla) &&
                    hasAllOption != hasReviewersOption;

            // Status changes reject --all, --users and --groups.
            return !hasAllOption && !hasReviewersOption;
        }

        static bool HasCommentOption(CommandLineArguments cla)
        {
            // A comment counts as present when GetComment returns non-empty text or when either
            // spelling of the comments-file option is given.
            return !string.IsNullOrEmpty(cla.GetComment()) ||
                cla["-commentsfile"] != null ||
                cla["--commentsfile"] != null;
        }

        const string REVIEWED_OPTION = "--reviewed";
        const string REWORK_REQUIRED_OPTION = "--rework-required";
        const string UNDER_REVIEW_OPTION = "--under-review";
        const string RE_REQUEST_OPTION = "--re-request";
        const string ALL_OPTION = "--all";

        /// <summary>
        /// Maps each status flag to the review status it sets.
        /// </summary>
        static readonly Dictionary<string, CodeReviewStatus> mStatusByOption =
            new Dictionary<string, CodeReviewStatus>
            {
                { REVIEWED_OPTION, CodeReviewStatus.Reviewed },
                { REWORK_REQUIRED_OPTION, CodeReviewStatus.ReworkRequired },
                { UNDER_REVIEW_OPTION, CodeReviewStatus.UnderReview }
            };
    }
}
