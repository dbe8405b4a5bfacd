/*
 * Resolves the per-user configuration folder and files within it, creating folders along the way.
 * GetFolder picks the custom path set by InitializeCustomUserConfigFolder first, then the
 * PLASTIC_HOME value. Failing both, it uses plastic4 under local application data on Windows, or
 * .plastic4 in the home folder elsewhere. GetConfigFile and GetSubFolderFile build on GetFolder,
 * so the custom path and PLASTIC_HOME redirect them too.
 */
using System;
using System.IO;

namespace Codice.Utils
{
    public static class UserConfigFolder
    {
        public const string LEGACY_CLOUD_DRIVE_CONFIG_SAVING_FOLDER_NAME = "unityclouddrive";

        const string PLASTIC_CONFIG_SAVING_FOLDER_NAME = "plastic4";

        /// <summary>
        /// Null means no override. Any non-null value, even an empty string, takes precedence in
        /// GetFolder until ResetCustomUserConfigFolder clears it.
        /// </summary>
        static string mCustomFolderPath;

        public static void InitializeCustomUserConfigFolder(string path)
        {
            mCustomFolderPath = path;
        }

        public static void ResetCustomUserConfigFolder()
        {
            mCustomFolderPath = null;
        }

        public static string GetFolder()
        {
            if (mCustomFolderPath != null)
            {
                CreateDirectoryIfNotExists(mCustomFolderPath);
                return mCustomFolderPath;
            }

            string plasticHome = PlasticHomeEnvironmentVariable.GetValue();

            if (!String.IsNullOrEmpty(plasticHome))
            {
                CreateDirectoryIfNotExists(plasticHome);

                return plasticHome;
            }

            return GetFolderForConfigSavingFolderName(PLASTIC_CONFIG_SAVING_FOLDER_NAME);
        }

        /// <summary>
        /// Returns the default plastic4 location without creating it, ignoring the custom path and
        /// PLASTIC_HOME.
        /// </summary>
        public static string GetPlasticFolder()
        {
            return GetUserFolder(PLASTIC_CONFIG_SAVING_FOLDER_NAME);
        }

        public static string GetConfigFile(string fileName)
        {
            string path = GetFolder();
            return Path.Combine(path, fileName);
        }

        /// <summary>
        /// Creates the subfolder under GetFolder if needed, but not the file itself.
        /// </summary>
        public static string GetSubFolderFile(string subFolderName, string fileName)
        {
            string path = GetConfigDir(subFolderName);
            return Path.Combine(path, fileName);
        }

        public static string GetFolderForConfigSavingFolderName(
            string configSavingFolderName)
        {
            string path = GetUserFolder(configSavingFolderName);

            CreateDirectoryIfNotExists(path);

            return path;
        }

        public static string GetUserFolder(string clientConfigSavingPath)
        {
            return GetUserFolderFromEnvironment(clientConfigSavingPath);
        }

        /// <summary>
        /// For example, "plastic4" maps to LocalApplicationData\plastic4 on Windows and to
        /// ~/.plastic4 elsewhere; the leading dot comes from GetNonWindowsPath.
        /// </summary>
        static string GetUserFolderFromEnvironment(string clientConfigSavingPath)
        {
            if (PlatformIdentifier.IsWindows())
            {
                return Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    clientConfigSavingPath);
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                GetNonWindowsPath(clientConfigSavingPath));
        }

        static string GetConfigDir(string dirName)
        {
            return GetDirFromBasePath(GetFolder(), dirName);
        }

        static string GetDirFromBasePath(string basePath, string dirName)
        {
            string path = Path.Combine(basePath, dirName);

            CreateDirectoryIfNotExists(path);

            return path;
        }

        static string GetNonWindowsPath(string clientConfigSavingPath)
        {
            return String.Format(
                ".{0}", clientConfigSavingPath);
        }

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders; the Exists check only
        /// skips the call when the folder is already there.
        /// </summary>
        static void CreateDirectoryIfNotExists(string folderPath)
        {
            if (Directory.Exists(folderPath))
                return;

            Directory.CreateDirectory(folderPath);
        }
    }
}
