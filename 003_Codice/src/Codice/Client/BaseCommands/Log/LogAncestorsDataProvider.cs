/*
 * Builds a changeset log that follows ancestry rather than plain date order. It queries changesets
 * and merge links in one request, keeps the changesets that fall in the from/to range, and walks
 * from the to changeset back through parents and merge sources. Only changesets reached by that
 * walk are returned, and the base class then sorts them. When a from changeset is given and the
 * walk never reaches it, a no-path error is thrown, so a non-null from must be an ancestor of to.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Client.Differences;

using Codice.CM.Common;

using Codice.Client.BaseCommands.BranchExplorer;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Commands.WkTree;

using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Log
{
    internal class LogAncestorsDataProvider : LogDataProvider
    {
        internal LogAncestorsDataProvider(WorkspaceInfo wkInfo, RepositoryInfo repInfo) : base(wkInfo, repInfo)
        {
        }

        /// <summary>
        /// Returns null when the query results are malformed or when toCs is not among the in-range
        /// changesets. The walk needs a non-null toCs, since GetAncestors reads its id.
        /// </summary>
        protected override List<ChangesetExtendedInfo> GetCsets(
            ChangesetInfo fromCs, ChangesetInfo toCs, LogOptions options)
        {
            // Both queries go in a single FindQuery call, so results[0] holds the changesets and
            // results[1] the merges, in the order GetAncestorsData lists them.
            QueryResult[] results = GetAncestorsData(fromCs, toCs, options);

            if (!IsValidAncestorQueriesResults(results))
                return null;

            Dictionary<long, ChangesetExtendedInfo> csetsById =
                BuildChangesetsCache(results[0].Result[0], fromCs, toCs);

            // The map is keyed by destination changeset id and lists the source ids merged into
            // each destination.
            Dictionary<long, IList<long>> mergesBySource =
                BuildMergesCache(results[1].Result[0]);

            return GetAncestors(
                fromCs, toCs, csetsById, mergesBySource);
        }

        QueryResult[] GetAncestorsData(
            ChangesetInfo fromCs, ChangesetInfo toCs, LogOptions options)
        {
            FindQueryCmdImpl findQueryCmd = new FindQueryCmdImpl(mWkInfo, null, null);

            LogQueryBuilder builder = new LogQueryBuilder(mRepInfo);

            string changesetsQuery = builder.GetChangesetsQuery(fromCs, toCs, options);

            string mergesQuery = builder.GetMergesQuery(fromCs, toCs, options);

            return findQueryCmd.FindQuery(
                new string[] { changesetsQuery, mergesQuery }, null);
        }

        /// <summary>
        /// Breadth-first walk starting at toCs. A changeset id is marked visited when it is first
        /// seen as a candidate, even if it is outside the cache, so each changeset is added at most
        /// once and out-of-range ids still count as reached. That is what lets the final check
        /// succeed: IsNewerThanFrom keeps fromCs itself out of the cache, yet its id enters visited
        /// when it appears as a parent or merge source of an in-range changeset.
        /// </summary>
        List<ChangesetExtendedInfo> GetAncestors(
            ChangesetInfo fromCs,
            ChangesetInfo toCs,
            Dictionary<long, ChangesetExtendedInfo> csetsById,
            Dictionary<long, IList<long>> sourcesByDestination)
        {
            ChangesetExtendedInfo cs;

            if (!csetsById.TryGetValue(toCs.ChangesetId, out cs))
                return null;

            Queue<ChangesetExtendedInfo> pendingChangesets = new Queue<ChangesetExtendedInfo>();
            pendingChangesets.Enqueue(cs);

            List<ChangesetExtendedInfo> changesets = new List<ChangesetExtendedInfo>();

            Dictionary<long, object> visited = new Dictionary<long, object>();
            visited.Add(cs.ChangesetId, null);

            while (pendingChangesets.Count > 0)
            {
                cs = pendingChangesets.Dequeue();

                changesets.Add(cs);

                AddParentAsPending(
                    cs, csetsById, pendingChangesets, visited);

                AddMergeSourcesAsPendings(
                    cs, sourcesByDestination, csetsById,
                    pendingChangesets, visited);
            }

            // With a null fromCs there is no end to reach, so any walk is accepted.
            if (fromCs != null && !visited.ContainsKey(fromCs.ChangesetId))
                throw BuildNoPathError(fromCs, toCs);

            return changesets;
        }

        bool IsValidAncestorQueriesResults(QueryResult[] data)
        {
            return data != null &&
                data.Length == 2 &&
                IsValidQueryResult(data[0]) &&
                IsValidQueryResult(data[1]);
        }

        /// <summary>
        /// Keeps changesets strictly after fromCs and up to and including toCs, using the
        /// date-then-id order of the base-class helpers. A changeset id repeated in the query
        /// result would make Add throw.
        /// </summary>
        Dictionary<long, ChangesetExtendedInfo> BuildChangesetsCache(
            IList csets, ChangesetInfo fromCs, ChangesetInfo toCs)
        {
            Dictionary<long, ChangesetExtendedInfo> result =
                new Dictionary<long, ChangesetExtendedInfo>();

            foreach(ChangesetExtendedInfo cs in csets)
            {
                if (!IsNewerThanFrom(cs, fromCs))
                    continue;

                if (!IsOlderOrEqualThanTo(cs, toCs))
                    continue;

                result.Add(cs.ChangesetId, cs);
            }

            return result;
        }

        /// <summary>
        /// Links whose source or destination is not a changeset are skipped. Repeated source ids
        /// for the same destination are stored once, so each merge source is queued at most once
        /// per destination.
        /// </summary>
        Dictionary<long, IList<long>> BuildMergesCache(IList merges)
        {
            Dictionary<long, IList<long>> result = new Dictionary<long, IList<long>>();
            
            foreach(LinkRealizationInfo info in merges)
            {
                ChangesetInfo src = info.SourceObject as ChangesetInfo;
                ChangesetInfo dst = info.DestinationObject as ChangesetInfo;

                if (dst == null || src == null)
                    continue;

                IList<long> sources;

                if (!result.TryGetValue(dst.ChangesetId, out sources))
                {
                    sources = new List<long>();
                    result.Add(dst.ChangesetId, sources);
                }

                if (sources.Contains(src.ChangesetId))
                    continue;

                sources.Add(src.ChangesetId);
            }

            return result;
        }

        /// <summary>
        /// A ParentId of -1 means no parent. The parent id is marked visited before the cache
        /// lookup, so a parent outside the range is recorded as reached but not queued, which ends
        /// the walk along that line of history.
        /// </summary>
        void AddParentAsPending(
            ChangesetExtendedInfo cset,
            Dictionary<long, ChangesetExtendedInfo> csetsById,
            Queue<ChangesetExtendedInfo> pendings,
            Dictionary<long, object> visited)
        {
            if (cset == null)
                return;

            if (cset.ParentId == -1)
                return;

            if (visited.ContainsKey(cset.ParentId))
                return;

            visited.Add(cset.ParentId, null);

            ChangesetExtendedInfo parentCset;
            if (!csetsById.TryGetValue(cset.ParentId, out parentCset))
                return;

            pendings.Enqueue(parentCset);
        }

        /// <summary>
        /// Queues each unseen merge source of cset that is in the range. As with parents,
        /// out-of-range sources are marked visited but not walked further.
        /// </summary>
        void AddMergeSourcesAsPendings(
            ChangesetExtendedInfo cset,
            Dictionary<long, IList<long>> sourcesByDestination,
            Dictionary<long, ChangesetExtendedInfo> csetsById,
            Queue<ChangesetExtendedInfo> pendings,
            Dictionary<long, object> visited)
        {
            if (cset == null)
                return;

            IList<long> sources;
            if (!sourcesByDestination.TryGetValue(cset.ChangesetId, out sources))
                return;

            if (sources == null ||
                sources.Count == 0)
                return;

            foreach(long csetId in sources)
            {
                if (visited.ContainsKey(csetId))
                    continue;

                visited.Add(csetId, null);

                ChangesetExtendedInfo sourceCset;
                if (!csetsById.TryGetValue(csetId, out sourceCset))
                    continue;

                pendings.Enqueue(sourceCset);
            }
        }

        /// <summary>
        /// Both changesets are written as cs:id@repository, with the to changeset passed first in
        /// the message arguments.
        /// </summary>
        CmClientException BuildNoPathError(
            ChangesetInfo fromCs, ChangesetInfo toCs)
        {
            string repSpec = mRepInfo.GetRepSpec().ToDisplayString();

            string toChangeset = string.Format("cs:{0}@{1}",
                toCs.ChangesetId,
                repSpec);

            string fromChangeset = string.Format("cs:{0}@{1}",
                fromCs.ChangesetId,
                repSpec);

            return new CmClientException("NO_PATH_BETWEEN_CSETS", new object[] { toChangeset, fromChangeset });
        }
    }
}
