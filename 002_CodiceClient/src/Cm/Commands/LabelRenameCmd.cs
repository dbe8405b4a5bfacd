/*
 * Renames a label in the current repository from two positional arguments, old name then new name.
 * Both must be non-empty or the usage text is printed and 1 returned; any further arguments are
 * not read.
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
    internal class LabelRenameCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_LABEL_RENAME");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_LABEL_RENAME");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_LABEL_RENAME");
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

            string oldLabel = cla.ReadArgument();
            string newLabel = cla.ReadArgument();

            if (string.IsNullOrEmpty(oldLabel) || string.IsNullOrEmpty(newLabel))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // The exit code is whatever Labeler.RenameLabel returns, not a fixed 0.
            return Labeler.RenameLabel(
                GetCurrentRepository(), oldLabel, newLabel, UnityOrgResolver);
        }
    }
}
