using System.Collections.Generic;

namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// What an issue tracker plugin implements; loaded from the assembly that the client
    /// configuration names.
    /// </summary>
    public interface IPlasticIssueTrackerExtension
    {
        string GetExtensionName();

        void Connect();

        void Disconnect();

        PlasticTask GetTaskForBranch(string fullBranchName);

        void LogCheckinResult(PlasticChangeset changeset, List<PlasticTask> tasks);

        void UpdateLinkedTasksToChangeset(PlasticChangeset changeset, List<string> tasks);
    }
}
