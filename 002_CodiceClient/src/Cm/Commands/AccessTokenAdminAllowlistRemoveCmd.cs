/*
 * Removes users and groups from a server's access-token allowlist, following the same steps as the
 * add command. Options are checked, and --users and --groups are split on commas with empty
 * entries dropped. Every name is resolved through
 * AccessTokenAdminAllowlistAddCmd.GetSeidsFromServer, users before groups. An unresolved name ends
 * the command with exit code 1 before the server is called, so no removal request is sent.
 * Otherwise a single RemoveSeidsFromAccessTokenAllowlist call receives the combined list.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.BaseCommands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    public sealed class AccessTokenAdminAllowlistRemoveCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ACCESS_TOKEN_ADMIN_ALLOWLIST_REMOVE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ACCESS_TOKEN_ADMIN_ALLOWLIST_REMOVE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ACCESS_TOKEN_ADMIN_ALLOWLIST_REMOVE");
        }
        
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
            
            if (!CheckCommandOptions.Check(
                    cla,
                    new string[]
                    {
                        "--users",
                        "--groups"
                    },
                    out string errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return 1;   
            }

            string serverName = GetServerNameOrDefault(cla.ReadArgument(), UnityOrgResolver);
            // "--groups ,x," yields ["x"]; a missing or empty option yields an empty list instead
            // of null, so the Count checks below are safe.
            List<string> users = string.IsNullOrEmpty(cla["--users"]) ? 
                new List<string>(0) : cla["--users"].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            List<string> groups = string.IsNullOrEmpty(cla["--groups"]) ? 
                new List<string>(0) : cla["--groups"].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            // With no names at all there is nothing to remove, so the usage text is reported and
            // exit code 1 returned.
            if (users.Count == 0 && groups.Count == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;   
            }

            if (!AccessTokenAdminAllowlistAddCmd.GetSeidsFromServer(
                users,
                false,
                serverName, 
                out List<SEID> seids,
                out errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return 1;
            }

            if (!AccessTokenAdminAllowlistAddCmd.GetSeidsFromServer(
                groups,
                true,
                serverName, 
                out List<SEID> groupSeids,
                out errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return 1;
            }
            
            // Both lists are non-null here, because a failed lookup has already returned.
            seids.AddRange(groupSeids);
            
            CmConnection.Get().GetSecurityHandler(serverName)
                .RemoveSeidsFromAccessTokenAllowlist(seids);
            
            notifier.NotifyMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Done));
            return 0;
        }
    }
}
