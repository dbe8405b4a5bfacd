/*
 * Finds the branches that belong to an issue-tracker task. The issue tracker configured for the
 * workspace supplies its branch prefixes, and the task id is split into the prefix it used and a
 * task number. A find query then fetches every branch whose name ends with that number. The
 * candidates are kept only if their lowercased short name is that prefix followed by the number,
 * allowing leading zeros. Matches come back as branch and repository pairs with duplicates
 * dropped, or as null when nothing matches.
 */
using System.Collections;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Class for retrieving task branches associated with a given task id.
    /// </summary>
    public class GetTaskBranchesCmdImpl : CmdImpl
    {
        public GetTaskBranchesCmdImpl(ICmdNotifier notifier) : base(notifier)
        { }

        public List<TaskBranchResult> GetTaskBranches(WorkspaceInfo wkInfo, string taskId)
        {
            List<string> prefixes = IssueTrackerExtensionCache.GetIssueTracker(Config.GlobalConfig.Instance, wkInfo).
                GetBranchPrefixes();
            string prefixUsed;
            // prefixUsed receives the prefix that matched the task id; it and the extracted number
            // are the only inputs the later filter compares against.
            string taskNumber = IssueTrackerExtensionTaskIdParser.ExtractTaskNumberUsingPrefixes(taskId, prefixes, out prefixUsed);
            QueryResult[] candidates = GetCandidates(wkInfo, taskNumber);
            return FilterCandidates(candidates, prefixUsed, taskNumber);
        }

        /// <summary>
        /// Retrieve all branches ending with the given task number.
        /// </summary>
        QueryResult[] GetCandidates(WorkspaceInfo wkInfo, string taskNumber)
        {
            // Single quotes are stripped so the number cannot end the quoted pattern early. A null
            // number formats as nothing, giving the pattern '%', which matches every branch name.
            string query = string.Format("find branch where name like '%{0}'",
                taskNumber == null ? null : taskNumber.Replace("'", string.Empty));
            FindQueryCmdImpl cmd = new FindQueryCmdImpl(wkInfo, mCmdNotifier, null);
            return cmd.FindQuery(new string[] { query }, null);
        }

        /// <summary>
        /// Compare all candidates branches against the task number extracted from the task id.
        /// </summary>
        private List<TaskBranchResult> FilterCandidates(QueryResult[] candidates, string taskPrefix, string taskNumber)
        {
            List<TaskBranchResult> results = new List<TaskBranchResult>();
            for (int i = 0; i < candidates.Length; i++)
            {
                QueryResult qResult = candidates[i];
                AddTaskConfResults(results, taskPrefix, taskNumber, qResult);
            }

            // if no branches were found, we return null
            if (results.Count == 0)
                return null;

            return results;
        }

        private void AddTaskConfResults(List<TaskBranchResult> results, string taskPrefix, string taskNumber, QueryResult qResult)
        {
            // Result and RepInfos are parallel arrays: entry i of Result lists the branches found
            // in repository i.
            for (int i = 0; i < qResult.Result.Length; i++)
            {
                RepositoryInfo rep = qResult.RepInfos[i];

                IList branches = qResult.Result[i];

                foreach (BranchInfo br in branches)
                {
                    string branchName = Codice.Client.GetBranchName.FromFullBranchName(br.Name).ToLower();
                    // The prefix is compared, as given, against the lowercased short name.
                    if(!branchName.StartsWith(taskPrefix))
                        continue;

                    // For example, with prefix "task" and number "42", a short name of "task0042"
                    // leaves "0042" after the prefix, which trims to "42" and matches.
                    if (branchName.Substring(taskPrefix.Length).TrimStart('0').Equals(taskNumber, System.StringComparison.OrdinalIgnoreCase))
                    {
                        AddBranch(results, br, rep);
                    }
                }
            }
        }

        private void AddBranch(List<TaskBranchResult> results, BranchInfo br, RepositoryInfo rep)
        {
            if (Exists(results, br, rep))
                return;

            TaskBranchResult ret = new TaskBranchResult();
            ret.Branch = br;
            ret.Repository = rep;
            results.Add(ret);
        }

        /// <summary>
        /// A branch counts as already present only when both the repository (by Equals) and the
        /// branch id match, so the same id in another repository is kept.
        /// </summary>
        private bool Exists(List<TaskBranchResult> results, BranchInfo br, RepositoryInfo rep)
        {
            foreach (TaskBranchResult result in results)
            {
                if (!result.Repository.Equals(rep))
                    continue;

                if (result.Branch.Id == br.Id)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Pairs a matching branch with the repository where the query found it.
    /// </summary>
    public class TaskBranchResult
    {
        public BranchInfo Branch;
        public RepositoryInfo Repository;
    }
}
