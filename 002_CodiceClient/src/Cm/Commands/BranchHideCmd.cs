/*
 * Hides one or more branches. After option checking, every remaining argument is collected as a
 * spec string, and all of them go to BranchCmdImpl in a single call against the current
 * repository.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class BranchHideCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_BRANCH_HIDE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_BRANCH_HIDE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_BRANCH_HIDE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            // No option is listed as valid for this subcommand.
            string[] validOptions = {};
            string errorMessage;

            if (!CheckCommandOptions.Check(cla, validOptions, out errorMessage))
            {
                cmdNotifier.NotifyError(errorMessage);
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            BranchCmdImpl impl = new BranchCmdImpl(cmdNotifier);

            List<string> specs = new List<string>();
            string specText;
            while ((specText = cla.ReadArgument()) != null)
                specs.Add(specText);

            // Counts the arguments the loop read; zero means no spec was given.
            if (cla.ArgumentReadCount() == 0)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            impl.HideBranches(GetCurrentRepository(), specs, UnityOrgResolver);
            return 0;
        }
    }
}
