/*
 * Serves as the base for the log providers: subclasses supply GetCsets, and GetChangesetList wraps
 * it by turning null or empty into null and sorting longer lists newest first with
 * ChangesetsSorter. The range helpers compare by UTC timestamp and break ties by changeset id.
 */
using System;

using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Log
{
    /// <summary>
    /// Abstract provider for the log data.
    /// Depending on the user selection (whether ancestors or not) the
    /// data will be computed differently.
    /// </summary>
    internal abstract class LogDataProvider
    {
        protected WorkspaceInfo mWkInfo;
        protected RepositoryInfo mRepInfo;

        protected abstract List<ChangesetExtendedInfo> GetCsets(
            ChangesetInfo fromCs, ChangesetInfo toCs, LogOptions options);

        internal LogDataProvider(WorkspaceInfo wkInfo, RepositoryInfo repInfo)
        {
            mWkInfo = wkInfo;
            mRepInfo = repInfo;
        }

        internal IList<ChangesetExtendedInfo> GetChangesetList(
            ChangesetInfo fromCs, ChangesetInfo toCs, LogOptions options)
        {
            List<ChangesetExtendedInfo> changes = GetCsets(fromCs, toCs, options);

            if (changes == null ||
                changes.Count == 0)
                return null;

            // A single item needs no sort.
            if (changes.Count == 1)
                return changes;

            changes.Sort(new ChangesetsSorter());

            return changes;
        }

        /// <summary>
        /// Strict lower bound, where a null fromCs accepts all. For a from changeset at 10:00 with
        /// id 5, a changeset at 10:00 with id 6 passes and id 5 fails, so fromCs itself is
        /// excluded.
        /// </summary>
        protected bool IsNewerThanFrom(
            ChangesetExtendedInfo cs, ChangesetInfo fromCs)
        {
            if (fromCs == null)
                return true;

            switch (DateTime.Compare(cs.UtcTimeStamp, fromCs.UtcTimeStamp))
            {
                case -1:
                    return false;
                case 1:
                    return true;
            }

            return cs.ChangesetId > fromCs.ChangesetId;
        }

        /// <summary>
        /// Inclusive upper bound using the same date-then-id order, so toCs itself is kept; a null
        /// toCs accepts all.
        /// </summary>
        protected bool IsOlderOrEqualThanTo(
            ChangesetExtendedInfo cs, ChangesetInfo toCs)
        {
            if (toCs == null)
                return true;

            switch (DateTime.Compare(cs.UtcTimeStamp, toCs.UtcTimeStamp))
            {
                case -1:
                    return true;
                case 1:
                    return false;
            }

            return cs.ChangesetId <= toCs.ChangesetId;
        }

        /// <summary>
        /// Valid only when the result carries exactly one result set.
        /// </summary>
        protected bool IsValidQueryResult(QueryResult result)
        {
            return result != null &&
                result.Result != null &&
                result.Result.Length == 1;
        }
    }
}
