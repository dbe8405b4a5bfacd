/*
 * Prints the password value of one access token. Execute accepts no options and requires a token
 * id that GuidNet35.TryParse accepts. It reads the optional server name after the id. It then asks
 * the server's security handler to reveal the token and writes the token's Password field as the
 * output message.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    public sealed class AccessTokenRevealCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ACCESS_TOKEN_REVEAL");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ACCESS_TOKEN_REVEAL");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ACCESS_TOKEN_REVEAL");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
            
            if (!CheckCommandOptions.Check(
                    cla,
                    null,
                    out string errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return 1;   
            }

            string strId = cla.ReadArgument();
            
            // A missing id and a malformed id both lead to the usage text and exit code 1.
            if (string.IsNullOrEmpty(strId))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Guid.Empty is only a starting value, which TryParse overwrites.
            Guid id = Guid.Empty;

            if (!GuidNet35.TryParse(strId, out id))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string serverName = GetServerNameOrDefault(cla.ReadArgument(), UnityOrgResolver);
            
            SEID token = CmConnection.Get()
                .GetSecurityHandler(serverName)
                .RevealAccessToken(id);
            
            notifier.NotifyMessage(token.Password);
            return 0;
        }
    }
}
