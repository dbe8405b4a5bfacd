/*
 * Adds users and groups to a server's access-token allowlist from the console. Execute checks the
 * options, splits the comma-separated --users and --groups values, and resolves every name to a
 * SEID through GetSeidsFromServer before it calls the server. Users are resolved first, then
 * groups. Any unresolved name ends the command with exit code 1 and sends no request. Both lists
 * then go to the server in one AddSeidsToAccessTokenAllowlist call. GetSeidsFromServer is internal
 * static because the remove command reuses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.Client.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    public sealed class AccessTokenAdminAllowlistAddCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ACCESS_TOKEN_ADMIN_ALLOWLIST_ADD");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ACCESS_TOKEN_ADMIN_ALLOWLIST_ADD");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ACCESS_TOKEN_ADMIN_ALLOWLIST_ADD");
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

            // The optional positional argument names the server; GetServerNameOrDefault supplies
            // one when it is absent.
            string serverName = GetServerNameOrDefault(cla.ReadArgument(), UnityOrgResolver);
            // RemoveEmptyEntries drops blanks, so "--users a,,b" yields ["a","b"] and "--users ,"
            // yields an empty list rather than null.
            List<string> users = string.IsNullOrEmpty(cla["--users"]) ? 
                new List<string>(0) : cla["--users"].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            List<string> groups = string.IsNullOrEmpty(cla["--groups"]) ? 
                new List<string>(0) : cla["--groups"].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            // Both options were missing or held only commas, so there is nothing to add; the usage
            // text is reported instead.
            if (users.Count == 0 && groups.Count == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;   
            }

            if (!GetSeidsFromServer(
                users,
                false,
                serverName, 
                out List<SEID> seids,
                out errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return 1;
            }

            if (!GetSeidsFromServer(
                groups,
                true,
                serverName, 
                out List<SEID> groupSeids,
                out errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return 1;
            }
            
            // seids is non-null here because GetSeidsFromServer sets it to null only when it
            // returns false.
            seids.AddRange(groupSeids);
            
            CmConnection.Get().GetSecurityHandler(serverName).AddSeidsToAccessTokenAllowlist(seids);
            
            notifier.NotifyMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Done));
            return 0;
        }

        /// <summary>
        /// Resolves the names in order. The everybody SEID's data or its short name map straight to
        /// SEIDConsts.EVERYBODY_SEID without a server lookup. The first name that resolves to null
        /// stops the loop: seids becomes null, and errorMessage names that entry with the group or
        /// user message chosen by bIsGroup. An empty list gives an empty seids and true. Example:
        /// for ["a","b"] where "b" does not resolve, the method returns false with seids null, and
        /// the SEID already found for "a" is discarded.
        /// </summary>
        internal static bool GetSeidsFromServer(
            List<string> names,
            bool bIsGroup,
            string serverName,
            out List<SEID> seids,
            out string errorMessage)
        {
            seids = new List<SEID>();
            foreach (string user in names)
            {
                if (user.Equals(SEIDConsts.EVERYBODY_SEID.Data) ||
                    user.Equals(SEIDConsts.EVERYBODY_SEID_SHORT_NAME))
                {
                    seids.Add(SEIDConsts.EVERYBODY_SEID);
                    continue;
                }

                SEID seid = UserInfo.Get().GetSeidFromNameOnServer(
                    serverName,
                    user,
                    bIsGroup);

                if (seid != null)
                {
                    seids.Add(seid);
                    continue;
                }

                seids = null;

                errorMessage = bIsGroup ?
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.UnableResolveGroup,
                        user) :
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.UnableResolveUser,
                        user);
                
                return false;
            }

            errorMessage = null;
            return true;
        }
    }
}
