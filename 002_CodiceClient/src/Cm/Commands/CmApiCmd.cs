/*
 * Hosts the client REST API until a line is read from the console. The port comes from -p or
 * --port and defaults to 9090, and -r or --remote allows remote connections. StartListener
 * initializes BaseCommandsAPI from the optional --clientconf path and starts a RESTListener.
 * WaitForExit blocks on the console, and then the listener is stopped.
 */
using System;

using Codice.Client.Api;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class CmApiCmd : BaseConsoleCmd
    {
        private const int DEFAULT_PORT = 9090;

        protected override string DoGetDescription() { return CmHelpLocalization.GetString("CMD_DESCRIPTION_API"); }
        protected override string DoGetUsage() { return CmHelpLocalization.GetString("CMD_USAGE_API"); }
        protected override string DoGetHelp() { return CmHelpLocalization.GetString("CMD_HELP_API"); }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
            string clientConfFilePath = cla["--clientconf"];
            int port = DEFAULT_PORT;
            // -p takes precedence over --port. A value that is not an integer, or is below 1, such
            // as "abc" or "0", ends the command with 1.
            string portString = cla["-p"] ?? cla["--port"];
            if(portString != null)
            {
                if(!Int32.TryParse(portString, out port) || port < 1)
                {
                    notifier.NotifyError(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ARG_API_PORT_MUST_BE_AN_INTEGER, portString));
                    return 1;
                }
            }

            // The presence of -r or --remote alone enables remote connections; its value is
            // ignored.
            bool areRemoteConnectionsAllowed = (cla["-r"] ?? cla["--remote"]) != null;

            // Any leftover positional argument is a usage error.
            if(cla.ReadArgument() != null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            RESTListener listener = StartListener(clientConfFilePath, port, areRemoteConnectionsAllowed);

            if(listener == null)
                return 1;

            WaitForExit();
            listener.Stop();
            return 0;
        }

        private static RESTListener StartListener(string clientConfFilePath, int port, bool areRemoteConnectionsAllowed)
        {
            // We need the manual call to BaseCommandsAPI.Init because currently we do not have a way to get the clientConfFilePath
            // through the RESTListener.
            BaseCommandsAPI.Init(clientConfFilePath);

            // An initialization that leaves BaseCommandsAPI.Get() null raises
            // TypeInitializationException instead of returning 1.
            if(BaseCommandsAPI.Get() == null)
                throw new TypeInitializationException("BaseCommandsAPI", null);

            RESTListener listener = new RESTListener(areRemoteConnectionsAllowed, port);
            listener.Start();
            return listener;
        }

        /// <summary>
        /// Prints the control message and blocks until a line, or the end of standard input, is
        /// read.
        /// </summary>
        private static void WaitForExit()
        {
            Console.WriteLine(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.API_CONTROL_MESSAGE));
            Console.ReadLine();
        }
    }
}
