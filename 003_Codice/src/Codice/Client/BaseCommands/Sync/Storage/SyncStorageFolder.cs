using System;
using System.IO;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    /// <summary>
    /// Computes the folder that holds one repository's sync data and creates it when missing. The
    /// layout is &lt;base&gt;/&lt;type&gt;[/&lt;organization&gt;]/&lt;repository guid&gt;. The base
    /// is the folder given to SetStorageFolder, or else the user config folder plus "sync". The
    /// base folder is static, so SetStorageFolder changes the result of every later call in the
    /// process.
    /// </summary>
    public static class SyncStorageFolder
    {
        public static void SetStorageFolder(string folder)
        {
            // Null or empty restores the default location under the user config folder.
            mBaseStorageFolder = folder;
        }

        internal static string GetRepositoryStorageFolder(
            string type, string organization, Guid repGuid)
        {
            string result = CalculateRepositoryStorageFolder(
                type, organization, repGuid);

            EnsureExists(result);
            return result;
        }

        static string CalculateRepositoryStorageFolder(string type, string organization, Guid repGuid)
        {
            // An organization segment is added only when one is given. For example, base "B", type
            // "git", no organization and guid G give "B/git/G", using the platform's separator.
            if (!string.IsNullOrEmpty(mBaseStorageFolder))
            {
                return string.IsNullOrEmpty(organization) ?
                    PathCombine(
                        mBaseStorageFolder,
                        type,
                        repGuid.ToString()) :
                    PathCombine(
                        mBaseStorageFolder,
                        type,
                        organization,
                        repGuid.ToString());
            }

            string configFolder = Codice.Utils.UserConfigFolder.GetFolder();
            return string.IsNullOrEmpty(organization) ?
                PathCombine(
                    configFolder,
                    SYNC_FOLDER,
                    type,
                    repGuid.ToString()) :
                PathCombine(
                    configFolder,
                    SYNC_FOLDER,
                    type,
                    organization,
                    repGuid.ToString());
        }

        /// <summary>
        /// Joins the segments with the platform separator without Path.Combine's rules, so a rooted
        /// later segment does not discard earlier ones and separators inside segments are kept.
        /// </summary>
        static string PathCombine(params string[] paths)
        {
            return string.Join(Path.DirectorySeparatorChar.ToString(), paths);
        }

        static void EnsureExists(string folder)
        {
            if (Directory.Exists(folder))
                return;
            // CreateDirectory also creates any missing parent folders, such as the type and
            // organization levels.
            Directory.CreateDirectory(folder);
        }

        static string mBaseStorageFolder;
        const string SYNC_FOLDER = "sync";
    }
}
