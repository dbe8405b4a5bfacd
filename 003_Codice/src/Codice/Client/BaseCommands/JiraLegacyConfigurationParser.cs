/*
 * Converts a legacy jiraextension.conf file into the generic IssueTrackerConfiguration.
 * GetLegacyConfiguration asks LegacyConfigurationParser to load and deserialize the file.
 * ConvertToNewParameters then maps each field onto a named, typed parameter, and
 * GetFormattedMapping flattens the field mappings into one string. A null result means no legacy
 * configuration was loaded, which callers can tell apart from a configuration with empty values.
 */
using System.Collections.Generic;

using Codice.Client.IssueTracker;

namespace Codice.Client.BaseCommands
{
    internal static class JiraLegacyConfigurationParser
    {
        internal static IssueTrackerConfiguration GetLegacyConfiguration()
        {
            JiraExtensionConfiguration jiraConf = LegacyConfigurationParser.LoadLocalConfig<
                JiraExtensionConfiguration>(CONF_FILE_NAME);

            // LoadLocalConfig returns null when the path is unknown, the file is missing or
            // deserialization fails, and no configuration is built in any of those cases.
            if (jiraConf == null)
                return null;

            // WorkingMode becomes part of the configuration itself rather than one of the
            // parameters.
            return new IssueTrackerConfiguration(
                jiraConf.WorkingMode,
                ConvertToNewParameters(jiraConf));
        }

        static List<IssueTrackerConfigurationParameter> ConvertToNewParameters(
            JiraExtensionConfiguration jiraConf)
        {
            List<IssueTrackerConfigurationParameter> parameters =
                new List<IssueTrackerConfigurationParameter>();

            if (jiraConf == null)
                return parameters;

            // The order of the Add calls fixes the order of the parameter list. The last argument
            // is a per-parameter boolean flag: true for host, branch prefix, project key, custom
            // field id, the LDAP flag and the REST and SOAP URLs, and false for user name,
            // password, fields mapping and task URL.
            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_HOST,
                jiraConf.HttpUrl,
                IssueTrackerConfigurationParameterType.Url,
                true));

            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_USER_NAME,
                jiraConf.User,
                IssueTrackerConfigurationParameterType.String,
                false));

            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_PASSWORD,
                jiraConf.Password,
                IssueTrackerConfigurationParameterType.Password,
                false));

            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_BRANCH_PREFIX,
                jiraConf.BranchPrefix,
                IssueTrackerConfigurationParameterType.BranchName,
                true));

            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_PROJECT_KEY,
                jiraConf.ProjectKey,
                IssueTrackerConfigurationParameterType.Project,
                true));

            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_CUSTOM_FIELD_ID,
                jiraConf.CustomFieldId,
                IssueTrackerConfigurationParameterType.Project,
                true));

            // The boolean is stored as text through bool.ToString, so the value is "True" or
            // "False".
            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_USE_LDAP_CREDENTIALS_IF_AVAILABLE,
                jiraConf.UseLdapCredentialsIfAvailable.ToString(),
                IssueTrackerConfigurationParameterType.Boolean,
                true));

            // All field mappings collapse into a single string value produced by
            // GetFormattedMapping.
            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_FIELDS_MAPPING,
                GetFormattedMapping(jiraConf.FieldMappings),
                IssueTrackerConfigurationParameterType.Project,
                false));

            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_REST_URL,
                jiraConf.RestUrl,
                IssueTrackerConfigurationParameterType.Project,
                true));

            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_SOAP_URL,
                jiraConf.SoapUrl,
                IssueTrackerConfigurationParameterType.Project,
                true));

            parameters.Add(new IssueTrackerConfigurationParameter(
                PARAMETER_TASK_URL,
                jiraConf.TaskUrl,
                IssueTrackerConfigurationParameterType.Project,
                false));

            return parameters;
        }

        /// <summary>
        /// Joins each mapping as From-&gt;To with MAPPING_SEPARATOR between entries. For example,
        /// maps a/b and c/d give "a-&gt;b|c-&gt;d". Both a null array and an empty array give an
        /// empty string.
        /// </summary>
        static string GetFormattedMapping(Map[] mappings)
        {
            if (mappings == null)
                return string.Empty;

            string result = string.Empty;
            foreach (Map sync in mappings)
            {
                // Each formatted entry contains at least "->", so result is non-empty after the
                // first entry and the separator goes before every entry but the first.
                if (result != string.Empty)
                    result += MAPPING_SEPARATOR;

                result += string.Format("{0}->{1}", sync.From, sync.To);
            }
            return result;
        }

        /// <summary>
        /// Names under which the converted values are stored in the new configuration, and
        /// therefore the keys later readers look for.
        /// </summary>
        const string PARAMETER_HOST = "Host";
        const string PARAMETER_USER_NAME = "User name";
        const string PARAMETER_PASSWORD = "Password";
        const string PARAMETER_BRANCH_PREFIX = "Branch prefix";
        const string PARAMETER_PROJECT_KEY = "Project Key";
        const string PARAMETER_CUSTOM_FIELD_ID = "Custom Field ID";
        const string PARAMETER_USE_LDAP_CREDENTIALS_IF_AVAILABLE = "Use LDAP credentials if available";
        const string PARAMETER_FIELDS_MAPPING = "Fields mapping";
        const string PARAMETER_REST_URL = "REST URL";
        const string PARAMETER_SOAP_URL = "SOAP URL";
        const string PARAMETER_TASK_URL = "Task URL";

        const string MAPPING_SEPARATOR = "|";
        const string CONF_FILE_NAME = "jiraextension.conf";
    }
}
