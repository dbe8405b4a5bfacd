// Stand-in for the entry point of an issue-tracker extension that offers task operations:
// cm finds it by its interface and passes the --user, --password, --host and --projectkey values.
using System.Collections.Generic;

using Codice.Client.IssueTracker;

namespace TrackerExtension
{
    public class TaskOperationsFactory : IDevOpsTaskOperationsFactory
    {
        public IDevOpsTaskOperations GetDevOpsTaskOperations(
            List<IssueTrackerConfigurationParameter> parameters)
        {
            string host = null;
            string projectKey = string.Empty;

            foreach (IssueTrackerConfigurationParameter parameter in parameters)
            {
                if (parameter.Name == "host")
                    host = parameter.Value;
                if (parameter.Name == "projectkey")
                    projectKey = parameter.Value;
            }

            return new TaskOperations(host, projectKey);
        }
    }
}
