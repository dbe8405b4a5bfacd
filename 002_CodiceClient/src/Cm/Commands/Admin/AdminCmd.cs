/*
 * Dispatches the admin console command. Help text and execution first try to turn the next
 * argument into a subcommand ("readonly" or "hashalgorithm") and hand control to it when one is
 * found. The help methods merge that subcommand's help with this command's localized description,
 * usage and help texts through SubCommandHelpBuilder. With no subcommand, execution requires the
 * --debug option. It then sends the next positional argument as a raw admin command to the chosen
 * server and prints the server's textual reply.
 */
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.Commands;
using SpecificConnection = Codice.Client.Common.CmConnection;

namespace Codice.Client.Cm.Commands.Admin
{
    class AdminCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ADMIN");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ADMIN");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ADMIN");
        }

        public override string GetDescription(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetDescription(
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand), cla, DoGetDescription());
        }

        public override string GetUsage(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetUsage(
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand),
                cla, DoGetDescription(), DoGetUsage());
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetHelp(SubCommandFactory.GetSubCommand(cla,
                this, CreateSubCommand), cla, DoGetDescription(), DoGetUsage(), DoGetHelp());
        }

        public override int Execute(CommandLineArguments cla)
        {
            var notifier = (ICmdNotifier)this;
            // The subcommand is resolved before anything else reads arguments, because
            // CreateSubCommand consumes the keyword once it recognizes it.
            BaseConsoleCmd subCmd = SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand);

            if (subCmd != null)
                return subCmd.Execute(cla);

            // Without --debug, a missing or unrecognized subcommand is a usage error: the usage
            // text is printed and the exit code is 1.
            if (cla["--debug"] == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // The server comes from --server, or from the default that UnityOrgResolver resolves.
            // Because CreateSubCommand left an unrecognized argument in place, the generic command
            // text is still next in line here.
            string result = RunGenericCommand(GetServerNameOrDefault(cla["--server"], UnityOrgResolver),
                cla.ReadArgument());

            notifier.NotifyMessage(result);
            return 0;
        }

        /// <summary>
        /// The method only peeks first, so an unknown argument is not consumed. It returns null for
        /// anything other than the two keywords, and the caller treats null as "no subcommand".
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            var nextArg = cla.PeekArgument();

            switch (nextArg)
            {
                case "readonly":
                    cla.ReadArgument();
                    return new AdminReadonlyCmd();
                case "hashalgorithm":
                    cla.ReadArgument();
                    return new AdminHashAlgorithmCmd();
                default:
                    return null;
            }
        }

        /// <summary>
        /// The command string goes unchanged to the info handler of that server on the shared
        /// connection, and the handler's reply is returned as-is for printing.
        /// </summary>
        static string RunGenericCommand(string server, string command)
        {
            return SpecificConnection.Get().GetInfoHandler(server).ExecuteAdminCommand(command);
        }
    }
}
