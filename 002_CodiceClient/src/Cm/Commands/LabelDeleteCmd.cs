/*
 * Deletes every label named on the command line from the current repository, one per positional
 * argument, in order. The repository is resolved once before the loop, and each deletion runs
 * before the next argument is read, so labels before a failing one are already deleted. With no
 * label names it prints the usage text and returns 1.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    internal class LabelDeleteCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_LABEL_DELETE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_LABEL_DELETE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_LABEL_DELETE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string strError;
            if (!CheckCommandOptions.Check(cla, null, out strError))
            {
                notifier.NotifyError(strError);
                return 1;
            }

            RepositoryInfo repInfo = GetCurrentRepository();

            string labelName;
            int delCount = 0;

            while ((labelName = cla.ReadArgument()) != null)
            {
                Labeler.DeleteLabel(repInfo, labelName, UnityOrgResolver);
                delCount += 1;
            }

            // delCount only separates "at least one label" from "none"; its exact value is not
            // used.
            if (delCount > 0)
                return 0;

            notifier.NotifyError(GetUsage(cla));
            return 1;
        }
    }
}
