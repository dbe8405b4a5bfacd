/*
 * Changes the signed-in user's password from the console, but only in user and password mode. It
 * reads the old password, the new one and a confirmation, and stops with exit code 1 when the new
 * password is empty or the two entries differ. The old password is sent one-way ciphered and the
 * new one as typed, both to the workspace server's security handler. Only after that call returns
 * is local state touched: the config's security string is rewritten and saved, the temporary
 * profile and any persistent profile for the server are refreshed, and the server's stored
 * credentials are removed.
 */
using System;
using System.Text;

using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    internal class ChangeUserPasswordCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CHANGEUSERPASSWORD");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CHANGEUSERPASSWORD");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CHANGEUSERPASSWORD");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            // Passing null accepts only the common options, and any other option ends the command
            // with exit code 1.
            if (!CheckCommandOptions.Check(cla, null, out string options))
            {
                cmdNotifier.NotifyError(options);
                return 1;
            }

            // Password change only applies in the user and password working mode; other modes throw before
            // any prompt.
            if (ClientConfig.Get().GetSEIDWorkingMode() != SEIDWorkingMode.UPWorkingMode)
                throw new CmException("CHANGEPASSWORD_COMMAND_NOT_AVAILABLE");

            cmdNotifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.NewUserPasswordSignIn));

            string oldPassword = ConsoleUtils.ReadPassword();

            cmdNotifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.NewUserPasswordNew));

            string newPassword = ConsoleUtils.ReadPassword();

            // An empty new password is rejected before the confirmation prompt, so the user is not
            // asked to type it twice.
            if (string.IsNullOrEmpty(newPassword))
            {
                cmdNotifier.NotifyError(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.NewUserPasswordEmpty));

                return 1;
            }

            cmdNotifier.NotifyMessageWrite(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.NewUserPasswordSignInRe));

            string confirmPassword = ConsoleUtils.ReadPassword();

            // The ordinal comparison checks characters exactly, with no culture or case folding,
            // so "Secret" and "secret" count as a mismatch.
            if (string.CompareOrdinal(newPassword, confirmPassword) != 0)
            {
                cmdNotifier.NotifyError(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.NewUserPasswordNoMatch));

                return 1;
            }

            // The old password is never sent as typed; the client's FIPS setting is passed along
            // to the one-way cipher.
            string oldEncryptedPassword = CryptoServices.GetOneWayCipherPassword(
                oldPassword, ClientConfig.IsFIPSCompliant());

            CmConnection.Get().GetSecurityHandler(
                ClientConfig.Get().GetWorkspaceServer()).ChangeUserPassword(
                    oldEncryptedPassword, newPassword);

            // Once the remote security config change is applied, the cached 
            // config must be updated to save the updated config data locally.
            ClientConfigData config = ClientConfig.Get().GetClientConfigData();
            // The security string is kept as "user:secret": the user part is reused and the secret
            // becomes the reversible cipher of the new password. For example, "dev:X" becomes
            // "dev:" plus the cipher of the new password.
            config.SecurityConfig = GetUserNameFromConfigData(config.SecurityConfig) + ":" +
                    CryptoServices.GetCipherPassword(newPassword);

            ClientConfig.Get().Save(config);

            // Update temporary profile with values from current config
            ServerProfile profile = BuildProfile(config);

            // The temporary profile uses the workspace server, working mode and new security
            // string just saved to the config.
            CmConnection.Get().GetProfileManager().SaveTemporaryProfile(profile);

            // A saved profile for the server is looked up before the temporary one, so it gets
            // the new password too.
            ServerProfile saved;
            // The persistent profile keeps its own server and working mode and takes only the new
            // security string.
            if (CmConnection.Get().GetProfileManager().TryGetPersistentProfileForServer(
                    profile.Server, out saved))
                CmConnection.Get().GetProfileManager().SaveProfile(ProfileManager.CreateProfile(
                    saved.Server, saved.WorkingMode, config.SecurityConfig));

            // Remove the stored credentials for the profile's server
            CmConnection.Get().RemoveCredentials(profile.Server);

            cmdNotifier.NotifyMessage("\n" + BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.NewUserPasswordSuccessfull));

            return 0;
        }

        /// <summary>
        /// A config string with no colon or with more than one colon does not split into exactly
        /// two tokens and throws. For example, "dev:abc" returns "dev", while "dev:a:b" gives three
        /// tokens and throws INVALID_UP_CONFIG_DATA.
        /// </summary>
        static string GetUserNameFromConfigData(string data)
        {
            string[] tokens = data.Split(":".ToCharArray());

            if (tokens.Length != 2)
                throw new CmException("INVALID_UP_CONFIG_DATA");

            return tokens[0];
        }

        /// <summary>
        /// The working mode is stored as text in the config and is converted to the enum here.
        /// </summary>
        static ServerProfile BuildProfile(ClientConfigData configData)
        {
            return ProfileManager.CreateProfile(
                configData.WorkspaceServer,
                SEIDWorkingModeConverter.GetEnumWorkingMode(configData.WorkingMode),
                configData.SecurityConfig);
        }
    }
}
