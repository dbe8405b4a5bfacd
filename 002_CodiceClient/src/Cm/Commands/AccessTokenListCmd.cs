/*
 * Lists access tokens on a server. This command lists them for the current user, and the shared
 * static List also serves the admin listall command for all users. List fetches the tokens and
 * resolves each distinct owner SEID to a name only when the output shows owners. It renders a
 * table when no --format is given, or a translated format string otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.BaseCommands;

namespace Codice.Client.Cm.Commands
{
    public sealed class AccessTokenListCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ACCESS_TOKEN_LIST");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ACCESS_TOKEN_LIST");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ACCESS_TOKEN_LIST");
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

            List(
                serverName,
                ListAccessTokensOptions.OnlyCurrentUser,
                cla["--format"],
                cla["--dateformat"] ??
                    ClientConfig.Get().GetClientConfigData().OutputDateFormat,
                notifier);
            
            return 0;
        }

        public static void List(
            string serverName,
            ListAccessTokensOptions options,
            string format,
            string dateFormat,
            ICmdNotifier notifier)
        {
            List<AccessTokenInfo> tokens = CmConnection.Get().GetSecurityHandler(serverName)
                .ListAccessTokens(options);

            // No tokens means no output at all, not even an empty table.
            if (tokens.Count == 0)
                return;

            // de-duplicate 
            List<SEID> owners = tokens
                .Select(t => t.Owner)
                .Distinct()
                .ToList();

            // Using distinct owners keeps the lookup to one name per owner and stops
            // Dictionary.Add from throwing on a repeated key: three tokens owned by two SEIDs give
            // two entries. The dictionary stays empty when a custom format does not need owners.
            var ownerNameDict = new Dictionary<SEID, string>(owners.Count);

            if (format == null || 
                RenderAccessTokenInfo.NeedsToSolveOwner(format))
            {
                List<string> ownerNames = UserInfoRetriever.CreateFromServer(serverName)
                    .GetNamesFromSEIDs(owners);

                // Relies on GetNamesFromSEIDs returning one name per SEID in the order of owners,
                // so owners[i] is keyed to ownerNames[i].
                for (int i = 0; i < owners.Count; i++)
                    ownerNameDict.Add(owners[i], ownerNames[i]);
            }
            
            if (format == null)
            {
                RenderAccessTokenInfo.MultipleAsTable(tokens, ownerNameDict, dateFormat);
                return;
            }
            
            string translatedFormat = RenderAccessTokenInfo.TranslateAccessTokenFormatString(
                format,
                dateFormat);

            RenderAccessTokenInfo.MultipleWithFormatString(
                tokens,
                ownerNameDict,
                translatedFormat,
                notifier);
        }
    }
}
