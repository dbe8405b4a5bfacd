/*
 * A console command that lists commands for the categories chosen by flags. GetCommandTypes turns
 * the flags into a CommandType bit set, and Execute passes that set to
 * AvailableCommands.GetAvailableCommands, which prints one section per category. With no flags the
 * result is the Essential list, the same output HelpCmd prints when it gets no arguments.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.Cm
{
    public class ShowCommands : Commands.BaseConsoleCmd
    {
        public ShowCommands(Dictionary<string, CommandWithName> commandlist)
        {
            mCommandlist = commandlist;
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_SHOWCOMMANDS");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_SHOWCOMMANDS");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_SHOWCOMMANDS");
        }

        public override int Execute(CommandLineArguments cla)
        {
            string help = AvailableCommands.GetAvailableCommands(mCommandlist, GetCommandTypes(cla));
            NotifyMessageWrite(help);

            return 0;
        }

        CommandType GetCommandTypes(CommandLineArguments cla)
        {
            // Force commands to show all of them
            if (cla["--all"] != null)
                return CommandType.All;

            // Each flag below adds one bit. For example, --essential --security gives
            // Essential|Security, which prints those two sections followed by the command-types
            // hint.
            CommandType commandTypes = CommandType.None;

            if (cla["--essential"] != null)
                commandTypes |= CommandType.Essential;

            if (cla["--additional"] != null)
                commandTypes |= CommandType.Additional;

            if (cla["--administrative"] != null)
                commandTypes |= CommandType.Administrative;

            if (cla["--security"] != null)
                commandTypes |= CommandType.Security;

            if (cla["--automation"] != null)
                commandTypes |= CommandType.Automation;

            // If no command type is specified we should use CommandType.Essential as default param
            if (commandTypes == CommandType.None)
                return CommandType.Essential;

            // Any flags not checked above have no effect on the result.
            return commandTypes;
        }

        System.Collections.Generic.Dictionary<string, CommandWithName> mCommandlist;
    }
}
