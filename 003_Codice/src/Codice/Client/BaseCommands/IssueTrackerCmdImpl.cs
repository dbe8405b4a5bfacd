/*
 * Runs issue tracker operations (read or change a task's status, list tasks by status, test the
 * connection) through whichever installed extension matches a given tracker name. Each public
 * method turns the caller's name/value dictionary into a list of configuration parameters, then
 * resolves an IDevOpsTaskOperations object from the matching extension DLL, and makes one call on
 * it. The operations object is built again on every call, and nothing is cached between calls. If
 * the tracker cannot be found or does not support these operations, a NotSupportedException with a
 * localised message is thrown.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.IssueTracker;
using Codice.Client.Commands;
using Codice.Client.IssueTracker;

namespace Codice.Client.BaseCommands
{
    public class IssueTrackerCmdImpl : CmdImpl
    {
        public IssueTrackerCmdImpl(ICmdNotifier notifier) 
            : base(notifier) 
        {
        }

        public string GetStatus(
            string issueTrackerName,
            string taskId,
            Dictionary<string, string> parameters)
        {
            List<IssueTrackerConfigurationParameter> issueTrackerParameters =
                BuildIssueTrackerParameters(parameters);

            // Example: GetStatus("Jira", "PRJ-12", {"User":"x"}) loads the Jira extension's
            // operations with one String parameter and returns its status text for task "PRJ-12".
            return GetDevOpsTaskOperations(issueTrackerName, issueTrackerParameters).
                GetStatus(taskId);
        }

        public bool UpdateStatus(
            string issueTrackerName,
            string taskId,
            string newStatus,
            Dictionary<string, string> parameters)
        {
            List<IssueTrackerConfigurationParameter> issueTrackerParameters =
                BuildIssueTrackerParameters(parameters);

            return GetDevOpsTaskOperations(issueTrackerName, issueTrackerParameters).
                UpdateStatus(taskId, newStatus);
        }

        public List<string> FindIssuesByStatus(
            string issueTrackerName,
            string status,
            Dictionary<string, string> parameters)
        {
            List<IssueTrackerConfigurationParameter> issueTrackerParameters =
                BuildIssueTrackerParameters(parameters);

            return GetDevOpsTaskOperations(issueTrackerName, issueTrackerParameters).
                FindTaskIdsByStatus(status);
        }

        public bool CheckConnection(
            string issueTrackerName,
            Dictionary<string, string> parameters)
        {
            List<IssueTrackerConfigurationParameter> issueTrackerParameters =
                BuildIssueTrackerParameters(parameters);

            return GetDevOpsTaskOperations(issueTrackerName, issueTrackerParameters).
                CheckConnection();
        }

        /// <summary>
        /// Resolves the operations object in three steps: find the extension by name, load its
        /// factory from the DLL, then ask the factory for operations. A failure at any step throws
        /// the same NotSupportedException.
        /// </summary>
        IDevOpsTaskOperations GetDevOpsTaskOperations(
            string issueTrackerName,
            List<IssueTrackerConfigurationParameter> parameters)
        {
            ExtensionConfigurationLoader[]
                extensions = ExtensionConfigurationReader.ReadExistingExtensions();

            ExtensionConfigurationLoader
                issueTrackerExtension = null;

            for (int  i = 0; i < extensions.Length; i++)
            {
                // The name comparison ignores case. The loop does not stop at a hit, so if several
                // extensions share a name, the last one in the list is used.
                if (string.Compare(extensions[i].GetName(), issueTrackerName, true) != 0)
                {
                    continue;
                }

                issueTrackerExtension = extensions[i];
            }

            if (issueTrackerExtension == null)
                throw BuildNotSupportedExtensionException(issueTrackerName);

            // Returns null when the DLL has no type implementing the operations factory interface
            // with a public parameterless constructor, which the next check turns into an
            // exception.
            IDevOpsTaskOperationsFactory devOpsTaskOperationsFactory =
                IssueTrackerExtension.GetDevOpsTaskOperationsFactory(
                    issueTrackerExtension.GetExtensionDllFullPath());

            if (devOpsTaskOperationsFactory == null)
                throw BuildNotSupportedExtensionException(issueTrackerName);

            IDevOpsTaskOperations result =
                devOpsTaskOperationsFactory.GetDevOpsTaskOperations(parameters);

            if (result == null)
                throw BuildNotSupportedExtensionException(issueTrackerName);

            return result;
        }

        static System.Exception BuildNotSupportedExtensionException(string issueTrackerName)
        {
            return new System.NotSupportedException(
                string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.IssueTrackerNotSupported), issueTrackerName));
        }

        /// <summary>
        /// Every entry becomes a String-typed parameter with the fourth constructor argument set to
        /// true, whatever the key. The dictionary must not be null, because its Count is read
        /// first. An empty dictionary gives an empty list.
        /// </summary>
        static List<IssueTrackerConfigurationParameter> BuildIssueTrackerParameters(
            Dictionary<string, string> parameters)
        {
            List<IssueTrackerConfigurationParameter> result =
                new List<IssueTrackerConfigurationParameter>(parameters.Count);

            foreach (KeyValuePair<string, string> param in parameters)
                result.Add(new IssueTrackerConfigurationParameter(param.Key,
                    param.Value, IssueTrackerConfigurationParameterType.String, true));

            return result;
        }
    }
}
