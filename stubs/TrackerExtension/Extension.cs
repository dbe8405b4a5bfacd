// Stand-in for an issue-tracker extension: linking tasks to a changeset (by cm linktask or by a
// check-in) records the changeset on those issues of the tracker's file (IssueFile).
using System;
using System.Collections.Generic;

using Codice.Client.IssueTracker;

namespace TrackerExtension
{
    public class Extension : IPlasticIssueTrackerExtension
    {
        internal Extension(IssueTrackerConfiguration configuration)
        {
            foreach (IssueTrackerConfigurationParameter parameter in configuration.GetAllParameters())
            {
                if (string.Equals(parameter.Name, "host", StringComparison.OrdinalIgnoreCase))
                    mFile = new IssueFile(parameter.Value);
            }
        }

        public string GetExtensionName()
        {
            return ExtensionFactory.NAME;
        }

        public void Connect()
        {
        }

        public void Disconnect()
        {
        }

        // The task of a branch is the issue whose key is the branch's last name (/main/PRJ-7).
        public PlasticTask GetTaskForBranch(string fullBranchName)
        {
            string name = fullBranchName.Substring(fullBranchName.LastIndexOf('/') + 1);
            string[] issue = mFile.Find(mFile.Read(), name);

            if (issue == null)
                return null;

            PlasticTask task = new PlasticTask();
            task.Id = issue[IssueFile.KEY];
            return task;
        }

        public void LogCheckinResult(PlasticChangeset changeset, List<PlasticTask> tasks)
        {
            List<string> ids = new List<string>();

            foreach (PlasticTask task in tasks)
                ids.Add(task.Id);

            UpdateLinkedTasksToChangeset(changeset, ids);
        }

        public void UpdateLinkedTasksToChangeset(PlasticChangeset changeset, List<string> tasks)
        {
            List<string[]> issues = mFile.Read();
            string link = string.Format("cs:{0}@{1}@{2}",
                changeset.Id, changeset.Repository, changeset.RepositoryServer);

            for (int i = 0; i < issues.Count; i++)
            {
                if (!tasks.Contains(issues[i][IssueFile.KEY]))
                    continue;

                List<string> issue = new List<string>(issues[i]);
                if (issue.Count <= IssueFile.LINKS)
                    issue.Add(link);
                else if (!issue[IssueFile.LINKS].Split(' ').Contains(link))
                    issue[IssueFile.LINKS] += " " + link;
                issues[i] = issue.ToArray();
            }

            mFile.Write(issues);
        }

        readonly IssueFile mFile;
    }
}
