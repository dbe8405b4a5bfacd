/*
 * Builds workspace metadata file paths as wkPath/configDir/fileName. configDir comes from the
 * WkConfigDir value of client.conf, falls back to '.plastic', and is cached after the first
 * lookup.
 */
using System;
using System.IO;

using Codice.Client.Common;

namespace VcsTray.CloudDrive.Monitoring
{
    internal static class VcsWorkspaceFiles
    {
        internal static string GetWorkspaceFilePath(string wkPath)
        {
            return GetFilePath(wkPath, WORKSPACE_FILE);
        }

        internal static string GetWorkspaceTreeFilePath(string wkPath)
        {
            return GetFilePath(wkPath, WORKSPACE_TREE_FILE);
        }

        internal static string GetChangedTreeFilePath(string wkPath)
        {
            return GetFilePath(wkPath, CHANGED_TREE_FILE);
        }

        internal static string GetTreeLockFilePath(string wkPath)
        {
            return GetFilePath(wkPath, TREE_LOCK_FILE);
        }

        internal static string GetSelectorFilePath(string wkPath)
        {
            return GetFilePath(wkPath, SELECTOR_FILE);
        }

        internal static string GetFullUpdateFlagFilePath(string wkPath)
        {
            return GetFilePath(wkPath, FULL_UPDATE_FLAG_FILE);
        }

        internal static string GetFullyCheckedDirectoriesFilePath(string wkPath)
        {
            return GetFilePath(wkPath, FULLY_CHECKED_DIRECTORIES_FILE);
        }

        internal static string GetTmpFile(string wkPath)
        {
            // Each call returns a new GUID-named path in the config directory; no file is created.
            return GetFilePath(wkPath, Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Once the volatile field is set, later calls return it without reading client.conf again.
        /// The default '.plastic' is kept when the file is missing or not valid.
        /// </summary>
        internal static string GetWkConfigDir()
        {
            if (mVcsConfigDir != null)
                return mVcsConfigDir;

            // Use default '.plastic' if 'client.conf' file does't exist or does't contain 'WkConfigDir'
            mVcsConfigDir = DEFAULT_VCS_CONFIG_DIR;

            // Get the location of 'client.conf'
            string configPath = VcsConfigFileLocation.Get(CLIENT_CONFIG_FILE);

            if (!File.Exists(configPath))
                return mVcsConfigDir;

            if (!ClientConfigData.IsValid(configPath))
                return mVcsConfigDir;

            ClientConfigData configData = ClientConfigData.Load(configPath);
            // A valid client.conf replaces the default with its WkConfigDir value as it stands.
            mVcsConfigDir = configData.WkConfigDir;

            return mVcsConfigDir;
        }

        static string GetFilePath(string wkPath, string fileName)
        {
            return Path.Combine(wkPath, GetWkConfigDir(), fileName);
        }

        static volatile string mVcsConfigDir = null;

        const string CLIENT_CONFIG_FILE = "client.conf";
        const string DEFAULT_VCS_CONFIG_DIR = ".plastic";
        const string WORKSPACE_FILE = "plastic.workspace";
        const string WORKSPACE_TREE_FILE = "plastic.wktree";
        const string CHANGED_TREE_FILE = "plastic.changes";
        const string TREE_LOCK_FILE = "plastic.trees.lck";
        const string SELECTOR_FILE = "plastic.selector";
        const string FULL_UPDATE_FLAG_FILE = "plastic.fullupdate";
        const string FULLY_CHECKED_DIRECTORIES_FILE = "plastic.fullycheckeddirectories";
    }
}
