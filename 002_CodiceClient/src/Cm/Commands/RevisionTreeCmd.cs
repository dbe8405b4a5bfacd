/*
 * Console command whose texts come from the revision-tree help keys. Running it ignores every
 * argument, prints that the revision tree is no longer available and returns exit code 0.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class RevisionTreeCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription() { return CmHelpLocalization.GetString("CMD_DESCRIPTION_REVISION_TREE"); }
        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_REVISION_TREE");
        }
        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_REVISION_TREE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            NotifyMessage("The revision tree is not available anymore.");
            return 0;
        }
    }
}
