/*
 * Supplies changeset and merge data for the push searcher from one pair of server queries, run
 * lazily on the first lookup. Initialize loads the last synced changeset, using id 0 when there is
 * no sync record. It then finds every changeset on the head's branch, and every merge inside that
 * branch, dated between that changeset and the head. Results are cached by id and by merge
 * destination. Later lookups only read the caches and return null for anything outside them.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync
{
    class ChangesetsToPushSearcherProvider : ChangesetsToPushSearcher.IChangesetsProvider
    {
        internal ChangesetsToPushSearcherProvider(
                RepositoryInfo repInfo,
                ChangesetInfo brHead,
                ForeignCsetEquivalence lastSyncCset)
        {
            mRepInfo = repInfo;
            mBrHead = brHead;
            mLastSyncCset = lastSyncCset;
        }

        public ChangesetInfo GetChangeset(long csetId)
        {
            Initialize();

            ChangesetInfo result;
            if(mCsetsByCsetId.TryGetValue(csetId, out result))
                return result;
            return null;
        }

        public IList<long> GetMergeSources(long csetId)
        {
            Initialize();

            IList<long> result;
            if (mSourcesByDst.TryGetValue(csetId, out result))
                return result;

            return null;
        }

        void Initialize()
        {
            // Both caches are assigned together, so after one completed load no further queries
            // run.
            if (mCsetsByCsetId != null && mSourcesByDst != null)
                return;

            ChangesetInfo lastSyncCset = GetLastSyncCset();
            QueryResult[] queryResult = GetData(lastSyncCset);

            // Index 0 holds the changeset query and index 1 the merges query, in the order passed
            // to FindQuery, and only the first result set of each is read.
            mCsetsByCsetId = BuildChangesetsCache(queryResult[0].Result[0]);
            mSourcesByDst = BuildMergesCache(queryResult[1].Result[0]);

            // The last synced changeset is added when the queries did not return it, so the
            // searcher can reach it by id.
            if (mCsetsByCsetId.ContainsKey(lastSyncCset.ChangesetId))
                return;

            mCsetsByCsetId.Add(
                lastSyncCset.ChangesetId, lastSyncCset);
        }

        ChangesetInfo GetLastSyncCset()
        {
            Codice.CM.Interfaces.IItemHandler itemHandler =
                CmConnection.Get().GetItemHandler(
                    mRepInfo.Server);

            // Without a sync record, changeset 0 is loaded as the starting point.
            return itemHandler.GetChangesetInfo(
                mRepInfo.Id, mLastSyncCset == null ? 0 : mLastSyncCset.LocalCset);
        }

        QueryResult[] GetData(ChangesetInfo lastSyncCset)
        {
            FindQueryCmdImpl findQueryCmd =
                new FindQueryCmdImpl(null, null, null);
            // Both bounds use the round-trip "O" timestamp format in the query's date range.
            string dateFilter = string.Format(
                    "date between '{0}' and '{1}'",
                    lastSyncCset.LocalTimeStamp.ToString("O"),
                    mBrHead.LocalTimeStamp.ToString("O"));

            string repFilter = string.Format(
                "on repository '{0}@{1}'",
                    mRepInfo.Name, mRepInfo.Server);

            string query = string.Format(
                "find changeset where branch = {0} and {1} {2}",
                mBrHead.BranchId, dateFilter, repFilter);

            // Merges whose source or destination is on another branch are not returned.
            string mergesQuery = string.Format(
                "find merges where srcbranch={0} and dstbranch={0} and {1} {2}",
                mBrHead.BranchId, dateFilter, repFilter);

            return findQueryCmd.FindQuery(
                new string[] { query, mergesQuery }, null);
        }

        Dictionary<long, ChangesetInfo> BuildChangesetsCache(IList csets)
        {
            Dictionary<long, ChangesetInfo> result =
                new Dictionary<long, ChangesetInfo>();

            foreach (ChangesetInfo cset in csets)
                result[cset.ChangesetId] = cset;

            return result;
        }

        // use <dst, src[]>
        Dictionary<long, IList<long>> BuildMergesCache(IList merges)
        {
            Dictionary<long, IList<long>> result =
                    new Dictionary<long, IList<long>>();

            foreach (LinkRealizationInfo linkInfo in merges)
            {
                // Only links named merge with a changeset at both ends are kept, and a repeated
                // source for the same destination is recorded once.
                if (linkInfo.LinkName != "merge")
                    continue;

                ChangesetInfo srcCs = linkInfo.SourceObject as ChangesetInfo;
                ChangesetInfo dstCs = linkInfo.DestinationObject as ChangesetInfo;

                if (dstCs == null)
                    continue;

                if (srcCs == null)
                    continue;

                IList<long> srcCsetList;
                if (!result.TryGetValue(dstCs.ChangesetId, out srcCsetList))
                {
                    srcCsetList = new List<long>();
                    result.Add(dstCs.ChangesetId, srcCsetList);
                }

                if (srcCsetList.Contains(srcCs.ChangesetId))
                    continue;

                srcCsetList.Add(srcCs.ChangesetId);
            }

            return result;
        }

        RepositoryInfo mRepInfo;
        ChangesetInfo mBrHead;
        ForeignCsetEquivalence mLastSyncCset;

        Dictionary<long, ChangesetInfo> mCsetsByCsetId;
        Dictionary<long, IList<long>> mSourcesByDst;
    }
}
