// Stand-in for the task operations of an issue-tracker extension: reads and writes the
// statuses of the issues in the tracker's file (IssueFile).
using System;
using System.Collections.Generic;

using Codice.Client.IssueTracker;

namespace TrackerExtension
{
    public class TaskOperations : IDevOpsTaskOperations
    {
        internal TaskOperations(string host, string projectKey)
        {
            mFile = new IssueFile(host);
            mProjectKey = projectKey;
        }

        public string GetStatus(string taskId)
        {
            string[] issue = mFile.Find(mFile.Read(), taskId);
            return issue == null ? null : issue[IssueFile.STATUS];
        }

        public bool UpdateStatus(string taskId, string newStatus)
        {
            List<string[]> issues = mFile.Read();
            string[] issue = mFile.Find(issues, taskId);

            if (issue == null)
                return false;

            issue[IssueFile.STATUS] = newStatus;
            mFile.Write(issues);
            return true;
        }

        public List<string> FindTaskIdsByStatus(string status)
        {
            List<string> result = new List<string>();

            foreach (string[] issue in mFile.Read())
            {
                if (!issue[IssueFile.KEY].StartsWith(mProjectKey + "-",
                        StringComparison.OrdinalIgnoreCase))
                    continue;

                if (string.Equals(issue[IssueFile.STATUS], status,
                        StringComparison.OrdinalIgnoreCase))
                    result.Add(issue[IssueFile.KEY]);
            }

            return result;
        }

        public bool CheckConnection()
        {
            // An unreachable tracker (no such file) throws, as a failed connection does.
            mFile.Read();
            return true;
        }

        readonly IssueFile mFile;
        readonly string mProjectKey;
    }
}
