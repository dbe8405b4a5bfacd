/*
 * Loads client configuration data from a path so the client can be configured. It then copies the
 * merge tools, diff tools and extensions of the loaded configuration onto the result. A missing
 * file yields default data bound to that path. A file that fails to load is renamed to a free
 * backup name and loading is retried.
 */
using System;
using System.IO;

using Codice.Client.Common;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    internal static class GetClientConfigDataFromPath
    {
        internal static ClientConfigData GetForConfiguration(string path)
        {
            ClientConfigData newConfigData = Get(path);
            PreserveConfiguredToolsAndExtensions(newConfigData);
            return newConfigData;
        }

        static ClientConfigData Get(string path)
        {
            path = ConfigFileLocation.GetConfigFilePathWithFallback(path, "client.conf");

            if (!File.Exists(path))
            {
                // The defaults are the loaded configuration when ClientConfig is valid, and an
                // empty ClientConfigData otherwise. InitAndSetPathForConfigureClient ties them to
                // the resolved path.
                ClientConfigData result = GetDefaultClientConfigData();
                ClientConfig.InitAndSetPathForConfigureClient(result, path);
                return result;
            }

            try
            {
                ClientConfig.Init(path);
                return ClientConfig.Get().GetClientConfigData();
            }
            catch
            {
                // The retry happens at most once: after the move, File.Exists is false and the
                // missing-file branch runs. If the move fails, the original load error is
                // rethrown.
                if (TryBackupMalformedClientConfigFile(path))
                    return Get(path);

                throw;
            }
        }

        static bool TryBackupMalformedClientConfigFile(string path)
        {
            try
            {
                File.Move(path, GetNextBackupPath(path));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries path.old first, then path.old0, path.old1 and so on, and returns the first name
        /// with no existing file.
        /// </summary>
        static string GetNextBackupPath(string path)
        {
            string firstBackupPath = path + ".old";
            if (!File.Exists(firstBackupPath))
                return firstBackupPath;

            string backupFileFormat = ".old{0}";
            int increment = 0;

            while (true)
            {
                string nextBackupPath = path + string.Format(backupFileFormat, increment);
                if (!File.Exists(nextBackupPath))
                    return nextBackupPath;

                increment++;
            }
        }

        static ClientConfigData GetDefaultClientConfigData()
        {
            if (!ClientConfig.IsValid())
                return new ClientConfigData();

            return ClientConfig.Get().GetClientConfigData();
        }

        static void PreserveConfiguredToolsAndExtensions(ClientConfigData newConfigData)
        {
            try
            {
                // The values come from whatever ClientConfig.Get() holds once Get has run.
                newConfigData.MergeTools = ClientConfig.Get().GetClientConfigData().MergeTools;
                newConfigData.DiffTools = ClientConfig.Get().GetClientConfigData().DiffTools;
                newConfigData.Extensions = ClientConfig.Get().GetClientConfigData().Extensions;
            }
            catch (Exception)
            {
                // catching the exception when reading the config is totally fine on this case. It
                // only happens when configuring the client for the first time and it already exists
                // Failing to read from the configuration means being in this condition so for
                // sure it's no extensions, mergetools or difftools to preserve
            }
        }
    }
}
