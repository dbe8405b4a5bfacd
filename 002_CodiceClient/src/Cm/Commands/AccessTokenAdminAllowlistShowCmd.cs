/*
 * Prints a server's access-token allowlist as a table. Execute accepts no options and reads the
 * optional server argument. It then fetches the allowlist SEIDs and turns them into names through
 * UserInfoRetriever. RenderAccessTokenAllowList receives both the SEIDs and the names derived from
 * them.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Client.BaseCommands;

namespace Codice.Client.Cm.Commands
{
    public sealed class AccessTokenAdminAllowlistShowCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ACCESS_TOKEN_ADMIN_ALLOWLIST_SHOW");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ACCESS_TOKEN_ADMIN_ALLOWLIST_SHOW");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ACCESS_TOKEN_ADMIN_ALLOWLIST_SHOW");
        }
        
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // The empty array passes no option names to CheckCommandOptions.Check.
            if (!CheckCommandOptions.Check(
                    cla,
                    new string[]
                    {
                    },
                    out string errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return 1;   
            }

            string serverName = GetServerNameOrDefault(cla.ReadArgument(), UnityOrgResolver);
            List<SEID> allowlist = CmConnection.Get().GetSecurityHandler(serverName)
                .GetAccessTokenAllowlist();
            List<string> names = UserInfoRetriever.CreateFromServer(serverName)
                .GetNamesFromSEIDs(allowlist);

            // An empty allowlist prints nothing and still counts as success, with exit code 0.
            if (allowlist.Count == 0)
                return 0;
            
            RenderAccessTokenAllowList.AllowListAsTable(allowlist, names);
            
            return 0;
        }
    }
}
