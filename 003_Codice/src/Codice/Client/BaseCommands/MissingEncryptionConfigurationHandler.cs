/*
 * Configures, on one server, the encryption settings it needs to reach another, encrypted server.
 * Both public entry points first look up known settings for the encrypted server; the silent one
 * stops there, while SetServerEncryption falls back to prompting the console user for a password
 * and builds AES-128 settings from it. The settings are then sent through the info handler of the
 * server being configured, and a failed update is reported as false rather than thrown.
 */
using System;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.Common.Encryption;
using Codice.Client.Commands;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public static class MissingEncryptionConfigurationHandler
    {
        public static bool SetServerEncryptionInSilentMode(
            string server,
            string encryptedServer)
        {
            // A null or empty encrypted server returns false before any lookup.
            if (string.IsNullOrEmpty(encryptedServer))
                return false;

            if (!TryGetEncryptionSettingsForServer(
                encryptedServer,
                out EncryptionSettings encryptionSettings))
                return false;

            // Silent mode never prompts: without known settings it has already returned false.
            return SetServerEncryptionFromSettings(server, encryptedServer, encryptionSettings);
        }

        internal static bool SetServerEncryption(
            string server,
            string encryptedServer,
            ICmdNotifier notifier)
        {
            if (string.IsNullOrEmpty(encryptedServer))
                return false;

            if (!TryGetEncryptionSettingsForServer(
                encryptedServer,
                out EncryptionSettings encryptionSettings))
            {                
                // Reached only when no settings are known; the user is asked for the password at
                // the console.
                if (!TryGetEncryptionSettingsByAskingUserForPassword(
                    server, encryptedServer, notifier, out encryptionSettings))
                    return false;
            }

            if (!SetServerEncryptionFromSettings(server, encryptedServer, encryptionSettings))
            {
                // Success and failure are both reported to the notifier, naming the encrypted
                // server in its display form.
                notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.EncryptionConfigurationFailed,
                    ResolveServer.ToDisplayString(encryptedServer)));
                return false;
            }

            notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.EncryptionConfigurationSucceeded,
                    ResolveServer.ToDisplayString(encryptedServer)));
            return true;
        }

        static bool TryGetEncryptionSettingsForServer(
            string encryptedServer,
            out EncryptionSettings encryptionSettings)
        {
            // Null settings from the provider mean none are known for this encrypted server.
            encryptionSettings = ClientEncryptionServiceProvider.GetEncryptionSettingsForServer(
                encryptedServer,
                CmConnection.Get().GetBuildPlasticServer());

            return encryptionSettings != null;
        }

        static bool TryGetEncryptionSettingsByAskingUserForPassword(
            string server,
            string encryptedServer,
            ICmdNotifier notifier,
            out EncryptionSettings encryptionSettings)
        {
            notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.EncryptionConfigurationExplanation,
                ResolveServer.ToDisplayString(encryptedServer), ResolveServer.ToDisplayString(server)));

            string password = ConsoleUtils.ReadPassword();

            // An empty or all-whitespace entry aborts with a message and null settings.
            if (IsNullOrWhiteSpace(password))
            {
                notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.EncryptionPasswordNotEntered,
                    ResolveServer.ToDisplayString(encryptedServer)));

                encryptionSettings = null;
                return false;
            }

            // The settings carry the value returned by GetEncryptedPassword, not the typed text.
            password = CryptoServices.GetEncryptedPassword(password);

            encryptionSettings = new EncryptionSettings(EnumCompressionType.Aes128, password);
            return true;
        }

        static bool SetServerEncryptionFromSettings(
            string server,
            string encryptedServer,
            EncryptionSettings encryptionSettings)
        {
            try
            {
                // Any exception from the update is logged with the full exception and turned into
                // false, so callers decide what to report.
                CmConnection.Get().GetInfoHandler(server).SetServerEncryption(
                    encryptedServer, encryptionSettings.EncryptionType, encryptionSettings.Password);

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Failed to set encryption settings on server {0} for encrypted server {1}. {2}",
                    server, encryptedServer, e);

                return false;
            }
        }

        /// <summary>
        /// True for null, empty, or a string made only of whitespace characters, e.g. three spaces.
        /// </summary>
        static bool IsNullOrWhiteSpace(string value)
        {
            if (string.IsNullOrEmpty(value))
                return true;

            foreach (char c in value)
            {
                if (!char.IsWhiteSpace(c))
                    return false;
            }

            return true;
        }

        static readonly ILog mLog = LogManager.GetLogger("MissingEncryptionConfigurationHandler");
    }
}
