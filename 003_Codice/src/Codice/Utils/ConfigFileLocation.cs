using System.Collections.Concurrent;
using System.IO;

namespace Codice.Utils
{
    public static class ConfigFileLocation
    {
        /// <summary>
        /// Replaces the cached installation path for this name, but GetConfigFilePath returns it
        /// only while that file exists; otherwise the user folder is used.
        /// </summary>
        public static void AddUserDefinedConfigFilePath(string configFileName, string filePath)
        {
            mAppLocationCachedConfigPaths.AddOrUpdate(configFileName, filePath,
                (key, oldValue) => filePath);
        }

        /// <summary>
        /// Null or empty gives the standard lookup for the fallback name. A trailing separator
        /// creates the directory. An existing directory gets the fallback name appended, e.g.
        /// "conf\" with "a.conf" becomes "conf\a.conf".
        /// </summary>
        public static string GetConfigFilePathWithFallback(
            string desiredConfigFilePath, string fallbackConfigFileName)
        {
            if (string.IsNullOrEmpty(desiredConfigFilePath))
                return GetConfigFilePath(fallbackConfigFileName);

            //if the desired is only a directory, with a slash at the end
            if (desiredConfigFilePath[desiredConfigFilePath.Length - 1] == Path.DirectorySeparatorChar) {
                //create just directory if it does not exists
                if (!Directory.Exists(desiredConfigFilePath))
                    Directory.CreateDirectory(desiredConfigFilePath);
             }

            //if the desired is a directory, use the fallback config name
            if (Directory.Exists(desiredConfigFilePath))
            {
                desiredConfigFilePath = Path.Combine(
                    desiredConfigFilePath, fallbackConfigFileName);
            }
            else//else test if the desired directory exists and create it
            {
                //test directory
                string desiredConfigFileDirectory = Path.GetDirectoryName(desiredConfigFilePath);
                // Only a missing parent is created; the path is then made absolute from the
                // current directory, which skips the rooted check below.
                if (!string.IsNullOrEmpty(desiredConfigFileDirectory)
                    && !Directory.Exists(desiredConfigFileDirectory))
                {
                    //store the full path
                    desiredConfigFileDirectory = Path.GetFullPath(desiredConfigFileDirectory);
                    //create needed directory if it does not exists
                    Directory.CreateDirectory(desiredConfigFileDirectory);
                    //join created directory with the config file name
                    desiredConfigFilePath = Path.Combine(
                        desiredConfigFileDirectory, Path.GetFileName(desiredConfigFilePath));
                }
            }

            //if the desired config file is not rooted
            if (!Path.IsPathRooted(desiredConfigFilePath))
            {
                //add this to user folder
                desiredConfigFilePath = GetConfigFilePath(desiredConfigFilePath);
            }

            return desiredConfigFilePath;
        }

        public static string GetConfigFilePath(string configfileName)
        {
            return GetConfigFilePathForUserConfigFolder(
                configfileName, UserConfigFolder.GetFolder());
        }

        static string GetConfigFilePathForUserConfigFolder(
            string configfileName, string userConfigFolder)
        {
            string installationConfigFilePath;

            // The installation path is computed once per name, but its existence is checked on
            // every call, so a file placed in the install folder later takes over.
            if (!mAppLocationCachedConfigPaths.TryGetValue(
                configfileName, out installationConfigFilePath))
            {
                installationConfigFilePath = Path.Combine(
                    ApplicationLocation.GetAppPath(), configfileName);

                mAppLocationCachedConfigPaths.TryAdd(
                    configfileName, installationConfigFilePath);
            }

            // always make the installation dir the first choice
            if (File.Exists(installationConfigFilePath))
                return installationConfigFilePath;

            string userConfigFilePath;

            // The user-folder path is cached with the first folder seen; a later change of user
            // folder does not affect names already cached.
            if (mUserDirCachedConfigPaths.TryGetValue(configfileName, out userConfigFilePath))
                return userConfigFilePath;

            userConfigFilePath = Path.Combine(
                userConfigFolder, configfileName);

            mUserDirCachedConfigPaths.TryAdd(configfileName, userConfigFilePath);

            return userConfigFilePath;
        }

        /// <summary>
        /// Deletes user-folder config files from disk, not just the cache.
        /// </summary>
        public static void CleanForTesting()
        {
            foreach (string configFile
                in mUserDirCachedConfigPaths.Values)
            {
                if (File.Exists(configFile))
                    File.Delete(configFile);
            }

            mAppLocationCachedConfigPaths.Clear();
            mUserDirCachedConfigPaths.Clear();
        }

        static readonly ConcurrentDictionary<string, string>
            mAppLocationCachedConfigPaths = new ConcurrentDictionary<string, string>();
        static readonly ConcurrentDictionary<string, string>
            mUserDirCachedConfigPaths = new ConcurrentDictionary<string, string>();
    }
}
