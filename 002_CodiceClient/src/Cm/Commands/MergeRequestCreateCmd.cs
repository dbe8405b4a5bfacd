/*
 * Implements the console command that creates a merge request. It checks the options, reads a
 * title and a description as the first two positional arguments and requires a destination. It
 * then resolves the repository, records a usage event and creates the review through
 * CodeReviewOperations. The new review's id and GUID are printed with a format string chosen from
 * the --format option. A failed check reports the checker's error or the usage text and returns 1;
 * success returns 0.
 */
#nullable disable

using Codice.Client.Common.EventTracking;
using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class MergeRequestCreateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_MERGEREQUEST_CREATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_MERGEREQUEST_CREATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_MERGEREQUEST_CREATE");
        }

        public override int Execute(Common.CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            string[] acceptedArgs = new string[]
            {
                "--destination",
                "--mergerequeststatus",
                "--users",
                "--groups",
                "--format",
                "--repository"
            };

            // When the option check fails, its error text is reported and the command exits with 1
            // before any positional argument is consumed.
            if (!CheckCommandOptions.Check(cla, acceptedArgs,
                out string error))
            {
                cmdNotifier.NotifyError(error);
                return 1;
            }

            // Only null, meaning the argument is missing, is rejected below, so an empty title or
            // description passes this check.
            string title = cla.ReadArgument();
            string description = cla.ReadArgument();

            if (title == null || description == null)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Destination is required even though it is given as an option, and a missing one
            // reports the usage text.
            string destination = cla["--destination"];

            if (destination == null)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            bool needsAdvanced;
            // needsAdvanced is set by the format parsing and forwarded to CreateCodeReview
            // together with the review data.
            string format = CodeReviewFormatter.GetInfoFormatString(
                cla["--format"], out needsAdvanced);

            IBaseCommands baseCmds = BuildBaseCommands();
            baseCmds.SetNotifier(cmdNotifier);

            string repositoryArg = cla["--repository"];

            // An absent or empty --repository falls back to GetCurrentRepository; otherwise the
            // spec is resolved through baseCmds, whose notifier is already set.
            RepositoryInfo repositoryInfo = string.IsNullOrEmpty(repositoryArg) ?
                GetCurrentRepository() : baseCmds.GetRepositoryInfo(
                    repositoryArg, UnityOrgResolver);

            TrackFeatureUseEvent.For(
                repositoryInfo.GetRepSpec(),
                "create merge request");

            // Status, users and groups are forwarded exactly as read, so any that were left out
            // arrive as null.
            ReviewInfo reviewInfo = CodeReviewOperations.CreateCodeReview(
                cmdNotifier,
                repositoryInfo,
                title,
                description,
                null,
                cla["--mergerequeststatus"],
                cla["--users"],
                cla["--groups"],
                null,
                destination,
                needsAdvanced,
                UnityOrgResolver);

            // The id fills format argument 0 and the GUID fills format argument 1.
            cmdNotifier.NotifyMessage(
                string.Format(
                    format,
                    reviewInfo.Id,
                    reviewInfo.GUID));

            return 0;
        }
    }
}
