/*
 * Builds the text of the changeset and merge find queries for the log, each as a where clause with
 * a range filter followed by the repository clause. The range is either the single to changeset,
 * when no from is given and FromTheBeginning is off, or a date filter built from the from and to
 * timestamps.
 */
using System;
using System.Text;

using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Log
{
    /// <summary>
    /// Utility class to generate the queries to get log information.
    /// </summary>
    internal class LogQueryBuilder
    {
        internal LogQueryBuilder(RepositoryInfo repInfo)
        {
            mRepInfo = repInfo;
        }

        /// <summary>
        /// For example, with no fromCs, toCs id 42 and options None, the result is "find changeset
        /// where changesetid = 42 and branch = " followed by toCs's branch id and then the
        /// repository clause.
        /// </summary>
        internal string GetChangesetsQuery(
            ChangesetInfo fromCs, ChangesetInfo toCs, LogOptions options)
        {
            StringBuilder query = new StringBuilder();
            query.Append("find changeset where");

            AddChangesetsRangeFilter(query, fromCs, toCs, options);
            // The branch clause is added unless NoBranch or OnlyISeeAncestors is set, and only
            // when at least one end exists. It uses toCs's branch when toCs is given, and fromCs's
            // otherwise.
            if (OnlyChangesetBranch(options) && (fromCs != null || toCs != null)) {
                query.AppendFormat(" and branch = {0}",
                    (toCs == null) ? fromCs.BranchId : toCs.BranchId);
            }

            AddRepositoryClause(query);
            return query.ToString();
        }

        internal string GetMergesQuery(
            ChangesetInfo fromCs, ChangesetInfo toCs, LogOptions options)
        {
            StringBuilder query = new StringBuilder();
            query.Append("find merges where");

            AddMergeRangeFilter(query, fromCs, toCs, options);
            AddRepositoryClause(query);

            return query.ToString();
        }

        void AddMergeRangeFilter(
            StringBuilder query, ChangesetInfo fromCs, ChangesetInfo toCs,
            LogOptions options)
        {
            if (OnlyToChangeset(fromCs, toCs, options)) {
                // In this case the merges query asks only for merges into the to changeset.
                query.AppendFormat(" dstchangeset={0}", toCs.ChangesetId);
            } else AddDateFilter(query, fromCs, toCs);
        }

        void AddChangesetsRangeFilter(
            StringBuilder query, ChangesetInfo fromCs, ChangesetInfo toCs,
            LogOptions options)
        {
            if (OnlyToChangeset(fromCs, toCs, options)) {
                query.AppendFormat(" changesetid = {0}", toCs.ChangesetId);
            } else AddDateFilter(query, fromCs, toCs);
        }

        /// <summary>
        /// With no ends, the filter covers changesets after the local date 30 days ago, written as
        /// a short date string. Otherwise the local timestamps are written in round-trip "O"
        /// format, either between both ends or as an inclusive bound on the one end given. Only one
        /// of the last two appends can run, because the both-present case returned above.
        /// </summary>
        void AddDateFilter(
            StringBuilder query, ChangesetInfo fromCs, ChangesetInfo toCs)
        {
            if (fromCs == null && toCs == null) 
            {
                var fromDate =
                    (DateTime.Now - new TimeSpan(30, 0, 0, 0)).Date;

                query.AppendFormat(" date > '{0}'", fromDate.ToShortDateString());

                return;
            }

            if (fromCs != null && toCs != null)
            {
                query.AppendFormat(" date between '{0}' and '{1}'",
                    fromCs.LocalTimeStamp.ToString("O"),
                    toCs.LocalTimeStamp.ToString("O"));

                return;
            }

            if (toCs != null)
                query.AppendFormat(" date <= '{0}'", toCs.LocalTimeStamp.ToString("O"));

            if (fromCs != null)
                query.AppendFormat(" date >= '{0}'", fromCs.LocalTimeStamp.ToString("O"));
        }

        void AddRepositoryClause(StringBuilder query)
        {
            query.AppendFormat(" on repository '{0}'",
                mRepInfo.GetRepSpec().ToDisplayString());
        }

        bool OnlyChangesetBranch(LogOptions options)
        {
            return !LogOptionsChecker.IsOptionEnabled(LogOptions.NoBranch, options) &&
                !LogOptionsChecker.IsOptionEnabled(LogOptions.OnlyISeeAncestors, options);
        }

        /// <summary>
        /// True when only toCs is known and FromTheBeginning is off, so the query targets that
        /// single changeset instead of everything up to it.
        /// </summary>
        bool OnlyToChangeset(ChangesetInfo fromCs, ChangesetInfo toCs, LogOptions options)
        {
            return fromCs == null &&
                toCs != null &&
                !LogOptionsChecker.IsOptionEnabled(
                    LogOptions.FromTheBeginning, options);
        }

        RepositoryInfo mRepInfo;
    }
}
