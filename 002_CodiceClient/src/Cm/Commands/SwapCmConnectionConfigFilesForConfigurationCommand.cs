/*
 * Initializes the client connection from three config files: tokens, cloud regions and Unity
 * organizations. Each path is first resolved through GetConfigFilePathWithFallback with a default
 * file name. Then each parent directory is created. CmConnection is initialized only after all
 * three directories succeed; otherwise false is returned with a localized error message, and the
 * connection is not initialized.
 */
using Codice.Client.BaseCommands;
using Codice.Utils;

using System;
using System.IO;

namespace Codice.Client.Cm.Commands
{
    internal static class SwapCmConnectionConfigFilesForConfigurationCommand
    {
        internal static bool TryFromArgs(
            string tokensConfFilePath,
            string cloudRegionsConfFilePath,
            string unityOrgsConfigFilePath,
            out string errorMessage)
        {
            tokensConfFilePath = ConfigFileLocation.GetConfigFilePathWithFallback(
                tokensConfFilePath, "tokens.conf");

            cloudRegionsConfFilePath = ConfigFileLocation.GetConfigFilePathWithFallback(
                cloudRegionsConfFilePath, "cloudregions.conf");

            unityOrgsConfigFilePath = ConfigFileLocation.GetConfigFilePathWithFallback(
                unityOrgsConfigFilePath, "unityorgs.conf");

            // Directories are created in this order and the first failure stops the method.
            // Directories already created for earlier files are left in place.
            if (!TryCreateParentDirectory(tokensConfFilePath, out errorMessage))
                return false;

            if (!TryCreateParentDirectory(cloudRegionsConfFilePath, out errorMessage))
                return false;

            if (!TryCreateParentDirectory(unityOrgsConfigFilePath, out errorMessage))
                return false;

            Codice.Client.Common.CmConnection.InitializeWithConfigFiles(tokensConfFilePath, false, cloudRegionsConfFilePath, unityOrgsConfigFilePath);
            return true;
        }

        /// <summary>
        /// Directory.CreateDirectory succeeds when the directory already exists. Exceptions from
        /// GetDirectoryName or CreateDirectory are caught and turned into a message with the
        /// directory and the exception text. dirPath is declared outside the try so the catch block
        /// can include it.
        /// </summary>
        static bool TryCreateParentDirectory(string filePath, out string errorMessage)
        {
            string dirPath = string.Empty;
            try
            {
                dirPath = Path.GetDirectoryName(filePath);
                Directory.CreateDirectory(dirPath);
                errorMessage = string.Empty;
                return true;
            }
            catch (Exception e)
            {
                errorMessage = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ERROR_CREATE_CONFIG_FILES_PARENT_DIR,
                    dirPath,
                    e.Message);
                return false;
            }
        }
    }
}
