/*
 * Prints either the list of essential commands or the help for one named command. The command map
 * passed to the constructor is used both for the listing and for the lookup.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.Cm
{
    public class HelpCmd : Commands.BaseConsoleCmd
    {
        public HelpCmd(Dictionary<string, CommandWithName> commandlist)
        {
            mCommandlist = commandlist;
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_HELP");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_HELP");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_HELP");
        }

        public override int Execute(CommandLineArguments cla)
        {
            string command = cla.ReadArgument();

            // The count is checked after the read, so a count of zero means no command name was
            // supplied. In that case the Essential list is printed, the same output ShowCommands
            // gives without flags.
            if (cla.ArgumentReadCount() < 1)
            {
                string help = AvailableCommands.GetAvailableCommands(mCommandlist, CommandType.Essential);
                NotifyMessageWrite(help);
                return 0;
            }

            CommandWithName commandWithName;
            // The lookup uses the dictionary's own key comparison. An unknown name prints a
            // localized error and returns exit code 1.
            if (!mCommandlist.TryGetValue(command, out commandWithName))
            {
                NotifyError(string.Format(CmLocalization.GetString(
                    CmLocalization.Name.MsgCommandnotfound), command));
                return 1;
            }

            ICommand commandObject = commandWithName.Command;
            // The same arguments object is passed on to GetHelp after the command name has been
            // read from it.
            NotifyMessage(commandObject.GetHelp(cla));

            return 0;
        }

        Dictionary<string, CommandWithName> mCommandlist;
    }
}
