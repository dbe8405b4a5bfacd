/*
 * Converts a legacy mantisextension.conf file into the generic IssueTrackerConfiguration,
 * following the same steps as JiraLegacyConfigurationParser.
 * LegacyConfigurationParser.LoadLocalConfig reads and retires the file, and ConvertToNewParameters
 * maps five of its values onto named, typed parameters. A null result means no legacy
 * configuration was loaded.
 */
using System.Collections.Generic;

using Codice.Client.IssueTracker;

namespace Codice.Client.BaseCommands
{
    internal static class MantisLegacyConfigurationParser
    {
        internal static IssueTrackerConfiguration GetLegacyConfiguration()
        {
            MantisExtensionConfiguration mantisConf = LegacyConfigurationParser.LoadLocalConfig<
                MantisExtensionConfiguration>(CONF_FILE_NAME);

            // Null covers a missing file and a file that failed to deserialize, and no
            // configuration is produced in either case.
            if (mantisConf == null)
                return null;

            // WorkingMode goes to the configuration itself, not into the parameter list.
            return new IssueTrackerConfiguration(
                mantisConf.WorkingMode,
                ConvertToNewParameters(mantisConf));
        }

        static List<IssueTrackerConfigurationParameter>
            ConvertToNewParameters(MantisExtensionConfiguration mantisConf)
        {
            List<IssueTrackerConfigurationParameter> parameters =
                new List<IssueTrackerConfigurationParameter>();

            if (mantisConf == null)
                return parameters;

            // Parameters are added in a fixed order, and each one passes false as its final flag.
            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_MANTIS_BASE_URL,
                mantisConf.MantisBaseUrl,
                IssueTrackerConfigurationParameterType.Url,
                false));

            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_BRANCH_PREFIX,
                mantisConf.BranchPrefix,
                IssueTrackerConfigurationParameterType.BranchName,
                false));

            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_PLASTIC_PHP_PATH,
                mantisConf.PlasticPHP,
                IssueTrackerConfigurationParameterType.Project,
                false));

            // ShowBugPHP is copied with its {0} placeholder intact.
            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_SHOW_BUG_CGI_PATH,
                mantisConf.ShowBugPHP,
                IssueTrackerConfigurationParameterType.Project,
                false));

            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_ENCODING,
                mantisConf.Encoding,
                IssueTrackerConfigurationParameterType.Project,
                false));

            return parameters;
        }

        /// <summary>
        /// Names under which the values are stored. "Branch prefix" is the same name the jira
        /// parser uses.
        /// </summary>
        const string PARAMETER_MANTIS_BASE_URL = "Mantis Base URL";
        const string PARAMETER_BRANCH_PREFIX = "Branch prefix";
        const string PARAMETER_PLASTIC_PHP_PATH = "Plastic PHP path";
        const string PARAMETER_SHOW_BUG_CGI_PATH = "Show bug CGI path";
        const string PARAMETER_ENCODING = "Encoding";

        const string CONF_FILE_NAME = "mantisextension.conf";
    }
}
