/*
 * Runs a replication-log query, either for a whole repository or for one branch, and returns the
 * entries of the first result set sorted from oldest to newest UTC timestamp.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Replication
{
    public static class ReplicationQuerier
    {
        public static ReplicationLogEntryInfo[] GetSortedReplicationLogsFromRepository(
            RepositoryInfo repInfo)
        {
            string queryAll = QUERY_ALL_REPLICATION;

            QueryResult queryResult = new BaseCommandsImpl().FindQuery(repInfo, queryAll, null);

            return ProcessQueryResult(queryResult);
        }

        public static ReplicationLogEntryInfo[] GetSortedReplicationLogsFromBranch(
            RepositoryInfo repInfo, long brId)
        {
            // The branch id is formatted into the query text as a number.
            string queryBranchReplication = string.Format(QUERY_BRANCH_REPLICATION, brId);

            QueryResult queryResult = new BaseCommandsImpl().
                FindQuery(repInfo, queryBranchReplication, null);

            return ProcessQueryResult(queryResult);
        }

        static ReplicationLogEntryInfo[] ProcessQueryResult(QueryResult queryResult)
        {
            // No result sets gives an empty array, never null.
            if (queryResult.Result == null || queryResult.Result.Length == 0)
                return new ReplicationLogEntryInfo[0];

            // Only the first result set is read. The foreach casts every element to
            // ReplicationLogEntryInfo and throws if one is of another type.
            System.Collections.ICollection resultEntries =
                queryResult.Result[0];

            List<ReplicationLogEntryInfo> entries = new List<ReplicationLogEntryInfo>(resultEntries.Count);
            foreach (ReplicationLogEntryInfo entry in resultEntries)
                entries.Add(entry);

            // List.Sort is not stable, so entries with equal timestamps may come back in any
            // order.
            entries.Sort(new ReplicationLogEntryDateComparer());

            return entries.ToArray();
        }

        class ReplicationLogEntryDateComparer : IComparer<ReplicationLogEntryInfo>
        {
            public int Compare(ReplicationLogEntryInfo x, ReplicationLogEntryInfo y)
            {
                return System.DateTime.Compare(x.UtcTimeStamp, y.UtcTimeStamp);
            }
        }

        const string QUERY_ALL_REPLICATION = "find replicationlog";

        const string QUERY_BRANCH_REPLICATION = "find replicationlog where branch={0}";

    }
}
