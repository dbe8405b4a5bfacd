/*
 * Finds local issue tracker config files in an "issuetrackers" folder, looked up under the
 * executable's directory and under the user config folder. A file is located either by server and
 * repository folder names or by finding a repository.guid file whose content matches the
 * repository's GUID. The three entry points differ only in which of these lookups they try and in
 * what order. The paths returned may point to files that do not exist, so callers must check.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Config
{
    internal static class IssueTrackerLocalConfig
    {
        internal const string ISSUE_TRACKERS_FOLDER_NAME = "issuetrackers";
        internal const string REPGUID_FILE_NAME = "repository.guid";

        /// <summary>
        /// Repository-specific lookup: a GUID match first, then the server/repository folder path.
        /// </summary>
        internal static string GetRepositoryLocalConfigFileName(
            RepositorySpec repSpec,
            string configFile)
        {
            mLog.DebugFormat(
                "Getting specific local config for repository spec '{0}' and issuetracker '{1}'",
                repSpec.ToDisplayString(),
                configFile);

            return GetRepositoryClientConfigFileName(
                repSpec,
                configFile);
        }

        /// <summary>
        /// Only the "allrepos" folder of the spec's server is used.
        /// </summary>
        internal static string GetAllRepositoriesLocalConfigFileName(
            RepositorySpec repSpec,
            string configFile)
        {
            mLog.DebugFormat(
                "Getting the local config for all repositories and issuetracker '{0}'",
                configFile);

            return GetAllReposClientConfigFileName(
                repSpec,
                configFile);
        }

        /// <summary>
        /// General lookup: repository folder, then GUID match, then "allrepos".
        /// </summary>
        internal static string GetLocalConfigFileName(
            RepositorySpec repSpec,
            string configFile)
        {
            mLog.DebugFormat(
                "Getting the local config for the repository spec '{0}' and issuetracker '{1}'",
                repSpec.ToDisplayString(),
                configFile);

            return GetClientConfigFileName(
                repSpec,
                configFile);
        }

        static string GetRepositoryClientConfigFileName(
            RepositorySpec repSpec,
            string configFile)
        {
            string serverFolder = GlobalConfigPath.GetServerFolder(repSpec);
            string repoFolder = GlobalConfigPath.GetRepositoryFolder(repSpec.Name);

            string repositoryClientConfigFileName =
                GetClientConfigFileNameFromRepGuid(
                    repSpec,
                    configFile);

            // File.Exists returns false for null, so a failed GUID lookup simply falls through to
            // the folder-name path.
            if (File.Exists(repositoryClientConfigFileName))
                return repositoryClientConfigFileName;

            // Returned without an existence check; it may be a user-config path to a file that is
            // absent.
            return GetClientConfigFileName(
                serverFolder,
                repoFolder,
                configFile);
        }

        static string GetAllReposClientConfigFileName(
            RepositorySpec repSpec,
            string configFile)
        {
            string serverFolder = GlobalConfigPath.GetServerFolder(repSpec);

            return GetClientConfigFileName(
                serverFolder,
                "allrepos",
                configFile);
        }

        static string GetClientConfigFileName(
            RepositorySpec repSpec,
            string configFile)
        {
            string serverFolder = GlobalConfigPath.GetServerFolder(repSpec);
            string repoFolder = GlobalConfigPath.GetRepositoryFolder(repSpec.Name);

            string repositoryClientConfigFileName =
                GetClientConfigFileName(
                    serverFolder,
                    repoFolder,
                    configFile);

            // Existence is checked here because the helper returns its user-config candidate even
            // when that file is missing.
            if (File.Exists(repositoryClientConfigFileName))
                return repositoryClientConfigFileName;

            repositoryClientConfigFileName =
                GetClientConfigFileNameFromRepGuid(
                    repSpec,
                    configFile);

            if (File.Exists(repositoryClientConfigFileName))
                return repositoryClientConfigFileName;

            return GetClientConfigFileName(
                serverFolder,
                "allrepos",
                configFile);
        }

        /// <summary>
        /// The candidate under the executable's directory wins only if it exists. Otherwise the
        /// matching path under the user config folder is returned unchecked. For server "srv", repo
        /// "r" and file "t.conf", it tries &lt;app&gt;/issuetrackers/srv/r/t.conf and otherwise
        /// returns &lt;user&gt;/issuetrackers/srv/r/t.conf.
        /// </summary>
        static string GetClientConfigFileName(
            string serverFolder,
            string repoFolder,
            string configFile)
        {
            string clientConfigAppDataFolder = Path.Combine(
                Path.Combine(
                    Path.Combine(
                        GetAppPath(),
                        ISSUE_TRACKERS_FOLDER_NAME),
                    serverFolder),
                repoFolder);

            string appDataFileName = Path.Combine(clientConfigAppDataFolder, configFile);

            mLog.DebugFormat("Try to get the local config from the file '{0}'",
                appDataFileName);

            if (File.Exists(appDataFileName))
                return appDataFileName;

            string clientConfigUserAppDataFolder = Path.Combine(
                Path.Combine(
                    Path.Combine(
                        UserConfigFolder.GetFolder(),
                        ISSUE_TRACKERS_FOLDER_NAME),
                    serverFolder),
                repoFolder);

            string userAppDataFileName = Path.Combine(clientConfigUserAppDataFolder, configFile);

            mLog.DebugFormat("Try to get the local config from the file '{0}'",
                userAppDataFileName);

            return userAppDataFileName;
        }

        static string GetClientConfigFileNameFromRepGuid(
            RepositorySpec repSpec,
            string configFile)
        {
            List<string> repositoryGuidFiles = new List<string>();

            string appDataIssueTrackersFolder = Path.Combine(
                GetAppPath(),
                ISSUE_TRACKERS_FOLDER_NAME);

            // Both roots are searched recursively, with files under the executable's directory
            // first, so those win ties in the loop below.
            if (Directory.Exists(appDataIssueTrackersFolder))
            {
                repositoryGuidFiles.AddRange(
                    Directory.GetFiles(
                        appDataIssueTrackersFolder,
                        REPGUID_FILE_NAME,
                        SearchOption.AllDirectories));
            }

            string userConfigIssueTrackersFolder = Path.Combine(
                UserConfigFolder.GetFolder(),
                ISSUE_TRACKERS_FOLDER_NAME);

            if (Directory.Exists(userConfigIssueTrackersFolder))
            {
                repositoryGuidFiles.AddRange(
                    Directory.GetFiles(
                        userConfigIssueTrackersFolder,
                        REPGUID_FILE_NAME,
                        SearchOption.AllDirectories));
            }

            // When no repository.guid file exists, the repository is never resolved, so no server
            // round trip happens.
            if (repositoryGuidFiles.Count == 0)
                return null;

            RepositoryInfo repInfo = null;
            // A resolver failure is logged and treated like a missing repository: the method
            // returns null.
            try
            {
                repInfo = Codice.Client.Common.RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to obtain the guid from the repository spec '{0}': {1}",
                    repSpec.ToDisplayString(),
                    ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }

            if (repInfo == null)
                return null;

            mLog.DebugFormat("Try to get the local config from the repository guid '{0}'",
                repInfo.GUID);

            string repositoryGuid = repInfo.GUID.ToString();

            foreach (string repositoryGuidFile in repositoryGuidFiles)
            {
                // Trim lets a file with a trailing newline or spaces still match the GUID's string
                // form.
                if (File.ReadAllText(repositoryGuidFile).Trim() != repositoryGuid)
                    continue;

                // The first matching file wins, and the config file is looked for next to it. Its
                // existence is not checked here.
                return Path.Combine(
                    Path.GetDirectoryName(repositoryGuidFile),
                    configFile);
            }

            return null;
        }

        /// <summary>
        /// The executable's directory: the directory of the currently executing assembly.
        /// </summary>
        static string GetAppPath()
        {
            return AssemblyLocation.GetAssemblyDirectory(
                System.Reflection.Assembly.GetExecutingAssembly());
        }

        static ILog mLog = LogManager.GetLogger("IssueTrackerConfiguration");
    }
}
