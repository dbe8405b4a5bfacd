/*
 * Implements the console command that deletes one or more merge requests, each given by a
 * positional id. It checks the options and requires a non-empty first id. It then resolves the
 * repository once and deletes each id in turn, recording a usage event for each deletion. A failed
 * check returns 1; otherwise it returns 0 once the arguments run out.
 */
#nullable disable

using Codice.Client.Common.EventTracking;
using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class MergeRequestDeleteCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_MERGEREQUEST_DELETE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_MERGEREQUEST_DELETE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_MERGEREQUEST_DELETE");
        }

        public override int Execute(Common.CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            string[] acceptedArgs = new string[]
            {
                "--repository"
            };

            if (!CheckCommandOptions.Check(cla, acceptedArgs,
                out string error))
            {
                cmdNotifier.NotifyError(error);
                return 1;
            }

            string id;
            id = cla.ReadArgument();

            // Only the first id is checked for emptiness; later ids stop the loop only when
            // ReadArgument returns null.
            if (string.IsNullOrEmpty(id))
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string repositoryArg = cla["--repository"];

            IBaseCommands baseCmds = BuildBaseCommands();
            baseCmds.SetNotifier(cmdNotifier);

            // The repository is resolved once here and shared by every deletion in the loop below.
            RepositoryInfo repositoryInfo = string.IsNullOrEmpty(repositoryArg) ?
                GetCurrentRepository() : baseCmds.GetRepositoryInfo(
                    repositoryArg, UnityOrgResolver);

            // For the arguments 12 and 13, review 12 is deleted, then 13, and the next read
            // returns null, which ends the loop.
            while (id != null)
            {
                TrackFeatureUseEvent.For(
                    repositoryInfo.GetRepSpec(),
                    "delete merge request");

                CodeReviewOperations.DeleteCodeReview(
                    cmdNotifier,
                    baseCmds,
                    repositoryInfo,
                    id);

                // The next positional argument is read only after the current deletion call
                // returns.
                id = cla.ReadArgument();
            }

            return 0;
        }
    }
}
