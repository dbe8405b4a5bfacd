/*
 * Writes issue tracker configurations as the text files that the loader reads, either for one
 * repository or for all repositories. Both save paths turn the tracker name into a lower-case
 * ".conf" file name, then write the working mode line, a blank line and one escaped
 * "Name=…;Value=…;Type=…;IsGlobal=…" line per parameter. A per-repository save also writes the
 * repository GUID into a "repository.guid" file in the same folder, unless that folder is the
 * "allrepos" one. Write errors are logged, not thrown, so callers get no failure signal.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.Client.BaseCommands.Config;
using Codice.Client.IssueTracker;
using Codice.LogWrapper;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public static class IssueTrackerConfigurationWriter
    {
        public static void SaveRepositoryConfig(
            RepositorySpec repSpec,
            string issueTrackerName,
            IssueTrackerConfiguration configuration)
        {
            // A null configuration writes nothing, and any existing file is left as it is.
            if (configuration == null)
                return;

            string filePath = IssueTrackerLocalConfig.
                GetRepositoryLocalConfigFileName(repSpec,
                    GetSuitableFileName(issueTrackerName));

            WriteConfiguration(filePath, configuration);

            // The GUID file sits next to the configuration file. It is skipped when the resolved
            // folder is the shared "allrepos" one, because that folder belongs to no single
            // repository.
            string folderPath = Path.GetDirectoryName(filePath);
            if (!IsAllReposConfiguration(folderPath))
                WriteRepositoryGuid(folderPath, repSpec);
        }

        public static void SaveAllRepositoriesConfig(
            RepositorySpec repSpec,
            string issueTrackerName,
            IssueTrackerConfiguration configuration)
        {
            if (configuration == null)
                return;

            string filePath = IssueTrackerLocalConfig.
                GetAllRepositoriesLocalConfigFileName(repSpec,
                    GetSuitableFileName(issueTrackerName));

            WriteConfiguration(filePath, configuration);
        }

        /// <summary>
        /// Example: "Jira &amp; Cloud" becomes "jira &amp; cloud.conf" and then
        /// "jira___cloud.conf". Only spaces and '&amp;' are replaced.
        /// </summary>
        internal static string GetSuitableFileName(string issueTrackerName)
        {
            string configurationFileName = string.Format(ISSUE_CONFIGURATION_NAME_TEMPLATE,
                issueTrackerName).ToLower();

            return configurationFileName.Replace(" ", "_").Replace("&", "_");
        }

        static void WriteConfiguration(
            string filePath,
            IssueTrackerConfiguration configuration)
        {
            string directoryPath = Path.GetDirectoryName(filePath);

            // Creating the directory happens outside the try block, so a failure here reaches the
            // caller instead of being logged.
            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);

            try
            {
                // Overwrites the file (append is false), so no parameters from a previous save
                // remain.
                using (StreamWriter writter = new StreamWriter(filePath, false))
                {
                    writter.WriteLine(
                        string.Format(WORKING_MODE_FORMAT, configuration.WorkingMode.ToString()));

                    writter.WriteLine();

                    foreach (IssueTrackerConfigurationParameter parameter
                        in configuration.GetAllParameters())
                    {
                        // Values are URL-escaped so that ';', '=' and '#' inside a value cannot
                        // break the loader's splitting or comment stripping.
                        writter.WriteLine(PARAMETER_FORMAT, parameter.Name,
                            Uri.EscapeDataString(parameter.Value), parameter.Type, parameter.IsGlobal);
                    }
                }
            }
            catch(Exception e)
            {
                mLog.ErrorFormat(
                    "Unable to save issue tracker configuration to file '{0}': {1}",
                    filePath, e.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
            }
        }

        /// <summary>
        /// Resolving the repository info may fail, for example when the server is unreachable. That
        /// failure is logged like a write error, and the GUID file is then not written.
        /// </summary>
        static void WriteRepositoryGuid(string folderPath, RepositorySpec repSpec)
        {
            string filePath = Path.Combine(folderPath, REPOSITORY_GUID_FILE);

            try
            {
                RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

                using (StreamWriter writter = new StreamWriter(filePath, false))
                {
                    writter.WriteLine(repInfo.GUID);
                }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Unable to save the repository guid to file '{0}': {1}",
                    filePath, e.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
            }
        }

        /// <summary>
        /// Compares only the last folder name, ignoring case.
        /// </summary>
        static bool IsAllReposConfiguration(string folderPath)
        {
            return Path.GetFileName(folderPath).Equals(
                ALL_REPOS_DIR, StringComparison.OrdinalIgnoreCase);
        }

        const string PARAMETER_FORMAT = "Name={0};Value={1};Type={2};IsGlobal={3}";
        const string WORKING_MODE_FORMAT = "WorkingMode={0}";
        const string ISSUE_CONFIGURATION_NAME_TEMPLATE = "{0}.conf";
        const string REPOSITORY_GUID_FILE = "repository.guid";
        const string ALL_REPOS_DIR = "allrepos";

        static readonly ILog mLog = LogManager.GetLogger("IssueTrackerConfiguration");
    }
}
