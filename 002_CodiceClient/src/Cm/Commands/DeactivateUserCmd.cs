/*
 * Deactivates each user named on the command line on one server, handling the names in order and
 * reporting each outcome through the command's notifier. Execute checks the options and picks the
 * server: the --server value, or a default resolved through the org resolver. It then passes every
 * positional argument to DeactivateUser. A failure on one user does not stop the rest; it only
 * makes the exit code 1.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class DeactivateUserCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_DEACTIVATEUSER");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_DEACTIVATEUSER");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_DEACTIVATEUSER");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // Check command arguments
            string[] acceptedOptions = new string[]
            {
                "--nosolveuser",
                "--server",
            };

            string error;
            if (!CheckCommandOptions.Check(cla, acceptedOptions, out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            string server = GetServerNameOrDefault(
                cla["--server"], UnityOrgResolver);
            // Name resolution is on unless --nosolveuser is present; only the option's presence is
            // checked, not its value.
            bool bSolveUser = cla["--nosolveuser"] == null;

            // Parse users

            bool bWasErrors = false;
            string strUser;
            while ((strUser = cla.ReadArgument()) != null)
            {
                if (!DeactivateUser(notifier, strUser, bSolveUser, server))
                    bWasErrors = true;
            }

            // The exit code is 0 when every user was deactivated and 1 when any one failed. It is
            // also 1, with the usage text printed, when no user name was passed at all.
            if (cla.ArgumentReadCount() > 0)
                // We have at least one valid argument.
                return bWasErrors ? 1 : 0;

            // Otherwise... no valid parameters to deactivate users.
            notifier.NotifyError(GetUsage(cla));
            return 1;
        }

        /// <summary>
        /// Returns true once the server has deactivated the user. Returns false after reporting an
        /// unknown name or any exception, so the caller can go on with the next name.
        /// </summary>
        static bool DeactivateUser(
            ICmdNotifier notifier, string userName, bool solveUser, string server)
        {
            try
            {
                SEID user = null;

                // With resolution on, the name is looked up on the server and the lookup may
                // return null. With it off, an SEID is built straight from the given text without
                // asking the server.
                if (solveUser)
                {
                    user = CmConnection.Get().GetSecurityHandler(server).GetSEIDFromName(userName,
                        false);
                }
                else
                {
                    user = new SEID(userName, false);
                }

                // A null here means the lookup found no such user, so a hint to use the no-resolve
                // option follows the unknown-user error.
                if (user == null)
                {
                    notifier.NotifyError(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.CmdUnknownUser_Param, userName));

                    notifier.NotifyError(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.CmdUseNosolveOption_ln));

                    return false;
                }
                CmConnection.Get().GetSecurityHandler(server).DeactivateUser(user);
                notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.UserDeactivated, userName));

                return true;
            }
            catch (System.Exception e)
            {
                notifier.NotifyError(Localization.GetCorrectExceptionMessage(e.Message));
                return false;
            }
        }
    }
}
