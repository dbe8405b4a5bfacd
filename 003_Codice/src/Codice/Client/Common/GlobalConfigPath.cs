/*
 * Builds folder paths for global configuration under the user config folder: one folder per
 * server, with repositories below it. The server folder name is the server text with "://" and ":"
 * replaced by underscores. It gets a project-name prefix only when the repository name yields a
 * project name and the server confirms that repository is of Project type.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class GlobalConfigPath
    {
        public const string ALLREPOS_FOLDER_NAME = "allrepos";
        public const string WORKSPACE_TREE_FOLDER_NAME = "workspacetree";

        const string GLOBAL_CONFIG_FOLDER_NAME = "globalconfig";
        const char PORT_SEPARATOR = ':';
        const string SSL_SEPARATOR = "://";

        public static string GetGlobalConfigWorkspaceBasePath()
        {
            return Path.Combine(UserConfigFolder.GetFolder(), GLOBAL_CONFIG_FOLDER_NAME);
        }

        public static string GetServerConfigWorkspacePath(string serverFolder)
        {
            return Path.Combine(GetGlobalConfigWorkspaceBasePath(), serverFolder);
        }

        public static string GetServerFolder(RepositorySpec repSpec)
        {
            string result = repSpec.Server;
            result = result.Replace(SSL_SEPARATOR, "_").Replace(PORT_SEPARATOR, '_');

            string projectName = null;
            if (!TryGetProjectName(repSpec, out projectName))
                return result;

            // With project "p", this gives "p@ssl_host_8087".
            return string.Format("{0}@{1}", projectName, result);
        }

        public static string GetRepositoryFolder(string repository)
        {
            // "org/repo" gives "org-repo", so the repository name is a single folder level.
            return repository.Replace('/', '-');
        }

        static bool TryGetProjectName(RepositorySpec repSpec, out string projectName)
        {
            projectName = CloudProjectRepository.GetProjectName(repSpec.Name);
            if (string.IsNullOrEmpty(projectName))
                return false;

            try
            {
                // Asks the server for the repository info of the project name. Any exception gives
                // false, so the folder falls back to the plain server name.
                RepositoryInfo repInfo = CmConnection.Get().GetRepositoryHandler(
                    repSpec.Server).GetRepositoryInfo(projectName);

                return repInfo.Type == RepositoryType.Project;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
