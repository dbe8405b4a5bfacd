/*
 * Implements the codereview console command, with help text and execution handed to a comment,
 * reviewer or review subcommand when the first argument names one. Otherwise Execute runs the
 * flag-based form that creates, edits or deletes reviews. It checks which option combinations are
 * allowed and resolves the repository from --repository or the current workspace. It then reads
 * the positional arguments: a target spec and file path for create, or review ids for edit and
 * delete. Feature-use events are tracked after creation and before each edit or deletion.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Common.Update.Partial;
using Codice.LogWrapper;

namespace Codice.Client.Cm.Commands
{
    internal class CodeReviewCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CODEREVIEW");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CODEREVIEW");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CODEREVIEW");
        }

        /// <summary>
        /// Each help getter resolves the subcommand through the same factory as Execute and passes
        /// it to SubCommandHelpBuilder, together with this command's own localized texts.
        /// </summary>
        public override string GetDescription(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetDescription(
                    SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand),
                    cla,
                    DoGetDescription());
        }

        public override string GetUsage(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetUsage(
                    SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand),
                    cla,
                    DoGetDescription(),
                    DoGetUsage());
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetHelp(
                    SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand),
                    cla,
                    DoGetDescription(),
                    DoGetUsage(),
                    DoGetHelp());
        }

        public override int Execute(CommandLineArguments cla)
        {
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand);

            // CreateSubCommand consumes the first argument only when it names a subcommand, so the
            // flag-based path below still sees every positional argument.
            if (subCommand != null)
                return subCommand.Execute(cla);

            // This ensures backwards compatibility.
            // Example: cm codereview --status="2"
            ICmdNotifier notifier = this;
            // Whitelist of options for the flag-based form; any other option makes
            // CheckCommandOptions fail, and its message is reported with exit code 1.
            string[] validArguments = {
                "-e",
                "-d",
                "--status",
                "--codereviewstatus",
                "--users",
                "--groups",
                "--assignee",
                "--title",
                "--format",
                "--repository"
            };

            string message;
            if (!CheckCommandOptions.Check(cla, validArguments, out message))
            {
                notifier.NotifyError(message);
                return 1;
            }

            string repository = cla["--repository"];

            // -e and -d are mutually exclusive; this combination throws instead of returning 1
            // like the other usage errors.
            bool edit = cla["-e"] != null;
            bool delete = cla["-d"] != null;
            if (edit && delete)
                throw new CmClientException("CANT_EDIT_AND_DELETE_REVIEW");

            // When both spellings are given, --status wins over --codereviewstatus.
            string codeReviewStatus = cla["--status"] ?? cla["--codereviewstatus"];
            string reviewersToAssignString = cla["--assignee"];
            string title = cla["--title"];

            // Neither -e nor -d means create.
            bool create = !edit && !delete;

            // --title is only valid with -e and must not be blank; for example, --title="  " with
            // -e is rejected, and so is --title="x" without -e.
            if (title != null && (!edit || title.Trim().Length == 0))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Delete takes no status or assignee.
            if (delete && (codeReviewStatus != null || reviewersToAssignString != null))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // --users and --groups are only valid when creating, and not together with --assignee.
            if ((cla["--users"] != null ||
                 cla["--groups"] != null) &&
                (!create || reviewersToAssignString != null))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // baseCommands is passed to edit and delete, and is used here for the explicit
            // repository lookup; the create call does not receive it.
            IBaseCommands baseCommands = BuildBaseCommands();
            baseCommands.SetNotifier(notifier);

            // A missing or empty --repository falls back to the current repository.
            RepositoryInfo repInfo = string.IsNullOrEmpty(repository) ?
                GetCurrentRepository() : baseCommands.GetRepositoryInfo(
                    repository,
                    UnityOrgResolver);

            if (create)
            {
                string targetSpec = cla.ReadArgument();
                string filePath = cla.ReadArgument();

                // Both positional arguments are read before the count is checked, so the create
                // form is rejected unless ArgumentReadCount reports exactly two.
                if (cla.ArgumentReadCount() != 2)
                {
                    notifier.NotifyError(GetUsage(cla));
                    return 1;
                }

                bool isGuidUsed;
                // The format is resolved before creation so isGuidUsed can be passed to
                // CreateCodeReview; the output then fills {0} with the review id and {1} with its
                // GUID.
                string format = CodeReviewFormatter.GetInfoFormatString(cla["--format"], out isGuidUsed);

                ReviewInfo reviewInfo = CodeReviewOperations.CreateCodeReview(
                    notifier,
                    repInfo,
                    targetSpec,
                    filePath,
                    codeReviewStatus,
                    null,
                    cla["--users"],
                    cla["--groups"],
                    reviewersToAssignString,
                    null,
                    isGuidUsed,
                    UnityOrgResolver);

                // Tracking happens after creation because the event name depends on the created
                // review's target.
                TrackFeatureUseEvent.For(
                    repInfo.GetRepSpec(),
                    GetCreateCodeReviewFeatureUseEvent(reviewInfo));

                notifier.NotifyMessage(string.Format(
                    format,
                    reviewInfo.Id,
                    reviewInfo.GUID));

                return 0;
            }

            string codeReviewId = cla.ReadArgument();

            // Edit and delete must start with exactly one id; delete may read more ids in its loop
            // below.
            if (cla.ArgumentReadCount() != 1)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            if (edit)
            {
                TrackFeatureUseEvent.For(
                    repInfo.GetRepSpec(),
                    "edit code review");

                CodeReviewOperations.EditCodeReview(
                    notifier,
                    baseCommands,
                    repInfo,
                    codeReviewId,
                    title,
                    codeReviewStatus,
                    reviewersToAssignString,
                    null,
                    null,
                    null,
                    UnityOrgResolver);

                return 0;
            }

            // Deletes the first id, then keeps reading positional arguments until ReadArgument
            // returns null, tracking one event per deletion; for example, "-d 12 13" deletes 12
            // and then 13.
            while (codeReviewId != null)
            {
                TrackFeatureUseEvent.For(
                    repInfo.GetRepSpec(),
                    "delete code review");

                CodeReviewOperations.DeleteCodeReview(
                    notifier,
                    baseCommands,
                    repInfo,
                    codeReviewId);

                codeReviewId = cla.ReadArgument();
            }

            return 0;
        }

        /// <summary>
        /// Only peeks first, and consumes the word only on a match, so an unknown word returns null
        /// and stays available as a positional argument.
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(
            CommandLineArguments cla)
        {
            string peekSubCommand = cla.PeekArgument();
            switch (peekSubCommand)
            {
                case "comment":
                    cla.ReadArgument();
                    return new CodeReviewCommentCmd();
                case "reviewer":
                    cla.ReadArgument();
                    return new CodeReviewReviewerCmd();
                case "review":
                    cla.ReadArgument();
                    return new CodeReviewReviewCmd();
            }

            return null;
        }

        /// <summary>
        /// A branch target is checked first; any other target with a negative TargetId counts as a
        /// shelve, and a non-negative one as a changeset.
        /// </summary>
        static string GetCreateCodeReviewFeatureUseEvent(ReviewInfo reviewInfo)
        {
            if (reviewInfo.TargetType == ObjectType.Branch)
                return "create code review for branch";

            if (reviewInfo.TargetId < 0)
                return "create code review for shelve";

            return "create code review for changeset";
        }
    }
}
