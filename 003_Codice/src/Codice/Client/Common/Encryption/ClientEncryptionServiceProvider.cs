/*
 * Finds the AES encryption service the client uses for a server URL, taking settings first from
 * one in-memory entry and then from a per-user configuration file. GetEncryptionService tries the
 * URL itself and then the original URL of its alias. When a server needs encryption that is not
 * configured, it asks the installed password provider for an encrypted password, writes file-based
 * Aes128 settings and tries once more. mSyncLock serialises provider changes and
 * configuration-file writes, and mInMemorySettingsLock guards the in-memory entry. A provider has
 * to be installed before a missing configuration can be filled in.
 */
using PlasticPipe;

using Codice.CM.Common;
using Codice.CM.Common.Encryption;

using Codice.Utils;
using Codice.Client.Common.Connection.ServerAlias;

namespace Codice.Client.Common.Encryption
{
    /// <summary>
    /// Every member is static, so the provider and the in-memory settings are shared by all callers
    /// in the process.
    /// </summary>
    public static class ClientEncryptionServiceProvider
    {
        /// <summary>
        /// Replaces any provider installed earlier. Taking mSyncLock keeps the provider from
        /// changing partway through HandleMissingEncryptionConfiguration or
        /// ResetEncryptionConfiguration.
        /// </summary>
        public static void SetEncryptionPasswordProvider(IEncryptioPasswordProvider provider)
        {
            lock (mSyncLock)
            {
                mPasswordProvider = provider;
            }
        }

        /// <summary>
        /// Once this runs, a missing configuration can no longer be filled in, so
        /// GetEncryptionService rethrows the missing-encryption error and
        /// ResetEncryptionConfiguration returns false.
        /// </summary>
        public static void UninstallEncryptionPasswordProvider()
        {
            lock (mSyncLock)
            {
                mPasswordProvider = null;
            }
        }

        /// <summary>
        /// Retries at most once, and only after a SERVER_ENCRYPTION_NEEDED error that
        /// HandleMissingEncryptionConfiguration manages to resolve. When encryption is not needed
        /// and no settings exist, the lookup can return null.
        /// </summary>
        public static AesEncryptionService GetEncryptionService(
            string serverUrl,
            bool bIsEncryptionNeeded,
            BuildPlasticServer buildPlasticServer)
        {
            // The path is resolved once and passed down, so both attempts and any write in between
            // use the same file.
            string configurationFile = ConfigFileLocation.GetConfigFilePath(CRYPTO_FILE);
            bool bIsFIPSCompliant = ClientConfig.IsFIPSCompliant();

            try
            {
                return GetEncryptionServiceForServerOrAlias(
                    serverUrl,
                    bIsEncryptionNeeded,
                    configurationFile,
                    bIsFIPSCompliant,
                    buildPlasticServer);
            }
            catch (CmException ex)
            {
                // Only the missing-encryption error is recovered here. Any other CmException
                // propagates unchanged.
                if (ex.KeyMessage != SERVER_ENCRYPTION_NEEDED)
                    throw;

                // Rethrows the original error when there is no provider or the provider gives back
                // a null or empty password.
                if (!HandleMissingEncryptionConfiguration(serverUrl, configurationFile, buildPlasticServer))
                    throw;

                // This second attempt reads the settings just written. If it fails again, the
                // exception leaves the catch block and no third attempt is made.
                return GetEncryptionServiceForServerOrAlias(
                    serverUrl,
                    bIsEncryptionNeeded,
                    configurationFile,
                    bIsFIPSCompliant,
                    buildPlasticServer);
            }
        }

        /// <summary>
        /// Swaps the file-based key for server with a password freshly obtained from the provider.
        /// Returns false when cancelled or when no password is available. Returns true when the
        /// reset is done here or when the key file has changed since this call began.
        /// </summary>
        public static bool ResetEncryptionConfiguration(
            string server,
            CancelToken cancelToken,
            BuildPlasticServer buildPlasticServer)
        {
            string configurationFile = ConfigFileLocation.GetConfigFilePath(CRYPTO_FILE);

            // Read before waiting for the lock, so the comparison below can see a reset that
            // another caller finished in the meantime.
            string initialConfigurationFile = AesEncryptionServiceProvider.FindKeyFile(server, configurationFile, buildPlasticServer);

            lock (mSyncLock)
            {
                if (cancelToken.IsCancelled())
                    return false;

                // A different key file means another caller has already reset it. The method then
                // reports success without asking the provider a second time.
                if (initialConfigurationFile !=
                    AesEncryptionServiceProvider.FindKeyFile(server, configurationFile, buildPlasticServer))
                    return true;

                if (mPasswordProvider == null)
                    return false;

                string encryptedPassword = mPasswordProvider.GetEncryptionEncryptedPassword(server);

                if (string.IsNullOrEmpty(encryptedPassword))
                    return false;

                // The old entry is removed before the new Aes128 entry is written, so the server
                // is left with only the new password.
                AesEncryptionServiceProvider.UnsetServerEncryption(server, configurationFile, buildPlasticServer);

                AesEncryptionServiceProvider.SetFileBasedEncryptionSettingsForServer(
                    server,
                    EnumCompressionType.Aes128,
                    encryptedPassword,
                    configurationFile,
                    buildPlasticServer);

                return true;
            }
        }

        /// <summary>
        /// The in-memory entry takes precedence. The configuration file is read only when that
        /// entry is absent or has nothing for serverUrl.
        /// </summary>
        public static EncryptionSettings GetEncryptionSettingsForServer(
            string serverUrl,
            BuildPlasticServer buildPlasticServer)
        {
            EncryptionSettings result = null;

            // Only the in-memory read is locked. The file read below runs outside the lock.
            lock (mInMemorySettingsLock)
            {
                if (mInMemoryEncryptionSettings != null)
                    result = mInMemoryEncryptionSettings.GetEncryptionSettings(
                            serverUrl,
                            buildPlasticServer);
            }

            if (result != null)
                return result;

            string configurationFile = ConfigFileLocation.GetConfigFilePath(CRYPTO_FILE);

            return FileBasedEncryptionSettings.GetEncryptionSettings(
                serverUrl,
                configurationFile,
                buildPlasticServer);
        }

        /// <summary>
        /// Only one in-memory entry exists, so setting one for a server discards the entry for any
        /// other server.
        /// </summary>
        internal static void SetInMemoryEncryptionSettingsForServer(
            string server,
            EnumCompressionType encryptionType,
            string encryptedPassword,
            BuildPlasticServer buildPlasticServer)
        {
            lock (mInMemorySettingsLock)
            {
                mInMemoryEncryptionSettings = new InMemoryEncryptionSettings(
                    server,
                    encryptionType,
                    encryptedPassword,
                    buildPlasticServer);
            }
        }

        /// <summary>
        /// Checks the URL first and then, if an alias is registered for it, the alias's original
        /// URL.
        /// </summary>
        internal static bool IsServerOrAliasEncrypted(
            string serverUrl,
            BuildPlasticServer buildPlasticServer)
        {
            string configurationFile = ConfigFileLocation.GetConfigFilePath(CRYPTO_FILE);

            if (IsServerEncrypted(serverUrl, configurationFile, buildPlasticServer))
                return true;

            ServerAlias alias = CmConnection.Get().GetAlias(serverUrl);

            if (alias == null)
                return false;

            return IsServerEncrypted(
                alias.Alias.OriginalUrl,
                configurationFile,
                buildPlasticServer);
        }

        /// <summary>
        /// True when the in-memory entry covers the server. Otherwise the configuration file
        /// decides.
        /// </summary>
        static bool IsServerEncrypted(
            string serverUrl,
            string configurationFile,
            BuildPlasticServer buildPlasticServer)
        {
            lock (mInMemorySettingsLock)
            {
                if (mInMemoryEncryptionSettings != null)
                {
                    if (mInMemoryEncryptionSettings.HasEncryptionSettingsForServer(
                            serverUrl,
                            buildPlasticServer))
                        return true;
                }
            }

            return AesEncryptionServiceProvider.IsEncryptedServer(
                serverUrl,
                configurationFile,
                buildPlasticServer);
        }

        /// <summary>
        /// The first lookup passes false for bIsEncryptionNeeded, so a missing entry for serverUrl
        /// does not end the search before the alias is tried. Example: if "a" is an alias of "b",
        /// lookup of "a" returns null and "b" is then looked up with the caller's flag.
        /// </summary>
        static AesEncryptionService GetEncryptionServiceForServerOrAlias(
            string serverUrl,
            bool bIsEncryptionNeeded,
            string configurationFile,
            bool bIsFIPSCompliant,
            BuildPlasticServer buildPlasticServer)
        {
            AesEncryptionService encryptionService =
                GetEncryptionServiceForServer(serverUrl, false, configurationFile, bIsFIPSCompliant, buildPlasticServer);

            if (encryptionService != null)
                return encryptionService;

            ServerAlias alias = CmConnection.Get().GetAlias(serverUrl);

            if (alias != null)
            {
                return GetEncryptionServiceForServer(
                    alias.Alias.OriginalUrl,
                    bIsEncryptionNeeded,
                    configurationFile,
                    bIsFIPSCompliant,
                    buildPlasticServer);
            }

            // No alias exists and encryption is optional, so this returns the null found above.
            if (!bIsEncryptionNeeded)
                return encryptionService;

            // This key message is the one GetEncryptionService catches to attempt recovery.
            throw new CmException(SERVER_ENCRYPTION_NEEDED, ResolveServer.ToDisplayString(serverUrl));
        }

        static AesEncryptionService GetEncryptionServiceForServer(
            string serverUrl,
            bool bIsEncryptionNeeded,
            string configurationFile,
            bool bIsFIPSCompliant,
            BuildPlasticServer buildPlasticServer)
        {
            EncryptionSettings settings = GetEncryptionSettingsForServer(
                serverUrl, buildPlasticServer);

            return AesEncryptionServiceProvider.GetEncryptionService(
                serverUrl,
                bIsEncryptionNeeded,
                bIsFIPSCompliant,
                settings);
        }

        /// <summary>
        /// Returns true if settings for server exist now, either written by another thread while
        /// this one waited for the lock or written here.
        /// </summary>
        static bool HandleMissingEncryptionConfiguration(
            string server,
            string configurationFile,
            BuildPlasticServer buildPlasticServer)
        {
            lock (mSyncLock)
            {
                // Checked under the lock so that two threads missing the same configuration do not
                // both prompt the provider and write.
                if (IsServerEncrypted(server, configurationFile, buildPlasticServer))
                    return true;

                if (mPasswordProvider == null)
                    return false;

                string encryptedPassword = mPasswordProvider.GetEncryptionEncryptedPassword(server);

                if (string.IsNullOrEmpty(encryptedPassword))
                    return false;

                AesEncryptionServiceProvider.SetFileBasedEncryptionSettingsForServer(
                    server,
                    EnumCompressionType.Aes128,
                    encryptedPassword,
                    configurationFile,
                    buildPlasticServer);

                return true;
            }
        }

        /// <summary>
        /// An implementation returns the encrypted password for a server. A null or empty result is
        /// treated as no password available.
        /// </summary>
        public interface IEncryptioPasswordProvider
        {
            string GetEncryptionEncryptedPassword(string server);
        }

        /// <summary>
        /// Set and cleared under mSyncLock. Null means missing configurations can't be filled in.
        /// </summary>
        static IEncryptioPasswordProvider mPasswordProvider;
        /// <summary>
        /// Holds at most one server's settings and is replaced whole by
        /// SetInMemoryEncryptionSettingsForServer.
        /// </summary>
        static InMemoryEncryptionSettings mInMemoryEncryptionSettings;

        static object mSyncLock = new object();
        static object mInMemorySettingsLock = new object();

        /// <summary>
        /// The file name is resolved to a full path by ConfigFileLocation.GetConfigFilePath on each
        /// use.
        /// </summary>
        const string CRYPTO_FILE = "cryptedservers.conf";
        /// <summary>
        /// Used both as the key message thrown and as the one matched when catching.
        /// </summary>
        const string SERVER_ENCRYPTION_NEEDED = "SERVER_ENCRYPTION_NEEDED";
    }
}
