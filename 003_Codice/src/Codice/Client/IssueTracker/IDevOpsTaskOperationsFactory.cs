using System.Collections.Generic;

namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// Entry point of a plugin assembly that offers task operations.
    /// </summary>
    public interface IDevOpsTaskOperationsFactory
    {
        IDevOpsTaskOperations GetDevOpsTaskOperations(
            List<IssueTrackerConfigurationParameter> parameters);
    }
}
