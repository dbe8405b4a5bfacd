using System.Collections.Generic;

namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// Task operations of an issue tracker plugin.
    /// </summary>
    public interface IDevOpsTaskOperations
    {
        string GetStatus(string taskId);

        bool UpdateStatus(string taskId, string newStatus);

        List<string> FindTaskIdsByStatus(string status);

        bool CheckConnection();
    }
}
