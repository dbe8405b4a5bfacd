/*
 * Builds the plain changeset log with a single changesets query, then filters the rows client-side
 * to the range strictly after fromCs and up to toCs. There is no parent or merge walk, and the
 * base class sorts the resulting list.
 */
using System.Collections.Generic;
using System.Collections;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Log
{
    internal class LogChangesetsDataProvider : LogDataProvider
    {
        internal LogChangesetsDataProvider(
            WorkspaceInfo wkInfo, RepositoryInfo repInfo)
            : base(wkInfo, repInfo)
        {
        }

        protected override List<ChangesetExtendedInfo> GetCsets(
            ChangesetInfo fromCs, ChangesetInfo toCs, LogOptions options)
        {
            // A result that is null or lacks exactly one result set makes this return null, which
            // GetChangesetList treats as no changesets.
            QueryResult result = GetChangesetsData(fromCs, toCs, options);

            if (!IsValidQueryResult(result))
                return null;

            return GetChangesetsFromQueryResult(
                result.Result[0], fromCs, toCs);
        }

        QueryResult GetChangesetsData(
            ChangesetInfo fromCs, ChangesetInfo toCs, LogOptions options)
        {
            FindQueryCmdImpl findQueryCmd = new FindQueryCmdImpl(mWkInfo, null, null);

            LogQueryBuilder builder = new LogQueryBuilder(mRepInfo);

            return findQueryCmd.FindQuery(mRepInfo,
                builder.GetChangesetsQuery(fromCs, toCs, options), null);
        }

        /// <summary>
        /// The query narrows rows only roughly; this pass applies the exact from/to rule, including
        /// the id tie-break for equal timestamps. It also drops fromCs itself, which the query's
        /// inclusive date bound still returns.
        /// </summary>
        List<ChangesetExtendedInfo> GetChangesetsFromQueryResult(
            IList csets, ChangesetInfo fromCs, ChangesetInfo toCs)
        {
            List<ChangesetExtendedInfo> result =
                new List<ChangesetExtendedInfo>(csets.Count);

            foreach (ChangesetExtendedInfo cs in csets)
            {
                if (!IsNewerThanFrom(cs, fromCs))
                    continue;

                if (!IsOlderOrEqualThanTo(cs, toCs))
                    continue;

                result.Add(cs);
            }

            return result;
        }
    }
}
