/*
 * Checks whether a server answers. The server is the one given as an optional argument, or the
 * configured workspace server otherwise. A message reports success or failure unless --silent is
 * given. The exit code is 0 when the repository handler's connection check succeeds and 1 when it
 * fails, in both modes.
 */
using Codice.Client.Commands;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class CheckConnectionCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CHECKCONNECTION");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CHECKCONNECTION");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CHECKCONNECTION");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            // --silent is the only option this command accepts beyond the common ones.
            string[] extraCommonOptions = new string[]
            {
                "--silent"
            };

            if (!CheckCommandOptions.Check(cla, extraCommonOptions, out string options))
            {
                cmdNotifier.NotifyError(options);
                return 1;
            }

            // More than one argument counted by ArgumentReadCount is rejected with the usage text.
            if (cla.ArgumentReadCount() > 1)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Only the option's presence matters; the indexer returning non-null is enough to turn
            // messages off.
            bool isSilent = cla["--silent"] != null;

            string wkServer = ResolveServer.FromUserInput(
                cla.ReadArgument(), UnityOrgResolver);

            // When no argument was given or it did not resolve to a server, the workspace server
            // from the client config is used.
            wkServer = wkServer != null ?
                wkServer : ClientConfig.Get().GetWorkspaceServer();

            if (CmConnection.Get().GetRepositoryHandler(wkServer).CheckConnection())
            {
                if (!isSilent)
                    cmdNotifier.NotifyMessage(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ConnectionSuccessful));

                return 0;
            }

            // In silent mode a failure prints nothing, so callers must rely on the exit code of 1.
            if (!isSilent)
                NotifyError(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ConnectionFailed));

            return 1;
        }
    }
}
