/*
 * Orders a set of changesets so that each comes after its parent and after every merge source that
 * is also in the set, then hands them out one at a time. The constructor fills a
 * destination-to-sources merge map and an id set that the sort reads. SortChangesets cycles a
 * queue and moves a changeset into the sorted list only when HasPendingDependencies finds nothing
 * unprocessed. Ids outside the set count as already processed. Callers then loop with
 * HasMoreChangeset and NextChangeset, which share one forward cursor.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync
{
    public class ChangesetList
    {
        public ChangesetList(
            IList<ChangesetInfo> changesets,
            IList<MergeLink> merges)
        {
            // Both caches must be filled before sorting because the dependency checks read them; a
            // duplicate changeset id makes the Dictionary.Add in BuildChangesetsCache throw.
            BuildMergesCache(merges);
            BuildChangesetsCache(changesets);
            SortChangesets(changesets);
        }

        public ChangesetInfo NextChangeset()
        {
            // The post-increment advances the shared cursor, which is never reset; calling this
            // past the end throws, so check HasMoreChangeset first.
            return mSortedChangesets[mIndex++];
        }

        public int GetChangesetCount()
        {
            return mSortedChangesets.Count;
        }

        public bool HasMoreChangeset()
        {
            return mIndex < mSortedChangesets.Count;
        }

        public List<long> GetMerges(ChangesetInfo cset)
        {
            List<long> result;
            // Returns the cached list itself, not a copy, or null when the changeset is not a
            // merge destination.
            if (mMergesByDst.TryGetValue(
                    cset.ChangesetId, out result))
                return result;
            return null;
        }

        internal IEnumerable<ChangesetInfo> GetChangesetList()
        {
            return mSortedChangesets;
        }

        void SortChangesets(IList<ChangesetInfo> changesets)
        {
            Queue<ChangesetInfo> csetsToInsert = new Queue<ChangesetInfo>();

            foreach(ChangesetInfo cset in changesets)
            {
                csetsToInsert.Enqueue(cset);
            }

            int iter = 0;
            while(csetsToInsert.Count > 0)
            {
                // iter counts consecutive re-queues without progress; once it exceeds the queue
                // length, every waiting changeset has been retried with nothing new processed.
                // Example: 5 (parent 4) and 4 (parent 3, not in the set), queued as 5,4. 5 is
                // re-queued (iter 1), 4 is processed (iter 0), then 5 is processed, giving 4,5.
                if (iter > csetsToInsert.Count)
                    throw new System.Exception(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncChangesetsNotSorted));

                ChangesetInfo csetInfo = csetsToInsert.Dequeue();

                // Check if all the parents are already sorted
                if (HasPendingDependencies(csetInfo))
                {
                    csetsToInsert.Enqueue(csetInfo);
                    iter++;
                }
                else
                {
                    iter = 0;
                    SetAsProcessed(csetInfo);
                }
            }
        }

        bool HasPendingDependencies(ChangesetInfo csetInfo)
        {
            bool bParentProcessed = IsParentProcessed(csetInfo);
            bool bMergesProcessed = AreMergedChangesetsProcessed(csetInfo);

            return !bParentProcessed || !bMergesProcessed;
        }

        bool IsParentProcessed(ChangesetInfo csetInfo)
        {
            return IsChangesetProcessed(csetInfo.ParentId);
        }

        bool IsChangesetProcessed(long csetId)
        {
            // Dependencies on changesets outside the input list never block sorting.
            if (!mChangesets.ContainsKey(csetId))
                return true; // out of the list

            return mProcessedChangesets.ContainsKey(csetId); 
        }

        bool AreMergedChangesetsProcessed(ChangesetInfo csetInfo)
        {
            List<long> mergesSrc;

            if(!mMergesByDst.TryGetValue(csetInfo.ChangesetId, out mergesSrc))
            {
                return true;
            }

            foreach(long mergeSrc in mergesSrc)
            {
                if (IsChangesetProcessed(mergeSrc))
                    continue;

                return false;
            }

            return true;
        }

        void BuildMergesCache(IList<MergeLink> merges)
        {
            if (merges == null || merges.Count == 0)
                return;

            List<long> mergeSources;
            foreach (MergeLink merge in merges)
            {
                if (!mMergesByDst.TryGetValue(
                        merge.DstCsetId,
                        out mergeSources))
                {
                    mergeSources = new List<long>();
                    mMergesByDst.Add(merge.DstCsetId, mergeSources);
                }

                mergeSources.Add(merge.SrcCsetId);
            }
        }

        void BuildChangesetsCache(IList<ChangesetInfo> changesets)
        {
            foreach (ChangesetInfo cset in changesets)
            {
                mChangesets.Add(cset.ChangesetId, null);
            }
        }

        void SetAsProcessed(ChangesetInfo csetInfo)
        {
            mProcessedChangesets.Add(csetInfo.ChangesetId, null);

            // Changeset 0 is recorded as processed so its children can proceed, but it is left out
            // of the sorted output.
            if (csetInfo.ChangesetId == 0)
                return;

            mSortedChangesets.Add(csetInfo);
        }

        int mIndex = 0;

        List<ChangesetInfo> mSortedChangesets = new List<ChangesetInfo>();
        Dictionary<long, System.Object> mProcessedChangesets = new Dictionary<long, System.Object>();
        Dictionary<long, System.Object> mChangesets = new Dictionary<long, System.Object>();
        Dictionary<long, List<long>> mMergesByDst = new Dictionary<long, List<long>>();
    }
}
