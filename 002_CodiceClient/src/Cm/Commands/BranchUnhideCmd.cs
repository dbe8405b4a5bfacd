/*
 * Unhides one or more branches. Every positional argument is collected as a branch spec and
 * passed, as one list, to BranchCmdImpl together with the current repository.
 */
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Threading;

using Codice.Client.BaseCommands;

namespace Codice.Client.Cm.Commands
{
    class BranchUnhideCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_BRANCH_UNHIDE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_BRANCH_UNHIDE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_BRANCH_UNHIDE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // The list of allowed option names is empty, and that list is what gets passed to the
            // option check.
            string[] optionNames = new string[0];

            string good;
            if (!CheckCommandOptions.Check(cla, optionNames, out good))
            {
                notifier.NotifyError(good);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            BranchCmdImpl branchCmd = new BranchCmdImpl(notifier);

            System.Collections.Generic.List<string> argumentPathsList = new System.Collections.Generic.List<string>();
            string currentArgumentPath;
            // The loop reads until ReadArgument returns null, collecting every branch given.
            while ((currentArgumentPath = cla.ReadArgument()) != null)
            {
                argumentPathsList.Add(currentArgumentPath);
            }
            // At least one branch is required. Otherwise the usage text is printed and the exit
            // code is 1.
            if (cla.ArgumentReadCount() == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            branchCmd.UnhideBranches(GetCurrentRepository(), argumentPathsList, UnityOrgResolver);
            return 0;
        }
    }
}
