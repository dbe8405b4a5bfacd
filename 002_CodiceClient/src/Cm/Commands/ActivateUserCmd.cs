/*
 * Activates each user named on the command line on a single server, taken from --server or
 * resolved by default. Each name is handled on its own: a user who cannot be found or activated is
 * reported and makes the exit code CommandFailed, but the remaining names are still processed.
 * Giving no names at all is a usage error.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class ActivateUserCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ACTIVATEUSER");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ACTIVATEUSER");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ACTIVATEUSER");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] Options = new string[] {
                "--server"
            };

            string error;
            if (!CheckCommandOptions.Check(cla, Options, out error))
            {
                notifier.NotifyError(error);
                return ExitCode.CommandFailed;
            }

            string server = GetServerNameOrDefault(
                cla["--server"], UnityOrgResolver);

            // Stays Success only if every named user is activated.
            int retVal = ExitCode.Success;

            string userNameArg;
            while ((userNameArg = cla.ReadArgument()) != null)
            {
                if (!ActivateUser(notifier, userNameArg, server))
                    retVal = ExitCode.CommandFailed;
            }

            // A nonzero read count means at least one user name was given, so the combined result
            // is returned; otherwise the usage text is shown.
            if (cla.ArgumentReadCount() > 0)
                return retVal;

            notifier.NotifyError(GetUsage(cla));
            return ExitCode.CommandFailed;
        }

        /// <summary>
        /// Returns false after reporting the error itself, whether the name is unknown or the
        /// server call throws, so the caller only has to track the exit code.
        /// </summary>
        static bool ActivateUser(
            ICmdNotifier notifier,
            string userName,
            string server)
        {
            try
            {
                // The name is resolved on the server that activates the user.
                SEID userSEID = UserInfo.Get().GetSeidFromNameOnServer(
                    server, userName, false);

                // A null SEID means the name was not found on that server, which is reported as an
                // error without throwing.
                if (userSEID == null)
                {
                    notifier.NotifyError(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.UserNameNotFound,
                            userName));
                    return false;
                }

                CmConnection.Get().GetSecurityHandler(server).
                ActivateUser(userSEID);

                notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.StrActivatedUser,
                    userName));

                return true;
            }
            catch (System.Exception e)
            {
                notifier.NotifyError(
                    Localization.GetCorrectExceptionMessage(e.Message));
                return false;
            }
        }
    }
}
