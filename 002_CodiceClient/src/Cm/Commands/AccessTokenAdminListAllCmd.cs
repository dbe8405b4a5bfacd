/*
 * Lists the access tokens of all users on a server. After the option check it reads the optional
 * server argument. It then delegates to AccessTokenListCmd.List with
 * ListAccessTokensOptions.AllUsers, the same rendering path that the user-level list command uses
 * with OnlyCurrentUser.
 */
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.BaseCommands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    public sealed class AccessTokenAdminListAllCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ACCESS_TOKEN_ADMIN_LISTALL");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ACCESS_TOKEN_ADMIN_LISTALL");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ACCESS_TOKEN_ADMIN_LISTALL");
        }
        
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
            
            if (!CheckCommandOptions.Check(
                    cla,
                    new string[]
                    {
                        "--format",
                        "--dateformat"
                    },
                    out string errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return 1;   
            }

            string serverName = GetServerNameOrDefault(cla.ReadArgument(), UnityOrgResolver);

            // A missing --dateformat falls back to the client config's OutputDateFormat. --format
            // stays null when absent, and List renders null as a table.
            AccessTokenListCmd.List(
                serverName,
                ListAccessTokensOptions.AllUsers,
                cla["--format"],
                cla["--dateformat"] ?? 
                    ClientConfig.Get().GetClientConfigData().OutputDateFormat,
                notifier);

            return 0;
        }
    }
}
