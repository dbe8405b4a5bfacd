/*
 * Picks the AES service for a server connection from its encryption settings, and keeps a
 * plain-text file that maps servers to key files. GetEncryptionService turns settings into a
 * service and rejects combinations the server does not allow, while the settings read, write and
 * lookup calls forward to FileBasedEncryptionSettings. CryptedServersFile parses that file into
 * ServerConfiguration entries, one server and key file per line, matches a server either by its
 * text or through the PlasticServer built by buildPlasticServer, and appends or rewrites the file
 * to add or remove entries.
 */
using System;
using System.Collections.Generic;
using System.IO;

using PlasticPipe;

namespace Codice.CM.Common.Encryption
{
    public static class AesEncryptionServiceProvider
    {
        /// <summary>
        /// Outcomes: settings present on a server that is not FIPS compliant return a service;
        /// settings present on a FIPS compliant server throw; no settings when the server needs
        /// encryption throw; no settings otherwise return null, which callers have to handle.
        /// </summary>
        public static AesEncryptionService GetEncryptionService(
            string server,
            bool bIsEncryptionNeeded,
            bool bIsFIPSCompliant,
            EncryptionSettings encryptionSettings)
        {
            AesEncryptionService cryptoService = BuildCryptoService(encryptionSettings);

            if (cryptoService != null)
            {
                // The FIPS check only applies when a service was built, so a FIPS compliant server
                // without settings goes on to the encryption-needed check.
                if (bIsFIPSCompliant)
                    throw new CmException("FIPS_COMPLIANT_SERVER_ENCRYPTION_NO_ALLOWED", server);

                return cryptoService;
            }

            if (bIsEncryptionNeeded)
                throw new CmException("SERVER_ENCRYPTION_NEEDED", server);

            return cryptoService;
        }

        public static void SetFileBasedEncryptionSettingsForServer(
            string server,
            EnumCompressionType encryptionType,
            string encryptedPassword,
            string configurationFile,
            BuildPlasticServer buildPlasticServer)
        {
            FileBasedEncryptionSettings.SetServerEncryption(
                server, encryptionType, encryptedPassword, configurationFile, buildPlasticServer);
        }

        public static void UnsetServerEncryption(
            string server,
            string configurationFile,
            BuildPlasticServer buildPlasticServer)
        {
            FileBasedEncryptionSettings.UnsetServerEncryption(
                server, configurationFile, buildPlasticServer);
        }

        public static bool IsEncryptedServer(
            string server, string crypterServersFile, BuildPlasticServer buildPlasticServer)
        {
            return FileBasedEncryptionSettings.HasEncryptionSettingsForServer(
                server, crypterServersFile, buildPlasticServer);
        }

        public static string FindKeyFile(
            string server, string crypterServersFile, BuildPlasticServer buildPlasticServer)
        {
            return FileBasedEncryptionSettings.FindKeyFileForServer(
                server, crypterServersFile, buildPlasticServer);
        }

        /// <summary>
        /// Loads the settings from the given file and then applies the same rules as
        /// GetEncryptionService.
        /// </summary>
        public static AesEncryptionService GetEncryptionServiceFromFileBasedSettings_ForTesting(
            string server,
            bool bIsEncrytionNeeded,
            string configurationFile,
            bool bIsFIPSCompliant,
            BuildPlasticServer buildPlasticServer)
        {
            EncryptionSettings encryptionSettings = FileBasedEncryptionSettings.GetEncryptionSettings(
                server, configurationFile, buildPlasticServer);

            return GetEncryptionService(
                server, bIsEncrytionNeeded, bIsFIPSCompliant, encryptionSettings);
        }

        /// <summary>
        /// Null settings give a null service, the case GetEncryptionService tests for.
        /// </summary>
        static AesEncryptionService BuildCryptoService(
            EncryptionSettings encryptionSettings)
        {
            if (encryptionSettings == null)
                return null;

            return new AesEncryptionService(
                encryptionSettings.Password,
                encryptionSettings.EncryptionType);
        }
    }

    /// <summary>
    /// One parsed line of the servers file: the server text before the first space and the key file
    /// path after it.
    /// </summary>
    class ServerConfiguration
    {
        internal string Server;
        internal string KeyFile;
    }

    static class CryptedServersFile
    {
        /// <summary>
        /// Returns null both when the file is missing or has no valid lines and when no entry
        /// matches; the empty check also spares parsing server with buildPlasticServer.
        /// </summary>
        internal static string FindKeyFileForServer(
            string server, string crypterServersFile, BuildPlasticServer buildPlasticServer)
        {
            List<ServerConfiguration> serverConfigurations = GetServerConfigurations(crypterServersFile);
            if (serverConfigurations.Count == 0)
                return null;

            ServerConfiguration serverConfiguration = FindServerConfiguration(
                serverConfigurations, server, buildPlasticServer);

            return serverConfiguration == null ? null : serverConfiguration.KeyFile;
        }

        /// <summary>
        /// Appends one line, creating the file if needed, without checking for an existing entry;
        /// with repeated entries FindServerConfiguration returns the first in file order.
        /// </summary>
        internal static void AddEntryForServer(string server, string keyFile, string crypterServersFile)
        {
            using (StreamWriter writer = new StreamWriter(GetAppendStream(crypterServersFile)))
            {
                WriteServerEncryption(writer, server, keyFile);
            }
        }

        /// <summary>
        /// Removes only the first matching entry and rewrites the whole file without it. keyFile
        /// gets that entry's key file, and isKeyInUse tells whether any remaining line still names
        /// the same file, compared case-sensitively. When nothing matches, the outputs stay null
        /// and false and the file is left untouched.
        /// </summary>
        internal static void RemoveEntryForServer(
            string server,
            string crypterServersFile,
            BuildPlasticServer buildPlasticServer,
            out string keyFile,
            out bool isKeyInUse)
        {
            keyFile = null;
            isKeyInUse = false;

            List<ServerConfiguration> serverConfigurations = GetServerConfigurations(crypterServersFile);
            if (serverConfigurations.Count == 0)
                return;

            ServerConfiguration serverConfiguration = FindServerConfiguration(
                serverConfigurations, server, buildPlasticServer);

            if (serverConfiguration == null)
                return;

            serverConfigurations.Remove(serverConfiguration);
            SaveServerConfigurations(serverConfigurations, crypterServersFile);

            keyFile = serverConfiguration.KeyFile;
            isKeyInUse = ContainsKeyFile(serverConfigurations, keyFile);
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so the file can be parsed while another handle has it
        /// open for writing; a missing file yields an empty list.
        /// </summary>
        static List<ServerConfiguration> GetServerConfigurations(string configurationFile)
        {
            var serverConfigurations = new List<ServerConfiguration>();

            if (!File.Exists(configurationFile))
                return serverConfigurations;

            using (StreamReader reader = new StreamReader(
                new FileStream(configurationFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line == string.Empty)
                        continue;

                    // Splits at the first space, so the key file path may itself contain spaces:
                    // "srv:8087 /keys/my key.key" gives server "srv:8087" and key file "/keys/my
                    // key.key". Lines without a space are skipped; index 0 cannot occur after
                    // Trim.
                    int separatorIndex = line.IndexOf(CRIPTO_FILE_SEPARATOR);
                    if (separatorIndex <= 0)
                        continue;

                    ServerConfiguration conf = new ServerConfiguration();
                    conf.Server = line.Substring(0, separatorIndex);
                    conf.KeyFile = line.Substring(separatorIndex + 1);

                    serverConfigurations.Add(conf);
                }
            }

            return serverConfigurations;
        }

        /// <summary>
        /// This method returns null if there is not any encryption settings for the specified server.
        /// </summary>
        static ServerConfiguration FindServerConfiguration(
            List<ServerConfiguration> serverConfigurations, string server, BuildPlasticServer buildPlasticServer)
        {
            // The server argument is parsed once; each entry is compared first as text ignoring
            // case, and only if that fails is it parsed and compared with EqualsTo, so an entry
            // whose text differs can still match when the parsed servers are equal. The first
            // match in file order wins.
            PlasticServer serverToFind = buildPlasticServer.FromString(server);

            foreach (ServerConfiguration configuration in serverConfigurations)
            {
                if (server.Equals(configuration.Server, StringComparison.OrdinalIgnoreCase))
                    return configuration;

                PlasticServer currentServer = buildPlasticServer.FromString(configuration.Server);
                if (serverToFind.EqualsTo(currentServer))
                    return configuration;
            }

            return null;
        }

        static void WriteServerEncryption(StreamWriter writer, string server, string keyFile)
        {
            writer.WriteLine(server + CRIPTO_FILE_SEPARATOR + keyFile);
        }

        /// <summary>
        /// FileMode.Create truncates, so the file ends up holding exactly the given entries, one
        /// per line; an empty list leaves an empty file.
        /// </summary>
        static void SaveServerConfigurations(
            List<ServerConfiguration> serverConfigurations, string configurationFile)
        {
            using (StreamWriter writer = new StreamWriter(GetCreateStream(configurationFile)))
            {
                foreach (ServerConfiguration serverConfiguration in serverConfigurations)
                    WriteServerEncryption(writer, serverConfiguration.Server, serverConfiguration.KeyFile);
            }
        }

        /// <summary>
        /// Compares key file paths with ==, which is ordinal and case-sensitive.
        /// </summary>
        static bool ContainsKeyFile(List<ServerConfiguration> serverConfigurations, string keyFile)
        {
            foreach (ServerConfiguration serverEncryption in serverConfigurations)
            {
                if (keyFile == serverEncryption.KeyFile)
                    return true;
            }

            return false;
        }

        static Stream GetAppendStream(string filePath)
        {
            return new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        }

        static Stream GetCreateStream(string filePath)
        {
            return new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        /// <summary>
        /// Parsing splits each line on the first occurrence of this character.
        /// </summary>
        const char CRIPTO_FILE_SEPARATOR = ' ';
    }
}
