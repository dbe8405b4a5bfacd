/*
 * Revokes one access token, identified by a GUID, on a server. Execute checks the options, reads
 * the token GUID from the first positional argument and an optional server from the second, and
 * then asks the security handler for that server's connection to revoke the token.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    public sealed class AccessTokenRevokeCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_ACCESS_TOKEN_REVOKE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_ACCESS_TOKEN_REVOKE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_ACCESS_TOKEN_REVOKE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
            string error;

            // The null option list is passed to the shared checker, which reports any problem
            // through the error text and makes the command fail.
            if (!CheckCommandOptions.Check(cla, null, out error))
            {
                notifier.NotifyError(error);
                return ExitCode.CommandFailed;
            }

            // A missing argument or one that is not a valid GUID is a usage error, so the usage
            // text is printed and WrongUsage is returned rather than CommandFailed.
            string strGuid = cla.ReadArgument();
            if (string.IsNullOrEmpty(strGuid)
                || !GuidNet35.TryParse(strGuid, out Guid tokenId))
            {
                notifier.NotifyError(GetUsage(cla));
                return ExitCode.WrongUsage;
            }

            // The second positional argument, which may be absent, goes through
            // GetServerNameOrDefault together with the org resolver to produce the target server.
            string server =
                GetServerNameOrDefault(cla.ReadArgument(), UnityOrgResolver);

            // No exception is caught here, so a failure to revoke propagates out of Execute
            // instead of becoming an exit code.
            CmConnection.Get().GetSecurityHandler(server).
                RevokeAccessToken(tokenId);

            return ExitCode.Success;
        }
    }
}
