/*
 * Works out which local changesets and new branches must be pushed to the p4 depot, and in what
 * order. Calculate keeps the branches whose head differs from their stored mapping, asks the
 * server for candidate changesets, and indexes them with their merge sources. It then makes every
 * ancestor reachable in that index older than its descendants and builds a BranchToPush per
 * branch. New branches whose starting changeset will not exist on the other side are dropped, and
 * Convert interleaves the rest into one chronological list of ChangelistToPush entries. BranchInfo
 * and ChangesetInfo timestamps are changed in place along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync
{
    public static class P4CalculateChangesetsToPush
    {
        /// <summary>
        /// Pending work for one branch. Convert consumes Changesets from the end and treats the
        /// last element as the newest. StartChangesetId is the changeset the oldest entry goes on
        /// top of. IsNewBranch marks a branch with no stored mapping, which also needs a branch
        /// entry of its own.
        /// </summary>
        public class BranchToPush
        {
            public readonly BranchInfo Branch;
            public readonly List<ChangesetInfo> Changesets;
            public readonly long StartChangesetId;
            public readonly bool IsNewBranch;

            public BranchToPush(BranchInfo branch, List<ChangesetInfo> changesets, long startChangesetId, bool isNewBranch)
            {
                Branch = branch;
                Changesets = changesets;
                StartChangesetId = startChangesetId;
                IsNewBranch = isNewBranch;
            }
        }

        public static class ConvertBranchesToPushToChangelistsToPush
        {
            /// <summary>
            /// Merges the per-branch lists into one timeline, built newest first and reversed at
            /// the end. Each pass picks the branch with the newest pending timestamp, notes the
            /// runner-up timestamp, and pops from the chosen branch while its newest entry is not
            /// older than the runner-up. Example: branch A with changesets at t1 and t3, and
            /// existing branch B at t2. Pass one pops A@t3, pass two pops B@t2 and drops B, and
            /// pass three pops A@t1, so the reversed result is t1, t2, t3. Branches are removed
            /// from the caller's list as they empty.
            /// </summary>
            public static List<ChangelistToPush> Convert(List<BranchToPush> branchesToPush)
            {
                List<ChangelistToPush> result = new List<ChangelistToPush>();

                do
                {
                    // oldestDate collects the greatest timestamp seen and secondOldest the next
                    // greatest. Because the test is strictly greater and the scan runs backwards,
                    // a tie keeps the branch with the highest index.
                    DateTime oldestDate = DateTime.MinValue;
                    DateTime secondOldest = DateTime.MinValue;
                    BranchToPush oldestBranch = null;

                    for (int i = branchesToPush.Count - 1; i >= 0; i--)
                    {
                        BranchToPush toPush = branchesToPush[i];
                        DateTime newestChangeTimestamp = GetNewestChangeTimestamp(toPush);
                        if (newestChangeTimestamp > oldestDate)
                        {
                            secondOldest = oldestDate;
                            oldestDate =  newestChangeTimestamp;
                            oldestBranch = toPush;
                        }
                        else if(newestChangeTimestamp>secondOldest)
                            secondOldest = newestChangeTimestamp;
                    }

                    if (oldestBranch == null)
                        continue;

                    // consume as many changesets as we can out of the previously recognized branch
                    // while we don't find a more recent changeset skipping it
                    while (GetNewestChangeTimestamp(oldestBranch) >= secondOldest)
                    {
                        bool isLastChange;
                        ChangelistToPush csToPush = PopChangelistToPushFromBranchToPush(oldestBranch, out isLastChange);
                        result.Add(csToPush);

                        // A branch leaves the list only after its last entry, so a new branch
                        // stays until its branch entry has been emitted.
                        if (isLastChange)
                        {
                            branchesToPush.Remove(oldestBranch);
                            break;
                        }
                    }
                } while (branchesToPush.Count > 0);

                // Entries were gathered newest first, so reversing gives oldest first. Within a
                // branch, each changeset then follows the entry it is pushed on, and a new
                // branch's branch entry comes before its first changeset.
                result.Reverse();

                return result;
            }

            /// <summary>
            /// A branch with pending changesets sorts by its newest one. Once they are gone, a new
            /// branch sorts by its own timestamp and an existing branch gets DateTime.MinValue.
            /// </summary>
            static DateTime GetNewestChangeTimestamp(BranchToPush branch)
            {
                if (branch.Changesets.Count > 0)
                    return branch.Changesets[branch.Changesets.Count - 1].UtcTimeStamp;

                return branch.IsNewBranch ? branch.Branch.UtcTimeStamp : DateTime.MinValue;
            }

            /// <summary>
            /// Removes and returns the newest pending entry of the branch. A middle changeset is
            /// pushed on the changeset that is now last in the list, and the oldest one is pushed
            /// on StartChangesetId. For a new branch, one more call yields the branch entry.
            /// bIsLastChange is true when nothing of this branch remains afterwards.
            /// </summary>
            static ChangelistToPush PopChangelistToPushFromBranchToPush(
                    BranchToPush branch, out bool bIsLastChange)
            {
                // all changesets consumed, so we only need to fire the branch
                if (branch.Changesets.Count == 0)
                {
                    bIsLastChange = true;
                    return ChangelistToPush.BuildForBranch(branch.Branch, branch.StartChangesetId);
                }

                ChangesetInfo csInfo = branch.Changesets[branch.Changesets.Count - 1];
                branch.Changesets.RemoveAt(branch.Changesets.Count - 1);

                if (branch.Changesets.Count == 0)
                {
                    // A new branch still owes its branch entry, so it is not finished yet.
                    bIsLastChange = !branch.IsNewBranch;
                    return ChangelistToPush.BuildForFirstChangeset(
                        branch.Branch, csInfo, branch.StartChangesetId);
                }

                bIsLastChange = false;
                return ChangelistToPush.BuildForChangeset(
                    branch.Branch, csInfo, branch.Changesets[branch.Changesets.Count-1].ChangesetId);
            }
        }


        /// <summary>
        /// Runs the per-branch classification on supplied data, without the timestamp fixing and
        /// the starting-point filtering that Calculate adds.
        /// </summary>
        public static List<BranchToPush> GetBranchesToPushForTesting(
            List<BranchInfo> branchesToPush, List<ChangesetInfo> changesetsToWalk,
            IList<MergeLink> merges, long mainBranchId,
            ReferenceStorage referenceStorage)
        {
            Dictionary<long, ChangesetInfo> csetsByChangesetId = IndexChangesetByChangesetId(changesetsToWalk);
            Dictionary<long, List<long>> mergeSourcesByDstCsetId = IndexMergeSourceChangesetIdsByDesintationChangesetId(merges);

            return GetBranchesToPush(
                branchesToPush, csetsByChangesetId, mergeSourcesByDstCsetId, mainBranchId, 
                referenceStorage);
        }

        /// <summary>
        /// bOnlyMainBranch limits the work to the main branch, and the skip file holds one branch
        /// name per line. branchesToPush receives every non-empty branch whose head differs from
        /// its mapping, even if filtering later drops its changelists from the returned list.
        /// </summary>
        internal static List<ChangelistToPush> Calculate(
            RepositoryInfo repInfo, string skipPlasticBranchesFile,  SyncStorage storage,
            bool bOnlyMainBranch, out List<BranchInfo> branchesToPush)
        {
            BranchInfo mainBranch = PlasticOperations.GetMainBranch(repInfo);

            List<BranchInfo> allBranches = bOnlyMainBranch ?
                (new List<BranchInfo> { mainBranch }) : PlasticOperations.GetBranches(repInfo);

            if (!string.IsNullOrEmpty(skipPlasticBranchesFile))
                allBranches = SkipBranches(allBranches, File.ReadAllLines(skipPlasticBranchesFile));

            branchesToPush = new List<BranchInfo>();
            List<long> nonPushedReferenceCsets = new List<long>();
            List<long> headsToPush = new List<long>();

            foreach (BranchInfo branch in allBranches)
            {
                // A head of 0 means the branch holds no changesets, so there is nothing to push.
                if (branch.Changeset == 0)
                {
                    mLog.InfoFormat("The branch {0} is entirely empty (cs:0)", branch.Name);
                    continue;
                }

                TranslatedForeignReference equivalence;
                // A mapped branch whose mapped changeset is still its head is up to date.
                // Otherwise the mapped changeset id is kept so its info can be loaded even when it
                // falls outside the candidates.
                if(storage.TryGetBranchMapping(branch.Id, out equivalence))
                {
                    if (equivalence.CsetId == branch.Changeset)
                    {
                        mLog.InfoFormat("The branch {0} is up-to-date", branch.Name);
                        continue;
                    }
                    
                    nonPushedReferenceCsets.Add(equivalence.CsetId);
                }

                branchesToPush.Add(branch);
                headsToPush.Add(branch.Changeset);
            }

            // With no heads, no server query is made and the result is empty.
            if (headsToPush.Count == 0)
                return new List<ChangelistToPush>();

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
            IList<ChangesetInfo> candidateChangesetsToPush =
                GetCandidateChangesetsToPush(repInfo, headsToPush, storage, itemHandler);

            Dictionary<long, ChangesetInfo> csetsByChangesetId = IndexChangesetByChangesetId(candidateChangesetsToPush);

            // get the changeset info for last synchronized changeset (if not already in the list)
            List<ChangesetInfo> lastSyncedCsets = GetLastSynchronizedChangeset(
                repInfo.Id, nonPushedReferenceCsets, csetsByChangesetId, itemHandler);

            // The loaded last synchronized changesets join the index so the branch walks below can
            // look them up by id, while the merge list is still built from the candidates alone.
            foreach (ChangesetInfo brInfo in lastSyncedCsets)
                csetsByChangesetId[brInfo.ChangesetId] = brInfo;

            IList<MergeLink> merges = MergeListRetriever.GetMergeList(repInfo, candidateChangesetsToPush);

            Dictionary<long, List<long>> mergeSourcesByDstCsetId =
                IndexMergeSourceChangesetIdsByDesintationChangesetId(merges);

            // Timestamps must be fixed before branches are built, because
            // GetChangesetsForBranchNotPushedYet and Convert both compare them.
            FixChangesetsTimestamps(headsToPush, csetsByChangesetId, mergeSourcesByDstCsetId);

            List<BranchToPush> branchesToPushChangesets = GetBranchesToPush(
                branchesToPush, csetsByChangesetId, mergeSourcesByDstCsetId, mainBranch.BranchId,
                storage.GetReferenceStorage());

            // Starting points are checked against every changeset id the storage has mapped, plus
            // the ones about to be pushed.
            FilterNewBranchesWithNotPushedStartingPoint(
                branchesToPushChangesets,
                storage.GetAllChangesetIdsMapped());

            return ConvertBranchesToPushToChangelistsToPush.Convert(branchesToPushChangesets);
        }

        /// <summary>
        /// Walks back from each head so that every ancestor reachable through parent or merge links
        /// inside the index ends up strictly older than its descendant, which lets Convert emit
        /// parents first. checkedCsets is shared by all heads, so a region already walked is
        /// entered again only when one of its dates changed.
        /// </summary>
        static void FixChangesetsTimestamps(
            List<long> headsToPush,
            Dictionary<long, ChangesetInfo> changesetsToWalkByCsetId,
            Dictionary<long, List<long>> mergeSourcesByDstCsetId)
        {
            HashSet<long> checkedCsets = new HashSet<long>();

            foreach (long head in headsToPush)
            {
                FixHeadChangesetTimestamps(
                    head, changesetsToWalkByCsetId, mergeSourcesByDstCsetId, checkedCsets);
            }
        }

        static void FixHeadChangesetTimestamps(
            long head,
            Dictionary<long, ChangesetInfo> changesetsToWalkByCsetId,
            Dictionary<long, List<long>> mergeSourcesByDstCsetId,
            HashSet<long> checkedCsets)
        {
            // A head outside the index has nothing to walk.
            if (!changesetsToWalkByCsetId.TryGetValue(head, out ChangesetInfo changeset))
                return;

            Queue<ChangesetInfo> queue = new Queue<ChangesetInfo>();
            queue.Enqueue(changeset);

            while (queue.Count > 0)
            {
                changeset = queue.Dequeue();

                // FixAncestorDate runs before the visited test, so the date is corrected even for
                // visited changesets. The ancestor is walked again if it changed or was never
                // visited, so a moved date keeps propagating to older changesets.
                if (changesetsToWalkByCsetId.TryGetValue(changeset.ParentId, out ChangesetInfo ancestor) &&
                    (FixAncestorDate(ancestor, changeset) ||
                     !checkedCsets.Contains(ancestor.ChangesetId)))
                {
                    checkedCsets.Add(ancestor.ChangesetId);
                    queue.Enqueue(ancestor);
                }

                if (!mergeSourcesByDstCsetId.TryGetValue(changeset.ChangesetId, out List<long> mergeSourcesCsets))
                    continue;

                foreach (long mergeSourceCSetId in mergeSourcesCsets)
                {
                    if (!changesetsToWalkByCsetId.TryGetValue(mergeSourceCSetId, out ChangesetInfo mergeAncestor))
                        continue;

                    // Merge sources get the same treatment as the parent: each is fixed first,
                    // then walked if it changed or is new.
                    if (!FixAncestorDate(mergeAncestor, changeset) &&
                        checkedCsets.Contains(mergeSourceCSetId))
                        continue;

                    checkedCsets.Add(mergeAncestor.ChangesetId);
                    queue.Enqueue(mergeAncestor);
                }
            }
        }

        /// <summary>
        /// Example: a descendant at 10:00:03 and an ancestor at 10:00:05 move the ancestor to
        /// 10:00:02. Equal timestamps also count as out of order. The return value tells whether
        /// the ancestor was changed.
        /// </summary>
        static bool FixAncestorDate(ChangesetInfo ancestor, ChangesetInfo changeset)
        {
            if (ancestor.UtcTimeStamp < changeset.UtcTimeStamp)
                return false;

            ancestor.UtcTimeStamp = changeset.UtcTimeStamp.AddSeconds(-1);
            return true;
        }

        /// <summary>
        /// A line may carry a br: prefix, which is stripped before the name is compared exactly
        /// against BranchName.
        /// </summary>
        static List<BranchInfo> SkipBranches(List<BranchInfo> branches, string[] branchesToSkip)
        {
            if (branchesToSkip.Length == 0)
                return branches;

            HashSet<string> setBranchesToSkip = new HashSet<string>();

            foreach (string inputTextRule in branchesToSkip)
            {
                if (inputTextRule.StartsWith("br:"))
                    setBranchesToSkip.Add(inputTextRule.Substring(3));
                else
                    setBranchesToSkip.Add(inputTextRule);
            }

            // no match avoids creating the list, so we return the same reference
            // in that case. This avoids unnecessary reallocs.
            List<BranchInfo> result = null;

            // Scanning from the end keeps lower indexes valid after each RemoveAt, so the index
            // found in branches also works in the copy.
            for (int i = branches.Count - 1; i >= 0; i--)
            {
                if (!setBranchesToSkip.Contains(branches[i].BranchName))
                    continue;

                if (result == null) // create copy before deleting
                    result = new List<BranchInfo>(branches);

                result.RemoveAt(i);
            }

            return result == null ? branches : result;
        }

        /// <summary>
        /// Passes the stored reference changesets and the heads to GetUnlinkedFromBaseChangesets.
        /// If the server reports a missing parent changeset in either wording, the error is logged
        /// and every changeset of the repository becomes a candidate instead. Any other CmException
        /// is rethrown.
        /// </summary>
        static IList<ChangesetInfo> GetCandidateChangesetsToPush(
            RepositoryInfo repInfo, List<long> headsToPush,
            SyncStorage storage, IItemHandler itemHandler)
        {
            try
            {
                IList<long> referenceChangesets = storage.GetRelevantReferenceChangesets();

                return itemHandler.GetUnlinkedFromBaseChangesets(
                    repInfo.Id, referenceChangesets, headsToPush);
            }
            catch(CmException ex)
            {
                // SYNC_MISSING_PARENT_CHANGESETS (plural) is reported by the server versions
                // used to develop this, but in more recent versions it is reported 
                // SYNC_MISSING_PARENT_CHANGESET (singular)
                if (ex.KeyMessage != "SYNC_MISSING_PARENT_CHANGESET" &&
                    ex.KeyMessage != "SYNC_MISSING_PARENT_CHANGESETS")
                    throw;

                mLog.ErrorFormat("Cannot retrieve the changesets to push with " +
                    "GetUnlinkedFromBaseChangesets, trying another way. Error: {0}", ex.Message);
            }

            return PlasticOperations.GetChangesets(repInfo);
        }

        /// <summary>
        /// Branches without a stored mapping are walked as new branches from their head. Mapped
        /// ones go to the searcher with their mapped changeset as the starting point.
        /// </summary>
        static List<BranchToPush> GetBranchesToPush(
            List<BranchInfo> branchesToPush,
            Dictionary<long, ChangesetInfo> csetsByChangesetId,
            Dictionary<long, List<long>> mergeSourcesByDstCsetId,
            long mainBranchId,
            ReferenceStorage referenceStorage)
        {
            List<BranchToPush> result = new List<BranchToPush>();

            foreach (BranchInfo branch in branchesToPush)
            {
                BranchToPush branchToPush;
                TranslatedForeignReference equivalence = referenceStorage.GetMapping(branch.Id);

                if (equivalence == null)
                {
                    branchToPush = GetChangesetsForBranchNotPushedYet(branch, csetsByChangesetId, mainBranchId);
                    result.Add(branchToPush);
                    continue;
                }

                branchToPush = GetChangesetsForBranchAlreadySynchronized(
                    branch, equivalence.CsetId, csetsByChangesetId, mergeSourcesByDstCsetId);

                result.Add(branchToPush);
            }

            return result;
        }

        /// <summary>
        /// Drops new branches whose start changeset will not exist on the other side, meaning it is
        /// not mapped, not about to be pushed and not 0. The list is changed in place.
        /// </summary>
        public static void FilterNewBranchesWithNotPushedStartingPoint(
            List<BranchToPush> branchesToPush, List<long> csetIds)
        {
            HashSet<long> remainingReferenceCsetIds = new HashSet<long>(csetIds);
            // 0 is accepted as a start because the main branch, and any branch whose walk reaches
            // the root, start there.
            remainingReferenceCsetIds.Add(0);

            foreach (BranchToPush branch in branchesToPush)
            {
                foreach (ChangesetInfo cset in branch.Changesets)
                    remainingReferenceCsetIds.Add(cset.ChangesetId);
            }

            List<BranchToPush> branchesRemoved = new List<BranchToPush>();

            // Repeat until the list is stable. Removing one new branch from the list might give
            // a change to remove the second one from the list, for example:
            //
            //   br:/main/other-main -(cs:1234)-> br:/main/branch -(cs:5678)-> br:/main/branch/sub
            //
            // If both new branches are the ones to skip, after the first one is added to the
            // "to skip" list, the second one must also be added to this "to skip" list.
            // So, repeat until both are identified and no need to skip one.
            do
            {
                branchesRemoved.Clear();

                foreach (BranchToPush branch in branchesToPush)
                {
                    if (!branch.IsNewBranch)
                        continue;

                    // if it has a mapped start changesetId, we can push it
                    if (remainingReferenceCsetIds.Contains(branch.StartChangesetId))
                        continue;

                    // The dropped branch's changesets leave the set, so any new branch starting on
                    // one of them is dropped on the next pass.
                    List<long> skippedIds = new List<long>();
                    branchesRemoved.Add(branch);

                    // if the first changeset is not linked, none of us is going to.
                    foreach (ChangesetInfo cset in branch.Changesets)
                    {
                        remainingReferenceCsetIds.Remove(cset.ChangesetId);
                        skippedIds.Add(cset.ChangesetId);
                    }

                    mLog.WarnFormat(
                        "The branch '{0}' won't be pushed because its starting point (cs:{1}) is not pushed either. The invoved changeses are: {2}.",
                        branch.Branch.BranchName, branch.StartChangesetId, string.Join(", ", skippedIds));
                }

                // Removal waits until after the scan because changing a list while a foreach runs
                // over it throws InvalidOperationException.
                foreach (BranchToPush rem in branchesRemoved)
                    branchesToPush.Remove(rem);
            }
            while (branchesRemoved.Count != 0);
        }

        /// <summary>
        /// A repeated id keeps the last entry.
        /// </summary>
        static Dictionary<long, ChangesetInfo> IndexChangesetByChangesetId(
            IList<ChangesetInfo> changesets)
        {
            Dictionary<long, ChangesetInfo> result = new Dictionary<long, ChangesetInfo>(changesets.Count);
            foreach (ChangesetInfo csetInfo in changesets)
                result[csetInfo.ChangesetId] = csetInfo;

            return result;
        }

        /// <summary>
        /// Source ids are deduplicated per destination, so a merge listed twice is walked once.
        /// </summary>
        static Dictionary<long, List<long>> IndexMergeSourceChangesetIdsByDesintationChangesetId(
            IList<MergeLink> merges)
        {
            Dictionary<long, List<long>> result = new Dictionary<long, List<long>>();
            foreach (MergeLink merge in merges)
            {
                if (!result.TryGetValue(merge.DstCsetId, out List<long> mergeSrcCsets))
                {
                    mergeSrcCsets = new List<long>();
                    result.Add(merge.DstCsetId, mergeSrcCsets);

                }

                if (mergeSrcCsets.Contains(merge.SrcCsetId))
                    continue;

                mergeSrcCsets.Add(merge.SrcCsetId);
            }

            return result;
        }

        /// <summary>
        /// Follows parent links from the head while each changeset is indexed and on this branch,
        /// then reverses the collected changesets to oldest first. The walk's stop point becomes
        /// StartChangesetId: the first changeset that is on another branch or missing from the
        /// index, or 0 at the root. The main branch always starts at 0. Example: head 12 with
        /// parent 11, whose parent 5 is on another branch, yields [11, 12] starting at 5.
        /// </summary>
        static BranchToPush GetChangesetsForBranchNotPushedYet(
            BranchInfo brInfo, Dictionary<long, ChangesetInfo> csetsByChangesetId, long mainBranchId)
        {
            List<ChangesetInfo> changesetsOfMyBrToPush = new List<ChangesetInfo>();

            long revisionParentChangeset = 0;

            long currentChangeset = brInfo.Changeset;
            while (currentChangeset != 0)
            {
                if (!csetsByChangesetId.TryGetValue(currentChangeset, out ChangesetInfo csInfo))
                {
                    revisionParentChangeset = currentChangeset;
                    break;
                }

                if (csInfo.BranchId != brInfo.Id)
                {
                    revisionParentChangeset = csInfo.ChangesetId;
                    break;
                }

                changesetsOfMyBrToPush.Add(csInfo);

                currentChangeset = csInfo.ParentId;
            }

            changesetsOfMyBrToPush.Reverse();

            if (brInfo.Id == mainBranchId)
                revisionParentChangeset = 0;

            BranchToPush result = new BranchToPush(
                brInfo, changesetsOfMyBrToPush, revisionParentChangeset, isNewBranch: true);

            // The branch timestamp is pulled back to its first changeset when that changeset is
            // older, so the branch entry never sorts after it.
            if (changesetsOfMyBrToPush.Count > 0)
            {
                ChangesetInfo firstChangesetToPush = changesetsOfMyBrToPush[0];
                if (firstChangesetToPush.UtcTimeStamp >= brInfo.UtcTimeStamp)
                    return result;

                brInfo.UtcTimeStamp = firstChangesetToPush.UtcTimeStamp;
                return result;
            }

            // With no changesets of its own, the branch is dated one second after its start
            // changeset unless it is already later, so it sorts after that changeset.
            if (!csetsByChangesetId.TryGetValue(revisionParentChangeset, out ChangesetInfo parentCSetInfo))
                return result;

            if (parentCSetInfo.UtcTimeStamp < brInfo.UtcTimeStamp)
                return result;

            brInfo.UtcTimeStamp = parentCSetInfo.UtcTimeStamp.AddSeconds(1);
            return result;
        }

        /// <summary>
        /// The branch head must be in the index, because the dictionary indexer throws
        /// KeyNotFoundException otherwise. lastChangesetSync goes to the searcher and also becomes
        /// StartChangesetId.
        /// </summary>
        static BranchToPush GetChangesetsForBranchAlreadySynchronized(
            BranchInfo brInfo, long lastChangesetSync,
            Dictionary<long, ChangesetInfo> csetsByChangesetId,
            Dictionary<long, List<long>> mergeSourcesByDstCsetId)
        {
            ChangesetsToPushSearcher searcher = new ChangesetsToPushSearcher(
                string.Empty,
                new SearcherProvider(brInfo.Id, csetsByChangesetId, mergeSourcesByDstCsetId));

            ChangesetInfo brInfoChInfo = csetsByChangesetId[brInfo.Changeset];
            List<ChangesetInfo> toPush = searcher.GetChangesetsToPush(
                brInfoChInfo, lastChangesetSync);

            return new BranchToPush(brInfo, toPush, lastChangesetSync, isNewBranch: false);
        }

        /// <summary>
        /// Loads info only for mapped changesets absent from the candidates, so no changeset is
        /// requested twice.
        /// </summary>
        static List<ChangesetInfo> GetLastSynchronizedChangeset(
            RepId repId, List<long> lastSynchronizedChangesetIds,
            Dictionary<long, ChangesetInfo> candidatesToPushByChangesetId,
            IItemHandler itemHandler)
        {
            List<long> missingChangesets = new List<long>(lastSynchronizedChangesetIds.Count);
            foreach(long id in lastSynchronizedChangesetIds)
            {
                if (candidatesToPushByChangesetId.ContainsKey(id))
                    continue;
                
                missingChangesets.Add(id);
            }

            return itemHandler.GetChangesetsInfo(repId, missingChangesets);
        }

        /// <summary>
        /// Confines the searcher to one branch. GetChangeset returns null for ids that are not
        /// indexed or that belong to another branch, and GetMergeSources returns null when a
        /// changeset has no recorded merge sources.
        /// </summary>
        class SearcherProvider : ChangesetsToPushSearcher.IChangesetsProvider
        {
            readonly long mBrId;
            readonly Dictionary<long, ChangesetInfo> mCsetsByChangesetId;
            readonly Dictionary<long, List<long>> mMergeSourcesByDstCsetId;

            internal SearcherProvider(
                long brId,
                Dictionary<long, ChangesetInfo> csetsByChangesetId,
                Dictionary<long, List<long>> mergeSourcesByDstCsetId)
            {
                mBrId = brId;
                mCsetsByChangesetId = csetsByChangesetId;
                mMergeSourcesByDstCsetId = mergeSourcesByDstCsetId;
            }

            ChangesetInfo ChangesetsToPushSearcher.IChangesetsProvider.GetChangeset(long csetId)
            {
                ChangesetInfo csChangesetToCheck;

                if (!mCsetsByChangesetId.TryGetValue(csetId, out csChangesetToCheck))
                    return null;

                return csChangesetToCheck.BranchId == mBrId ? csChangesetToCheck : null;
            }

            IList<long> ChangesetsToPushSearcher.IChangesetsProvider.GetMergeSources(long csetId)
            {
                List<long> mergeSourcesCSet;

                if (!mMergeSourcesByDstCsetId.TryGetValue(csetId, out mergeSourcesCSet))
                    return null;

                return mergeSourcesCSet;
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("sync");
    }

	/// <summary>
	/// One step of a push: a changeset of Branch together with the changeset it goes on top of.
	/// When Changeset is null, the step is instead the creation of a new branch starting at
	/// ParentForPush. IsFirstChangesetInBranch marks a changeset pushed on the branch's start point
	/// rather than on an earlier changeset of its own.
	/// </summary>
	public class ChangelistToPush
	{
		public readonly BranchInfo Branch;
        public readonly ChangesetInfo Changeset;
        public readonly long ParentForPush;
        public readonly bool IsFirstChangesetInBranch;

        public bool IsNewBranch { get { return Changeset == null; } }

        internal static ChangelistToPush BuildForChangeset(
            BranchInfo branch, ChangesetInfo changeset, long parentChangeset)
        {
            return new ChangelistToPush(branch, changeset, parentChangeset, false);
        }

        internal static ChangelistToPush BuildForFirstChangeset(
            BranchInfo branch, ChangesetInfo changeset, long parentChangeset)
        {
            return new ChangelistToPush(branch, changeset, parentChangeset, true);
        }

        internal static ChangelistToPush BuildForBranch(
            BranchInfo branch, long parentChangeset)
        {
            return new ChangelistToPush(branch, null, parentChangeset, false);
        }

        ChangelistToPush(BranchInfo branch, ChangesetInfo changeset, long parentChangesetForPush, bool bIsFirstInBranch)
        {
            Branch = branch;
            Changeset = changeset;
            ParentForPush = parentChangesetForPush;
            IsFirstChangesetInBranch = bIsFirstInBranch;
        }
	}
}
