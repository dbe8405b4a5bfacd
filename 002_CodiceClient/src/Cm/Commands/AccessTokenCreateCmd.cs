/*
 * Creates an access token on a server and prints it. Execute reads three positional arguments in
 * order. The first is a description, which is trimmed and must not be empty. The second is a
 * lifetime, which UnixSuffixTimeSpan.TryParse must accept. The third is an optional server name.
 * CreateAccessToken asks the server's security handler for the token and, on
 * MethodVersionNotSupportedException, retries without a lifetime and reports an error. The owner's
 * name is looked up only when the output needs it. The token is then printed as a table or through
 * a translated --format string.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace Codice.Client.Cm.Commands
{
    public sealed class AccessTokenCreateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ACCESS_TOKEN_CREATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ACCESS_TOKEN_CREATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ACCESS_TOKEN_CREATE");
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

            string description = cla.ReadArgument();

            // A description of only whitespace trims to empty and is rejected like a missing one.
            if (description != null)
                description = description.Trim();

            if (string.IsNullOrEmpty(description))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string strLifetime = cla.ReadArgument();

            if (string.IsNullOrEmpty(strLifetime))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            TimeSpan lifetime = new TimeSpan();

            // A lifetime the parser rejects ends the command with the usage text and exit code 1
            // before any server is contacted.
            if (!UnixSuffixTimeSpan.TryParse(strLifetime, out lifetime))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string serverName = GetServerNameOrDefault(cla.ReadArgument(), UnityOrgResolver);

            AccessTokenInfo token = CreateAccessToken(
                serverName,
                description,
                lifetime,
                notifier);

            string dateFormat = cla.ContainsOption("--dateformat") ?
                cla["--dateformat"] : 
                ClientConfig.Get().GetClientConfigData().OutputDateFormat;
            
            // ownerName stays empty when a custom format does not need the owner, and no name
            // lookup is made.
            string ownerName = string.Empty;

            string outputFormat = cla["--format"];
            
            if (outputFormat == null || 
                RenderAccessTokenInfo.NeedsToSolveOwner(outputFormat))
            {
                // If the owner SEID cannot be turned into a name, its raw Data is shown instead.
                if (!UserInfo.Get().TryGetNameFromSeidOnServer(
                        serverName, token.Owner, out ownerName))
                {
                    ownerName = token.Owner.Data;
                }
            }
            
            if (outputFormat == null)
            {
                RenderAccessTokenInfo.SingleAsTable(
                    token,
                    ownerName,
                    dateFormat);
                return 0;
            }

            // The date format is folded into the translated format string, so
            // SingleWithFormatString gets no separate date format.
            string translatedFormat = RenderAccessTokenInfo.TranslateAccessTokenFormatString(
                outputFormat,
                dateFormat);

            RenderAccessTokenInfo.SingleWithFormatString(
                token,
                ownerName,
                translatedFormat,
                notifier);
            
            return 0;
        }

        /// <summary>
        /// The fallback token is created with a null lifetime. The error names the server through
        /// ResolveServer.ToDisplayString, but the token is still returned, so Execute prints it and
        /// exits with 0. Any other exception from the first call reaches the caller.
        /// </summary>
        static AccessTokenInfo CreateAccessToken(
            string serverName,
            string description,
            TimeSpan lifetime,
            ICmdNotifier notifier)
        {
            try
            {
                return CmConnection.Get().GetSecurityHandler(serverName)
                    .CreateAccessToken(description, lifetime);
            }
            catch (MethodVersionNotSupportedException)
            {
                // Server might not implement TS creation, retry creating a token without TS
                AccessTokenInfo noLifetimeToken = CmConnection.Get()
                    .GetSecurityHandler(serverName).CreateAccessToken(
                        description, null);
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.TokenLifetimeNotSupported,
                        ResolveServer.ToDisplayString(serverName)));
                return noLifetimeToken;
            }
        }
    }
}
