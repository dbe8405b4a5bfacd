/*
 * Builds an issue tracker's configuration by reading two sources, a global file from the global
 * configuration store and a local file, and merging them. In the merge, a local parameter
 * overrides a global one of the same name unless the local one is marked global. Legacy settings,
 * when found, take the place of the local file and are first written out as the all-repositories
 * local file. The files are plain text: '#' starts a comment, a "WorkingMode=" line sets the mode,
 * and every other line must hold exactly the four fields Name, Value, Type and IsGlobal, separated
 * by ';', with URL-escaped values. Any read or parse error is logged, and that whole file counts
 * as absent (null).
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.Client.BaseCommands.Config;
using Codice.Client.IssueTracker;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public static class IssueTrackerConfigurationLoader
    {
        public static IssueTrackerConfiguration LoadAllReposConfig(
            IGlobalConfig globalConfig,
            string serverName,
            string issueTrackerName,
            bool bAllowDownloadGlobalConfigFromServer)
        {
            // Uses a made-up repository named "allrepos" on the given server, so that the global
            // and local lookups resolve to the configuration shared by all repositories.
            RepositorySpec fakeAllRepsSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                ALL_REPOSITORIES_NAME, serverName);

            return LoadConfig(
                globalConfig, fakeAllRepsSpec, issueTrackerName, bAllowDownloadGlobalConfigFromServer);
        }

        public static IssueTrackerConfiguration LoadConfig(
            IGlobalConfig globalConfig,
            RepositorySpec repSpec,
            string issueTrackerName,
            bool bAllowDownloadGlobalConfigFromServer)
        {
            IssueTrackerConfiguration globalConfiguration = LoadGlobalConfiguration(
                globalConfig,
                repSpec,
                issueTrackerName,
                bAllowDownloadGlobalConfigFromServer);

            IssueTrackerConfiguration localConfiguration = LoadLocalConfiguration(
                repSpec,
                issueTrackerName);

            // Either input may be null. The merge then returns the other one, and gives null when
            // neither file exists.
            return MergeConfiguration(globalConfiguration, localConfiguration);
        }

        static IssueTrackerConfiguration LoadGlobalConfiguration(
            IGlobalConfig globalConfig,
            RepositorySpec repSpec,
            string issueTrackerName,
            bool bAllowDownloadGlobalConfigFromServer)
        {
            // The file name comes from GetSuitableFileName, e.g. "Jira Cloud" gives
            // "jira_cloud.conf", inside the "issuetrackers" folder for the repository. The flag
            // lets the store fetch the global configuration from the server.
            string configurationPath =
                globalConfig.GetGlobalConfigFileNameForRepository(
                    repSpec,
                    TRACK_CONFIG_FOLDER,
                    IssueTrackerConfigurationWriter.GetSuitableFileName(issueTrackerName),
                    bAllowDownloadGlobalConfigFromServer);

            if (!File.Exists(configurationPath))
                return null;

            return ReadConfiguration(configurationPath);
        }

        static IssueTrackerConfiguration LoadLocalConfiguration(
            RepositorySpec repSpec,
            string issueTrackerName)
        {
            // Legacy settings win over the local file: they are saved as the all-repositories
            // configuration and returned without reading the local file.
            IssueTrackerConfiguration legacyConfiguration =
                LegacyConfigurationParser.GetLegacyConfiguration(issueTrackerName);

            if (legacyConfiguration != null)
            {
                IssueTrackerConfigurationWriter.SaveAllRepositoriesConfig(
                    repSpec, issueTrackerName, legacyConfiguration);

                return legacyConfiguration;
            }

            string localConfigPath = IssueTrackerLocalConfig.GetLocalConfigFileName(repSpec,
                IssueTrackerConfigurationWriter.GetSuitableFileName(issueTrackerName));

            if (!File.Exists(localConfigPath))
                return null;

            return ReadConfiguration(localConfigPath);
        }

        /// <summary>
        /// Global parameters are loaded first, keyed by name, and then local ones are applied. A
        /// local parameter whose name is new is always added. One that clashes replaces the global
        /// entry only when its IsGlobal is false. Example: global User=a and local User=b with
        /// IsGlobal=false gives User=b, while local IsGlobal=true keeps User=a. The working mode
        /// always comes from the local configuration.
        /// </summary>
        public static IssueTrackerConfiguration MergeConfiguration(
            IssueTrackerConfiguration globalConfig,
            IssueTrackerConfiguration localConfig)
        {
            if (globalConfig == null)
                return localConfig;

            if (localConfig == null)
                return globalConfig;

            Dictionary<string, IssueTrackerConfigurationParameter> mergedParams =
                new Dictionary<string, IssueTrackerConfigurationParameter>();

            foreach (IssueTrackerConfigurationParameter param in globalConfig.GetAllParameters())
            {
                // Add throws if the global configuration holds two parameters with the same name.
                mergedParams.Add(param.Name, param);
            }

            foreach (IssueTrackerConfigurationParameter param in localConfig.GetAllParameters())
            {
                if (!mergedParams.ContainsKey(param.Name))
                {
                    mergedParams.Add(param.Name, param);
                    continue;
                }

                if (!param.IsGlobal)
                    mergedParams[param.Name] = param;
            }

            return new IssueTrackerConfiguration(
                localConfig.WorkingMode,
                new List<IssueTrackerConfigurationParameter>(mergedParams.Values));
        }

        static IssueTrackerConfiguration ReadConfiguration(string filePath)
        {
            try
            {
                using (StreamReader reader = new StreamReader(filePath))
                {
                    string line;
                    // Counts every physical line, including blank and comment lines, so the
                    // numbers in error messages point at the real line in the file.
                    int lineCount = 0;
                    // A file with no WorkingMode line keeps the TaskOnBranch mode.
                    ExtensionWorkingMode mode = ExtensionWorkingMode.TaskOnBranch;
                    List<IssueTrackerConfigurationParameter> parameters =
                        new List<IssueTrackerConfigurationParameter>();

                    while ((line = reader.ReadLine()) != null)
                    {
                        lineCount++;
                        line = line.Trim();

                        if (IsEmptyOrCommentLine(line))
                            continue;

                        // Inline comments are cut only after the whole-line checks, so a line that
                        // starts with '#' is skipped entirely.
                        line = RemoveInLineComment(line);

                        if (IsWorkingModeLine(line))
                        {
                            mode = ParseWorkingMode(line);
                            continue;
                        }

                        // Any line that is neither a mode line nor a four-field parameter line
                        // aborts the whole read. The exception is caught below, so the caller
                        // simply gets null.
                        if (!IsParameterLine(line))
                            throw new Common.CmClientException(
                                "INCORRECT_EXTENSION_CONFIGURATION", lineCount, line);

                        parameters.Add(ParseParameter(line, lineCount));
                    }

                    return new IssueTrackerConfiguration(mode, parameters);
                }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Unable to load issue tracker configuration from file '{0}': {1}",
                    filePath, e.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Takes the text after the first '=' and parses it as an enum name with case counted, e.g.
        /// "WorkingMode=TaskOnBranch". An unknown name throws, and ReadConfiguration catches it.
        /// </summary>
        static ExtensionWorkingMode ParseWorkingMode(string line)
        {
            return (ExtensionWorkingMode)Enum.Parse(typeof(ExtensionWorkingMode),
                 line.Split(new char[] { '=' })[1]);
        }

        /// <summary>
        /// Parts may come in any order. Each part is split only at its first '=', so a value may
        /// contain '=', and it is then URL-unescaped to reverse the writer's escaping. An unknown
        /// key throws with the line number, and a part without '=' makes nameValuePart[1] go out of
        /// range. Both end up as a null configuration in ReadConfiguration.
        /// </summary>
        static IssueTrackerConfigurationParameter ParseParameter(string line, int lineNumber)
        {
            string[] parts = line.Split(new char[] { ';' });

            IssueTrackerConfigurationParameter parameter = new IssueTrackerConfigurationParameter();

            foreach (string currentPart in parts)
            {
                string[] nameValuePart = currentPart.TrimStart().Split(new char[] { '=' }, 2);
                string key = nameValuePart[0];
                string value = Uri.UnescapeDataString(nameValuePart[1]);

                switch (key)
                {
                    case "Name":
                        parameter.Name = value;
                        break;
                    case "Value":
                        parameter.Value = value;
                        break;
                    case "Type":
                        parameter.Type = (IssueTrackerConfigurationParameterType)Enum.Parse(
                                typeof(IssueTrackerConfigurationParameterType), value);
                        break;
                    case "IsGlobal":
                        parameter.IsGlobal = bool.Parse(value);
                        break;
                    default:
                        throw new Common.CmClientException(
                            "INCORRECT_EXTENSION_CONFIGURATION_PARAMETER", lineNumber, line);
                }
            }

            return parameter;
        }

        /// <summary>
        /// Cuts the line at its first '#', e.g. "Name=a;Value=b # note" keeps "Name=a;Value=b ".
        /// When that '#' directly follows '/', the whole line is kept unchanged.
        /// </summary>
        static string RemoveInLineComment(string line)
        {
            int commentIndex = line.IndexOf(COMMENT_SEPARATOR);

            if (commentIndex < 0)
                return line;

            if (commentIndex > 0 && line[commentIndex - 1] == '/')
                return line;

            return line.Substring(0, commentIndex);
        }

        static bool IsEmptyOrCommentLine(string line)
        {
            return line == string.Empty || line.StartsWith(COMMENT_SEPARATOR);
        }

        static bool IsWorkingModeLine(string trimmedLine)
        {
            return trimmedLine.StartsWith(WORKING_MODE_PREFIX);
        }

        /// <summary>
        /// Requires exactly four ';'-separated pieces and each key text somewhere in the line, not
        /// necessarily at the start of a piece. Escaped values cannot add extra ';' because the
        /// writer encodes them.
        /// </summary>
        static bool IsParameterLine(string trimmedLine)
        {
            return trimmedLine.Split(';').Length == 4
                && trimmedLine.Contains(PARAMETER_NAME)
                && trimmedLine.Contains(PARAMETER_VALUE)
                && trimmedLine.Contains(PARAMETER_TYPE)
                && trimmedLine.Contains(PARAMETER_IS_GLOBAL);
        }

        const string COMMENT_SEPARATOR = "#";
        const string ALL_REPOSITORIES_NAME = "allrepos";
        const string TRACK_CONFIG_FOLDER = "issuetrackers";
        const string WORKING_MODE_PREFIX = "WorkingMode=";
        const string PARAMETER_NAME = "Name=";
        const string PARAMETER_VALUE = "Value=";
        const string PARAMETER_TYPE = "Type=";
        const string PARAMETER_IS_GLOBAL = "IsGlobal=";

        static readonly ILog mLog = LogManager.GetLogger("IssueTrackerConfiguration");
    }
}
