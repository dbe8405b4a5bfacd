/*
 * Finds gitsync.conf and loads it into a GitConfig. A missing file yields an empty config rather
 * than an error. Any failure while parsing is logged with its original message and rethrown as a
 * CmClientException carrying the file path, so callers handle one error kind.
 */
using System;
using System.IO;

using Codice.Client.Common;
using Codice.Client.BaseCommands.Sync.Settings.Git.Parsers;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync.Settings.Git
{
    public class GitConfigManager
    {
        /// <summary>
        /// Path of the file in the standard client config location, which ConfigFileLocation
        /// resolves.
        /// </summary>
        internal static string GetConfigFile()
        {
            return ConfigFileLocation.GetConfigFilePath(GIT_CONFIG_FILE_NAME);
        }

        /// <summary>
        /// Same file name, placed under an explicit folder.
        /// </summary>
        public static string GetConfigFile(string folder)
        {
            return Path.Combine(folder, GIT_CONFIG_FILE_NAME);
        }

        /// <summary>
        /// Supplies the client's default server, which mapping lines use to complete repository
        /// specs that name no server.
        /// </summary>
        internal static GitConfig ReadGitConfig()
        {
            string fileConfigPath = GetConfigFile();
            return ReadGitConfig(fileConfigPath, ClientConfig.Get().GetDefaultServer());
        }

        public static GitConfig ReadGitConfig(string fileConfigPath, string defaultServer)
        {
            // An absent file is treated as "no settings", so sync runs with empty mappings.
            if (!File.Exists(fileConfigPath))
                return new GitConfig();

            try
            {
                return GitConfigReader.Read(fileConfigPath, defaultServer);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "An error occurred when reading the git configuration file: {0}. Error: {1}",
                    fileConfigPath, ex.Message);

                // The original exception is not chained here; only the log keeps its message.
                throw new CmClientException("CORRUPT_CONFIGURATION_FILE", fileConfigPath);
            }
        }

        const string GIT_CONFIG_FILE_NAME = "gitsync.conf";
        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
