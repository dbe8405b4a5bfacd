/*
 * Implements the console command that edits an existing merge request named by a positional id.
 * The title, destination, status and merge changeset come from options, and any option left out is
 * passed to EditCodeReview as null. The command checks the options, resolves the repository,
 * records a usage event and performs the edit. It returns 1 when a check fails and 0 otherwise.
 */
#nullable disable
using System;

using Codice.Client.Common.EventTracking;
using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class MergeRequestEditCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_MERGEREQUEST_EDIT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_MERGEREQUEST_EDIT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_MERGEREQUEST_EDIT");
        }

        public override int Execute(Common.CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            string[] acceptedArgs = new string[]
            {
                "--title",
                "--destination",
                "--mergerequeststatus",
                "--mergechangeset",
                "--repository"
            };

            if (!CheckCommandOptions.Check(cla, acceptedArgs, out string error))
            {
                cmdNotifier.NotifyError(error);
                return 1;
            }

            string id = cla.ReadArgument();
            string title = cla["--title"];

            // An id is required and --title is optional, but a given title must hold a
            // non-whitespace character. So --title "  " is rejected with the usage text, while an
            // absent title (null) passes.
            if (string.IsNullOrEmpty(id) ||
                (title != null && title.Trim().Length == 0))
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            IBaseCommands baseCmds = BuildBaseCommands();
            baseCmds.SetNotifier(cmdNotifier);

            string repositoryArg = cla["--repository"];

            // An absent or empty --repository falls back to GetCurrentRepository; otherwise the
            // spec is resolved through baseCmds after its notifier is set.
            RepositoryInfo repositoryInfo = string.IsNullOrEmpty(repositoryArg) ?
                GetCurrentRepository() : baseCmds.GetRepositoryInfo(
                    repositoryArg, UnityOrgResolver);

            TrackFeatureUseEvent.For(
                repositoryInfo.GetRepSpec(),
                "edit merge request");

            // The two null arguments fill parameters that no option of this command supplies;
            // status, merge changeset and destination are forwarded as read.
            CodeReviewOperations.EditCodeReview(
                cmdNotifier,
                baseCmds,
                repositoryInfo,
                id,
                title,
                null,
                null,
                cla["--mergerequeststatus"],
                cla["--mergechangeset"],
                cla["--destination"],
                UnityOrgResolver);

            return 0;
        }
    }
}
