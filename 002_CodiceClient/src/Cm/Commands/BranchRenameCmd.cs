/*
 * Renames a branch. The command takes the branch path and a new plain name, checks both, and
 * passes them to BranchCmdImpl together with the current workspace and repository.
 */
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Threading;
using Codice.Client.BaseCommands;

namespace Codice.Client.Cm.Commands
{
    class BranchRenameCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_BRANCH_RENAME");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_BRANCH_RENAME");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_BRANCH_RENAME");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string good;
            if (!CheckCommandOptions.Check(cla, null, out good))
            {
                notifier.NotifyError(good);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string sBranchPath = cla.ReadArgument();
            string sNewName = cla.ReadArgument();

            // Two positional arguments are required. This count check comes before sNewName is
            // used, because a missing argument may leave it null.
            if (cla.ArgumentReadCount() < 2)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // The new name must be a bare name. A value that starts with the "br:" spec prefix is
            // rejected with exit code 1.
            if (sNewName.StartsWith("br:"))
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ErrorCanOnlyRenameBranchByName));
                return 1;
            }

            BranchCmdImpl branchCmd = new BranchCmdImpl(notifier);

            branchCmd.RenameBranch(GetCurrentWorkspace(false),
                GetCurrentRepository(),
                sBranchPath,
                sNewName,
                UnityOrgResolver);

            return 0;
        }
    }
}
