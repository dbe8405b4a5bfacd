/*
 * Builds the branch explorer tree: it takes raw repository data (branches, changesets, raw merge
 * links, labels), the workspace state, a replication source selection and layout filters, and
 * returns a BrExTree. BuildWithOptions runs a fixed pipeline. It resets relevance flags and
 * indexes branches by Guid, then marks the workspace changeset and inserts a checkout changeset.
 * It keeps the visible changesets, sorts them and computes heads, branch bounds and sub-branches.
 * It indexes the changesets, marks the working branch, builds merge links and pending merge links,
 * and reconciles labels. Finally it drops empty or hidden replicated branches, applies the include
 * and exclude filters, and marks relevant changesets. The nested static classes share state only
 * through the branch SortedList, the changeset Dictionary and the link list passed between them,
 * so the order of the steps decides what each later step can see.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Client.BaseCommands.BranchExplorer.ExplorerTree;
using Codice.Client.BaseCommands.BranchExplorer.Layout;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerData
{
    /// <summary>
    /// Entry points are static; the nested static classes each own one stage of the pipeline that
    /// BuildWithOptions drives.
    /// </summary>
    public class BrExTreeBuilder
    {
        /// <summary>
        /// Resolves a label to the name of the branch holding its changeset. It follows a chain of
        /// lookups: label spec to marker, the marker's changeset number to a ChangesetInfo, the
        /// repository spec to a RepositoryInfo, and finally the branch handler of that repository's
        /// server. Each lookup can fail, and a failed step makes the method return null instead of
        /// throwing.
        /// </summary>
        public static string GetBranchNameForLabel(
            string labelName, string repository, IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator genSpec = new SpecGenerator();
            SpecResolver specResolver = new SpecResolver();

            // The marker's Changeset field is a changeset number, so a second spec
            // "cs:<number>@<repository>" is needed to reach the changeset's BranchId.
            MarkerInfo label = specResolver.ResolveMarkerSpec(
                genSpec.GenMarkerSpec(true,
                    string.Format("lb:{0}@{1}",
                      labelName, repository), unityOrgResolver));

            if (label == null)
                return null;

            ChangesetInfo csetInfo = specResolver.ResolveChangesetSpec(
                genSpec.GenChangesetSpec(true,
                    string.Format("cs:{0}@{1}",
                        label.Changeset, repository), unityOrgResolver));

            if (csetInfo == null)
                return null;

            // The repository info supplies both the server whose branch handler is asked and the
            // repository id that scopes the branch lookup.
            RepositoryInfo repInfo = specResolver.GetRepInfo(
                genSpec.GenRepositorySpec(false, repository, unityOrgResolver));

            if (repInfo == null)
                return null;

            BranchInfo brInfo = CmConnection.Get().GetBranchHandler(repInfo.Server).GetBranchInfo(
                repInfo.Id, csetInfo.BranchId);

            return brInfo != null ?
                brInfo.Name : null;
        }

        /// <summary>
        /// Removes every listed branch from the index by Guid. A null list means there is nothing
        /// to remove, and a Guid that is no longer present is ignored by SortedList.Remove. Because
        /// both filter passes can list the same branch, removing it twice must be harmless, and it
        /// is.
        /// </summary>
        internal static void RemoveFilteredBranches(
            SortedList<Guid, BrExBranch> indexedBranches,
            List<BrExBranch> branchesToRemove)
        {
            if (branchesToRemove == null)
                return;

            foreach (BrExBranch brEx in branchesToRemove)
                indexedBranches.Remove(brEx.Guid);
        }

        /// <summary>
        /// Keeps the changeset index and the sorted changeset list consistent by removing each
        /// filtered changeset from both. Dictionary.Remove ignores missing keys and List.Remove
        /// returns false for a missing item, so changesets listed twice by the include and exclude
        /// passes cause no error. List.Remove scans linearly, so the cost grows with the product of
        /// both list sizes.
        /// </summary>
        internal static void RemoveFilteredChangesets(
            Dictionary<Guid, BrExChangeset> indexedChangests,
            List<BrExChangeset> sortedChangesets,
            List<BrExChangeset> csetsToRemove)
        {
            if (csetsToRemove == null)
                return;

            foreach (BrExChangeset brEx in csetsToRemove)
            {
                indexedChangests.Remove(brEx.Guid);
                sortedChangesets.Remove(brEx);
            }
        }

        /// <summary>
        /// Default build, including the step that discards empty branches and replicated branches
        /// hidden by the selection.
        /// </summary>
        public static BrExTree Build(
            RepositoryInfo repInfo,
            BrExData brExData,
            long workspaceChangesetId,
            string workspaceBranch,
            BrExWorkspaceCheckoutInfo wkCoInfo,
            List<PendingMergeLink> pendingMergeLinks,
            ReplicationSourceSelection sel,
            FilterCollection filters)
        {
            return BuildWithOptions(
                repInfo,
                brExData,
                workspaceChangesetId,
                workspaceBranch,
                wkCoInfo,
                pendingMergeLinks,
                sel,
                filters,
                BuildOptions.None);
        }

        /// <summary>
        /// Same pipeline, but it skips CleanEmptyAndFilteredBranches, so empty branches and hidden
        /// replicated branches stay in the returned tree's branch index.
        /// </summary>
        public static BrExTree BuildWithoutCleaningEmptyBranchesForTesting(
            RepositoryInfo repInfo,
            BrExData brExData,
            long workspaceChangesetId,
            string workspaceBranch,
            BrExWorkspaceCheckoutInfo wkCoInfo,
            List<PendingMergeLink> pendingMergeLinks,
            ReplicationSourceSelection sel,
            FilterCollection filters)
        {
            return BuildWithOptions(
                repInfo,
                brExData,
                workspaceChangesetId,
                workspaceBranch,
                wkCoInfo,
                pendingMergeLinks,
                sel,
                filters,
                BuildOptions.DontCleanEmptyBranches);
        }

        /// <summary>
        /// Runs the whole build. It mutates its inputs: brExData.Changesets gets relevance flags
        /// and possibly an inserted checkout changeset, and branches and changesets get links,
        /// bounds and flags through their filler classes. Steps that need the workspace changeset,
        /// visibility or links must stay in their current order.
        /// </summary>
        static BrExTree BuildWithOptions(
            RepositoryInfo repInfo,
            BrExData brExData,
            long workspaceChangesetId,
            string workspaceBranch,
            BrExWorkspaceCheckoutInfo wkCoInfo,
            List<PendingMergeLink> pendingMergeLinks,
            ReplicationSourceSelection sel,
            FilterCollection filters,
            BuildOptions buildOptions)
        {
            // Clears the Relevant flag on every input changeset first. Later steps only ever set
            // it to true, so without this reset, flags from an earlier build over the same objects
            // would survive.
            RelevantChangesets.CleanRelevants(brExData.Changesets);
            
            BrExTreeBuilder builder = new BrExTreeBuilder();

            // Start tick for LogTime, which reports the milliseconds spent in each step and then
            // moves this value forward.
            long start = Environment.TickCount;

            // The index is keyed and ordered by Guid, so indexedBranches.Values is in Guid order
            // and not in date order. This index is the set of branches the rest of the pipeline
            // treats as existing.
            SortedList<Guid, BrExBranch> indexedBranches =
                ProcessBranches.BuildBranchIndex(brExData.BranchesSortedByDate);

            LogTime(
                "  Tree Branches: {0}",
                ref start);

            // Must run before AddCheckoutChangeset, which needs the workspace changeset found
            // here. The search ignores remote changesets, so only a local changeset with that
            // number can match.
            BrExChangeset workingChangeset = ProcessChangesets.MarkWorkspaceCsetAsRelevant(
                brExData.Changesets, workspaceChangesetId);

            // The checkout changeset is inserted into brExData.Changesets itself, before
            // visibility is computed, so it goes through the same visibility and indexing as real
            // changesets.
            if (workingChangeset != null)
                ProcessChangesets.AddCheckoutChangeset(
                    brExData.Changesets, workingChangeset, wkCoInfo, repInfo);

            // Changesets of branches missing from the index are dropped here. Remote ones must
            // also pass the replication source selection. Everything after this works only on
            // visibleCsets.
            List<BrExChangeset> visibleCsets = ProcessChangesets.GetVisibleCsets(
                brExData.Changesets.AsReadOnly(), sel, Indexed<BrExBranch>.FromSortedList(indexedBranches));

            // Head marking, bounds, indexing and filtering all read this list afterwards. It is
            // sorted once here, and the filter step later removes items from it in place.
            visibleCsets.Sort(new BrExChangesetDateComparer());

            ProcessChangesets.SetCsetsAsHeadOfTheBranch(
                visibleCsets.AsReadOnly(), Indexed<BrExBranch>.FromSortedList(indexedBranches));
            
            // Takes every branch in BranchesSortedByDate, not just the indexed ones. A branch gets
            // bounds and sub-branches only if at least one visible changeset belongs to it.
            ProcessBranches.CalculateBranchBeginAndEndDates(
                brExData.BranchesSortedByDate, visibleCsets);

            // Built after sorting, so a duplicate Guid resolves to the later entry in date order.
            // Link building, label adjustment and relevance all look changesets up here.
            Dictionary<Guid, BrExChangeset> indexedChangesets =
                ProcessChangesets.BuildChangesetIndex(visibleCsets);

            LogTime(
                "  Tree Changesets: {0}",
                ref start);

            // Runs before link building. The changeset index must already exist, because
            // SetWorkingBranch looks up the branch head in it.
            WorkingBranch.ProcessWorkingBranch(
                new ReadOnlyCollection<BrExBranch>(indexedBranches.Values),
                Indexed<BrExChangeset>.FromDictionary(indexedChangesets),
                workspaceChangesetId, workspaceBranch);

            LogTime(
                "  Process working branch: {0}",
                ref start);

            // Raw links become BrExLink objects only when both ends are in the changeset index.
            // Outgoing links are then attached to branches, and incoming and outgoing links to
            // changesets.
            List<BrExLink> links = ProcessMergeLinks.BuildMergeLinks(
                brExData.RawLinks.AsReadOnly(),
                Indexed<BrExChangeset>.FromDictionary(indexedChangesets),
                Indexed<BrExBranch>.FromSortedList(indexedBranches));

            LogTime(
                "  Tree MergeLinks: {0}",
                ref start);

            // Pending links are appended to links after the branch and changeset link lists were
            // attached, so they show up in the tree's link list, the filters and relevance, but
            // not in those per-branch or per-changeset lists. The changeset list passed is a fresh
            // copy of the index values.
            MergeLinkBuilder.BuildInProgressMergeLinks(
                repInfo,
                pendingMergeLinks.AsReadOnly(),
                Indexed<BrExChangeset>.FromDictionary(indexedChangesets),
                links,
                workspaceChangesetId,
                new List<BrExChangeset>(indexedChangesets.Values));

            LogTime(
                "  Pending MergeLinks: {0}",
                ref start);

            // Points each label at the branch and changeset instances in the current indexes. An
            // endpoint missing from an index is passed on as null.
            AdjustLabelCsetAndBranch(
                brExData.Labels,
                Indexed<BrExBranch>.FromSortedList(indexedBranches),
                Indexed<BrExChangeset>.FromDictionary(indexedChangesets));

            // Cleaning happens before custom filtering, so a branch removed here can never be
            // pulled back in by an include filter or its related-branch options.
            if (buildOptions != BuildOptions.DontCleanEmptyBranches)
            {
                ProcessBranches.CleanEmptyAndFilteredBranches(indexedBranches, sel);

                LogTime(
                    "  Tree Clean empty and filtered replicated branches: {0}",
                    ref start);
            }

            // Filters see the links built earlier, including links whose endpoints the filter is
            // about to remove. The result only lists what to remove, and the next two calls apply
            // it to the indexes.
            BrExFilter.FilterResult filterResult = BrExFilter.FilterBranchesAndChangesets(
                filters,
                new ReadOnlyCollection<BrExBranch>(indexedBranches.Values),
                visibleCsets.AsReadOnly(),
                Indexed<BrExBranch>.FromSortedList(indexedBranches),
                links.AsReadOnly());

            RemoveFilteredBranches(indexedBranches, filterResult.BranchesToRemove);
            // The links list is not pruned. RelevantChangesets.Process instead skips links whose
            // endpoints are no longer in the changeset index.
            RemoveFilteredChangesets(indexedChangesets, visibleCsets, filterResult.ChangesetsToRemove);

            LogTime(
                "  Tree Filter by custom branch list {0}",
                ref start);

            // Relevance is computed last, over the pruned indexes, so filtered-out changesets are
            // not marked through links or branch heads.
            RelevantChangesets.Process(
                links.AsReadOnly(),
                new ReadOnlyCollection<BrExBranch>(indexedBranches.Values),
                brExData.Labels.AsReadOnly(),
                Indexed<BrExChangeset>.FromDictionary(indexedChangesets));

            LogTime(
                "  Tree ProcessRelevantChangesets: {0}",
                ref start);

            return new BrExTree(
                repInfo, indexedBranches, indexedChangesets,
                visibleCsets, brExData.Labels, links);
        }

        /// <summary>
        /// Wraps already-built collections without running any pipeline step. The caller must
        /// supply indexes, a sorted list, labels and links that are already consistent with each
        /// other.
        /// </summary>
        public static BrExTree BuildFromSerializedData(
            RepositoryInfo repInfo,
            SortedList<Guid, BrExBranch> indexedBranches,
            Dictionary<Guid, BrExChangeset> indexedChangesets,
            List<BrExChangeset> sortedChangesets,
            List<BrExLabel> labels,
            List<BrExLink> links)
        {
            return new BrExTree(repInfo, indexedBranches, indexedChangesets, sortedChangesets, labels, links);
        }

        /// <summary>
        /// Logs the milliseconds since ticks, then stores the new tick count, so each message
        /// measures only the step since the previous call. msg must contain a {0} placeholder for
        /// the elapsed value.
        /// </summary>
        static void LogTime(string msg, ref long ticks)
        {
            long newTicks = Environment.TickCount;

            mLog.DebugFormat(msg, newTicks - ticks);

            ticks = newTicks;
        }
        
        /// <summary>
        /// Labels keep references from the raw data. This looks up the indexed instances of each
        /// label's branch and changeset by Guid and hands both to the label filler, which may
        /// receive null for either one.
        /// </summary>
        static void AdjustLabelCsetAndBranch(
            List<BrExLabel> labels,
            Indexed<BrExBranch> indexedBranches,
            Indexed<BrExChangeset> indexedChangesets)
        {
            foreach (BrExLabel label in labels)
            {
                BrExBranch labelBranch = null;
                if (label.Branch != null)
                    labelBranch = indexedBranches.Get(label.Branch.Guid);

                BrExChangeset labelCset = null;
                if (label.Changeset != null)
                    labelCset = indexedChangesets.Get(label.Changeset.Guid);

                BrExLabel.BrExTreeLabelFiller.AdjustCsetAndBranch(
                    label, labelBranch, labelCset);
            }
        }

        /// <summary>
        /// Changeset-level steps of the pipeline: indexing, workspace marking, visibility, head
        /// marking and the checkout changeset insertion.
        /// </summary>
        internal static class ProcessChangesets
        {
            /// <summary>
            /// Maps each changeset Guid to its changeset. A repeated Guid keeps the last one in
            /// list order, because the indexer overwrites.
            /// </summary>
            internal static Dictionary<Guid, BrExChangeset> BuildChangesetIndex(
                List<BrExChangeset> sortedChangesets)
            {
                Dictionary<Guid, BrExChangeset> result = new Dictionary<Guid, BrExChangeset>();

                foreach (BrExChangeset cset in sortedChangesets)
                    result[cset.Guid] = cset;

                return result;
            }

            /// <summary>
            /// Returns the first local changeset whose number equals workspaceChangesetId, after
            /// flagging it as relevant and as the workspace changeset. It returns null when there
            /// is no such changeset, for example when the workspace changeset is not part of the
            /// loaded data.
            /// </summary>
            internal static BrExChangeset MarkWorkspaceCsetAsRelevant(
                List<BrExChangeset> changesets, long workspaceChangesetId)
            {
                foreach (BrExChangeset cset in changesets)
                {
                    if (!cset.IsRemote)
                    {
                        if (cset.Id == workspaceChangesetId)
                        {
                            BrExChangeset.BrExTreeCsetFiller
                                .SetRelevant(cset, true);

                            BrExChangeset.BrExTreeCsetFiller
                                .SetAsWorkspaceCset(cset, true);

                            return cset;
                        }
                    }
                }

                return null;
            }

            /// <summary>
            /// Keeps the input order and drops changesets whose branch is not indexed. Local
            /// changesets are otherwise always visible. Remote ones also need their branch to be
            /// visible for their source repository under sel.
            /// </summary>
            internal static List<BrExChangeset> GetVisibleCsets(
                ReadOnlyCollection<BrExChangeset> changesets,
                ReplicationSourceSelection sel,
                Indexed<BrExBranch> indexedBranches)
            {
                List<BrExChangeset> visibleCsets = new List<BrExChangeset>();

                foreach (BrExChangeset cset in changesets)
                {
                    if (indexedBranches.Get(cset.BranchId) == null)
                        continue;

                    if (cset.IsRemote)
                    {
                        if (!RemoteVisibility.IsRemoteChangesetVisible(sel, cset))
                            continue;
                    }
                    
                    visibleCsets.Add(cset);
                }

                return visibleCsets;
            }

            /// <summary>
            /// Compares each changeset Guid with its branch's HeadChangesetId Guid. It only ever
            /// sets the head flag and never clears it, so changesets that are not heads keep
            /// whatever flag they already had.
            /// </summary>
            internal static void SetCsetsAsHeadOfTheBranch(
                ReadOnlyCollection<BrExChangeset> changesets,
                Indexed<BrExBranch> indexedBranches)
            {
                foreach (BrExChangeset cset in changesets)
                {
                    BrExBranch branch = indexedBranches.Get(cset.BranchId);

                    if (branch == null)
                        continue;

                    if (cset.Guid == branch.HeadChangesetId)
                        BrExChangeset.BrExTreeCsetFiller.SetAsHeadCset(cset, true);
                }
            }

            /// <summary>
            /// Adds a checkout changeset for the working changeset when the workspace has
            /// checkouts. The working changeset loses its workspace flag. The new changeset goes
            /// into the list right after the first contiguous run of changesets on the checkout
            /// branch.
            /// </summary>
            internal static void AddCheckoutChangeset(
                List<BrExChangeset> currentChangesets,
                BrExChangeset workingChangeset,
                BrExWorkspaceCheckoutInfo wkCoInfo,
                RepositoryInfo sourceRepInfo)
            {
                if (!WorkspaceHasCheckouts(wkCoInfo))
                    return;

                BrExChangeset checkoutCsetgGhost = BrExChangeset.CreateCheckoutCset(
                    workingChangeset,
                    wkCoInfo.CheckoutBranch,
                    sourceRepInfo);

                BrExChangeset.BrExTreeCsetFiller
                        .SetAsWorkspaceCset(workingChangeset, false);

                int firstCsetOnBranchIndex = FindFirstChangesetOnBranch(
                    currentChangesets,
                    checkoutCsetgGhost.BranchId);

                currentChangesets.Insert(firstCsetOnBranchIndex, checkoutCsetgGhost);
            }

            /// <summary>
            /// No checkout changeset is added without checkout info, without a checkout branch
            /// Guid, or when HasCheckotus is false.
            /// </summary>
            static bool WorkspaceHasCheckouts(BrExWorkspaceCheckoutInfo info)
            {
                if (info == null)
                    return false;

                if (info.CheckoutBranch == Guid.Empty)
                    return false;

                if (!info.HasCheckotus)
                    return false;

                return true;
            }

            /// <summary>
            /// Returns the index just past the first contiguous run of changesets on branchGuid.
            /// For a list whose branches are A, A, B, B, C and target B, the run starts at 2, and
            /// the first mismatch after it (index 4) returns 4. If the run reaches the end of the
            /// list, or the branch never appears, the result is Count, so Insert appends.
            /// </summary>
            static int FindFirstChangesetOnBranch(
                List<BrExChangeset> currentChangesets, Guid branchGuid)
            {
                Guid currentBranchGuid = Guid.Empty;

                for (int i = 0; i < currentChangesets.Count; i++)
                {
                    BrExChangeset cset = currentChangesets[i];

                    if (cset.BranchId != currentBranchGuid)
                    {
                        // currentBranchGuid is still the previous run's branch here, so a match
                        // means the target branch's run has just ended at index i.
                        if (currentBranchGuid == branchGuid)
                            return i;

                        currentBranchGuid = cset.BranchId;
                    }
                }

                return currentChangesets.Count;
            }
        }

        /// <summary>
        /// Branch-level steps: indexing, removing empty or hidden branches, and computing
        /// per-branch bounds and sub-branches.
        /// </summary>
        static class ProcessBranches
        {
            /// <summary>
            /// The SortedList orders branches by Guid. A Guid repeated in the input keeps the last
            /// branch, because the indexer overwrites.
            /// </summary>
            internal static SortedList<Guid, BrExBranch> BuildBranchIndex(
                List<BrExBranch> branches)
            {
                SortedList<Guid, BrExBranch> result = new SortedList<Guid, BrExBranch>();

                foreach (BrExBranch branch in branches)
                {
                    result[branch.Guid] = branch;
                }

                return result;
            }

            /// <summary>
            /// Removes branches that are empty and have no head changeset. Non-empty branches, and
            /// empty branches that still have a head Guid, are kept. It also removes remote
            /// branches that the selection does not make visible for their source repository. Guids
            /// are collected first and removed afterwards, because removing from the SortedList
            /// while enumerating its Values would invalidate the enumerator.
            /// </summary>
            internal static void CleanEmptyAndFilteredBranches(
                SortedList<Guid, BrExBranch> indexedBranches,
                ReplicationSourceSelection sel)
            {
                List<Guid> branchesToRemove = new List<Guid>();
                foreach (BrExBranch branch in indexedBranches.Values)
                {
                    if (branch.IsEmpty() && (branch.HeadChangesetId == Guid.Empty))
                    {
                        branchesToRemove.Add(branch.Guid);
                        continue;
                    }

                    if (branch.IsRemote)
                    {
                        if (!RemoteVisibility.IsRemoteBranchVisible(
                            sel, branch.Guid, branch.SourceRepInfo))
                        {
                            branchesToRemove.Add(branch.Guid);
                        }
                    }
                }

                for (int i = 0; i < branchesToRemove.Count; i++)
                {
                    indexedBranches.Remove(branchesToRemove[i]);
                }
            }

            /// <summary>
            /// Groups the visible changesets by branch Guid and sorts each group by timestamp, then
            /// by Id. The first and last changesets of a group become the branch bounds.
            /// SubBranchBuilder then derives the branch's changeset list and sub-branch containers
            /// from the same sorted group. Branches with no visible changeset are skipped and keep
            /// their earlier values.
            /// </summary>
            internal static void CalculateBranchBeginAndEndDates(
                List<BrExBranch> branches,
                List<BrExChangeset> changesets)
            {
                Dictionary<Guid, List<BrExChangeset>> csetsPerBranch =
                    new Dictionary<Guid, List<BrExChangeset>>();

                foreach (BrExChangeset cset in changesets)
                {
                    if (!csetsPerBranch.ContainsKey(cset.BranchId))
                        csetsPerBranch.Add(cset.BranchId, new List<BrExChangeset>());

                    csetsPerBranch[cset.BranchId].Add(cset);
                }

                ChangesetComparer chComparer = new ChangesetComparer();
                List<BrExChangeset> branchCsets = new List<BrExChangeset>();

                foreach (BrExBranch branch in branches)
                {
                    List<BrExChangeset> brChangesets;

                    if (!csetsPerBranch.TryGetValue(branch.Guid, out brChangesets))
                        continue;

                    if (brChangesets.Count == 0)
                        continue;

                    brChangesets.Sort(chComparer);

                    BrExBranch.BrExTreeBranchFiller.SetChangesetBounds(
                        branch, brChangesets[0],
                        brChangesets[brChangesets.Count - 1]);

                    SubBranchBuilder sbBuilder = new SubBranchBuilder(branch, brChangesets);

                    BrExBranch.BrExTreeBranchFiller.SetChangesets(
                        branch, sbBuilder.GetChangesetsOnBranch());

                    BrExBranch.BrExTreeBranchFiller.SetSubBranchContainers(
                        branch, sbBuilder.GetSubBranchContainers());
                }
            }

            /// <summary>
            /// Orders by TimeStamp, then by Id, so changesets with equal timestamps still get a
            /// stable order. For example, ids 5 and 7 with the same timestamp sort as 5 then 7.
            /// </summary>
            class ChangesetComparer : IComparer<BrExChangeset>
            {
                int IComparer<BrExChangeset>.Compare(BrExChangeset x, BrExChangeset y)
                {
                    int result = x.TimeStamp.CompareTo(y.TimeStamp);

                    if (result != 0)
                        return result;

                    return x.Id.CompareTo(y.Id);
                }
            }
        }

        /// <summary>
        /// Turns raw links into BrExLink objects and attaches them to branches and changesets.
        /// </summary>
        internal class ProcessMergeLinks
        {
            /// <summary>
            /// The links returned here do not include pending merge links; BuildWithOptions appends
            /// those afterwards.
            /// </summary>
            internal static List<BrExLink> BuildMergeLinks(
                ReadOnlyCollection<BrExRawLink> rawLinks,
                Indexed<BrExChangeset> indexedChangesets,
                Indexed<BrExBranch> indexedBranches)
            {
                List<BrExLink> links = MergeLinkBuilder.BuildMergeLinksFromRawLinks(
                    rawLinks, indexedChangesets);

                SetBranchLinks(links, indexedBranches);
                SetChangesetLinks.SetLinks(links, indexedChangesets);
                return links;
            }

            /// <summary>
            /// Walks the links once and flushes the buffered links of a source branch to that
            /// branch whenever the source branch changes, then flushes the final run after the
            /// loop. Links with a missing end are skipped. Each branch receives a copy of the
            /// buffer, so clearing the buffer does not affect the list already assigned.
            /// </summary>
            static void SetBranchLinks(
                List<BrExLink> links, Indexed<BrExBranch> indexedBranches)
            {
                List<BrExLink> brLinks = new List<BrExLink>();

                Guid currentSourceBranch = Guid.Empty;

                foreach (BrExLink link in links)
                {
                    if (link.SourceChangeset == null ||
                        link.DestinationChangeset == null)
                        continue;

                    // Now it is assumed that the links are sorted by
                    //  source branch, so different source branches will come
                    //  in different pieces and it is required that
                    //  the links of the same source branch come together.
                    if (currentSourceBranch != link.SourceChangeset.BranchId)
                    {
                        // Looks up the branch that has just finished. On the first link this is
                        // Guid.Empty, with an empty buffer.
                        BrExBranch srcBranch = indexedBranches.Get(currentSourceBranch);

                        currentSourceBranch = link.SourceChangeset.BranchId;

                        // The buffer is flushed and cleared only when the finished branch is found
                        // in the index. If it is not found, its links stay in the buffer and go to
                        // the next branch.
                        if (srcBranch != null)
                        {
                            BrExBranch.BrExTreeBranchFiller.SetOutgoingLinks(
                                srcBranch, new List<BrExLink>(brLinks));

                            brLinks.Clear();
                            currentSourceBranch = link.SourceChangeset.BranchId;
                        }
                    }

                    brLinks.Add(link);
                }

                // The last run of links has no following branch change to trigger a flush, so it
                // is handled after the loop.
                if (brLinks.Count > 0)
                {
                    BrExBranch srcBranch = indexedBranches.Get(currentSourceBranch);
                    if (srcBranch == null)
                        return;

                    BrExBranch.BrExTreeBranchFiller.SetOutgoingLinks(
                        srcBranch, new List<BrExLink>(brLinks));
                }
            }
        }

        /// <summary>
        /// Creates BrExLink objects for recorded merges and for pending merges in the workspace.
        /// </summary>
        static class MergeLinkBuilder
        {
            /// <summary>
            /// Raw links named intervalcherrypick or intervalcherrypicksubtractive are skipped on
            /// their own. Raw links named interval are expanded: every raw link whose
            /// SourceObjectGuid equals the interval link's Guid becomes one interval link. Every
            /// other raw link becomes a plain link when both of its changesets are indexed.
            /// Related-link lookup scans all raw links, so the cost grows with the number of
            /// interval links times the number of raw links.
            /// </summary>
            internal static List<BrExLink> BuildMergeLinksFromRawLinks(
                ReadOnlyCollection<BrExRawLink> rawLinks,
                Indexed<BrExChangeset> indexedChangesets)
            {
                List<BrExLink> links = new List<BrExLink>();
                foreach (BrExRawLink rawLink in rawLinks)
                {
                    if (IsIntervalDestinationLink(rawLink))
                        continue;

                    if (IsIntervalLink(rawLink))
                    {
                        List<BrExRawLink> relatedLinks = GetRelatedIntervalLinks(
                            rawLink, rawLinks);

                        foreach (BrExRawLink relatedLink in relatedLinks)
                        {
                            AddBrExLinkIfNotNull(CreateIntervalLink(
                                rawLink, relatedLink, indexedChangesets), links);
                        }

                        continue;
                    }

                    AddBrExLinkIfNotNull(CreateLink(rawLink, indexedChangesets), links);
                }

                return links;
            }

            /// <summary>
            /// Each pending merge becomes a link into the checkout changeset, if that changeset is
            /// in the index under CheckoutChangesetGuid. Otherwise the link goes into the local
            /// changeset numbered workspaceChangesetId. With no pending links nothing happens. If
            /// neither destination is found, every pending link is dropped.
            /// </summary>
            internal static void BuildInProgressMergeLinks(
                RepositoryInfo repInfo,
                ReadOnlyCollection<PendingMergeLink> pendingMergeLinks,
                Indexed<BrExChangeset> indexedCsets,
                List<BrExLink> links,
                long workspaceChangesetId,
                List<BrExChangeset> changesets)
            {
                if (pendingMergeLinks == null || pendingMergeLinks.Count == 0)
                    return;

                BrExChangeset workingChangeset = indexedCsets.Get(
                    BrExTreeBuilder.CheckoutChangesetGuid);

                if (workingChangeset == null)
                {
                    workingChangeset = FindLocalChangeset(workspaceChangesetId, changesets);
                }

                foreach (PendingMergeLink link in pendingMergeLinks)
                {
                    AddBrExLinkIfNotNull(CreateInProgressLink(
                        repInfo,
                        link, workingChangeset, changesets), links);

                }
            }

            /// <summary>
            /// Returns null unless both the source and the destination changeset are in the index,
            /// for example when one end belongs to a hidden replicated branch.
            /// </summary>
            static BrExLink CreateLink(
                BrExRawLink link, Indexed<BrExChangeset> indexedCsets)
            {
                BrExChangeset sourceCset = indexedCsets.Get(link.SourceObjectGuid);
                BrExChangeset destinationCset = indexedCsets.Get(link.DestinationObjectGuid);

                if (sourceCset == null || destinationCset == null)
                    return null;

                return BrExLink.BuildMergeLink(
                    link.SourceRepInfo,
                    link.Guid,
                    sourceCset,
                    destinationCset,
                    GetMergeType(link.LinkName));
            }

            /// <summary>
            /// The interval link supplies the range: its source is the FROM changeset and its
            /// destination the TO changeset. The related link supplies the target, the link Guid,
            /// the repository and the merge type. The result links TO to the related link's
            /// destination. For example, an interval from changeset 10 to 15, merged into 30, gives
            /// a link from 15 to 30 with interval 10..15. It returns null if any of the three
            /// changesets is not indexed.
            /// </summary>
            static BrExLink CreateIntervalLink(BrExRawLink intervalLink,
                BrExRawLink realLink,
                Indexed<BrExChangeset> indexedChangesets)
            {
                if (intervalLink == null || realLink == null)
                    return null;

                //IN ORDER TO SETUP THE "interval_instead" LINKS
                BrExChangeset destCset = indexedChangesets.Get(
                    intervalLink.DestinationObjectGuid); //TO

                BrExChangeset realLinkDest = indexedChangesets.Get(realLink.DestinationObjectGuid);

                // Starts from the raw link's remote flag. When at least one end resolves, the
                // result is true if either resolved end is remote.
                bool isRemote = realLink.IsRemote;
                if (destCset != null || realLinkDest != null)
                {
                    isRemote = SafeGetRemote(destCset) || SafeGetRemote(realLinkDest);
                }

                BrExChangesetInterval interval = new BrExChangesetInterval();

                interval.InitialChangeset = indexedChangesets.Get(
                    intervalLink.SourceObjectGuid); //FROM

                interval.FinalChangeset = destCset; //TO

                MergeType mergeType = GetMergeType(realLink.LinkName);

                if (destCset == null || realLinkDest == null ||
                    interval.InitialChangeset == null || interval.FinalChangeset == null)
                    return null;

                return BrExLink.BuildIntervalMergeLink(
                    realLink.SourceRepInfo,
                    realLink.Guid,
                    destCset,
                    realLinkDest,
                    isRemote,
                    interval,
                    mergeType);
            }

            static void AddBrExLinkIfNotNull(
                BrExLink link, List<BrExLink> list)
            {
                if (link != null)
                    list.Add(link);
            }

            static List<BrExRawLink> GetRelatedIntervalLinks(
                BrExRawLink intervalLink, ReadOnlyCollection<BrExRawLink> rawLinks)
            {
                List<BrExRawLink> results = new List<BrExRawLink>();
                foreach (BrExRawLink rawLink in rawLinks)
                {
                    if (rawLink.SourceObjectGuid == intervalLink.Guid)
                    {
                        results.Add(rawLink);
                    }
                }

                return results;
            }

            static bool IsIntervalLink(BrExRawLink link)
            {
                return link.LinkName == "interval";
            }

            static bool IsIntervalDestinationLink(BrExRawLink link)
            {
                return link.LinkName == "intervalcherrypick" ||
                    link.LinkName == "intervalcherrypicksubtractive";
            }

            /// <summary>
            /// Maps a raw link name to a MergeType. Unknown names, and the plain "merge" name, both
            /// map to MergeType.Merge. The case labels compare names exactly, including case.
            /// </summary>
            static MergeType GetMergeType(string linkName)
            {
                switch (linkName)
                {
                    default:
                        return MergeType.Merge;

                    case "merge":
                        return MergeType.Merge;

                    case "cherrypick":
                        return MergeType.Cherrypicking;

                    case "cherrypicksubtractive":
                        return MergeType.CherrypickSubtractive;

                    case "intervalcherrypick":
                        return MergeType.IntervalCherrypick;

                    case "intervalcherrypicksubtractive":
                        return MergeType.IntervalCherrypickSubtractive;
                }
            }

            /// <summary>
            /// The source is found by local changeset number, and the destination is the working
            /// changeset chosen by the caller. The link's interval runs from the merge base to the
            /// source, when a base is known.
            /// </summary>
            static BrExLink CreateInProgressLink(
                RepositoryInfo repInfo,
                PendingMergeLink link,
                BrExChangeset workingChangeset,
                List<BrExChangeset> changesets)
            {
                if (link == null)
                    return null;

                BrExChangeset sourceChangeset = FindLocalChangeset(
                    link.SourceChangesetId, changesets);

                BrExChangeset destinationChangeset = workingChangeset;

                if (sourceChangeset == null || destinationChangeset == null)
                    return null;

                return BrExLink.BuildInProgressMergeLink(
                    repInfo, sourceChangeset, destinationChangeset,
                    GetPendingLinkInterval(link, sourceChangeset, changesets),
                    link.MergeType);
            }

            /// <summary>
            /// A BaseChangesetId of -1 means there is no base, so no interval. A base number that
            /// matches no local changeset also gives null.
            /// </summary>
            static BrExChangesetInterval GetPendingLinkInterval(
                PendingMergeLink link,
                BrExChangeset sourceChangeset,
                List<BrExChangeset> changesets)
            {
                if (link.BaseChangesetId == -1)
                    return null;

                BrExChangeset initialChangeset = FindLocalChangeset(
                    link.BaseChangesetId, changesets);

                if (initialChangeset == null)
                    return null;

                BrExChangesetInterval interval = new BrExChangesetInterval();

                interval.InitialChangeset = initialChangeset;
                interval.FinalChangeset = sourceChangeset;
                return interval;
            }

            /// <summary>
            /// Linear search that matches changeset numbers against local changesets only and skips
            /// remote ones. It returns the first match, or null.
            /// </summary>
            static BrExChangeset FindLocalChangeset(
                long changesetNumber, List<BrExChangeset> changesets)
            {
                foreach (BrExChangeset cset in changesets)
                {
                    if (cset.IsRemote)
                        continue;

                    if (cset.Id == changesetNumber)
                        return cset;
                }

                return null;
            }

            /// <summary>
            /// A null changeset counts as not remote, so the OR in CreateIntervalLink depends only
            /// on the ends that resolved.
            /// </summary>
            static bool SafeGetRemote(BrExChangeset cset)
            {
                if (cset == null)
                    return false;

                return cset.IsRemote;
            }
        }

        /// <summary>
        /// Gives each changeset its incoming and outgoing link lists.
        /// </summary>
        static class SetChangesetLinks
        {
            /// <summary>
            /// Buckets links by destination Guid (incoming) and by source Guid (outgoing), keeping
            /// link order within each bucket. It then assigns each bucket to the indexed changeset.
            /// Changesets with no links get no call, so they keep their earlier lists, and buckets
            /// whose Guid is not indexed are discarded.
            /// </summary>
            internal static void SetLinks(
                List<BrExLink> sortedLinks,
                Indexed<BrExChangeset> indexedCsets)
            {
                Dictionary<Guid, List<BrExLink>> incomingLinksPerCset =
                    new Dictionary<Guid, List<BrExLink>>();

                Dictionary<Guid, List<BrExLink>> outgoingLinksPerCset =
                    new Dictionary<Guid, List<BrExLink>>();

                foreach (BrExLink link in sortedLinks)
                {
                    if (link.SourceChangeset == null ||
                        link.DestinationChangeset == null)
                        continue;

                    Guid sourceCsetGuid = link.SourceChangeset.Guid;
                    Guid destinationCsetGuid = link.DestinationChangeset.Guid;

                    AddLinkToDictionary(
                        destinationCsetGuid, incomingLinksPerCset, link);

                    AddLinkToDictionary(
                        sourceCsetGuid, outgoingLinksPerCset, link);
                }

                foreach (Guid cSetGuid in incomingLinksPerCset.Keys)
                {
                    BrExChangeset cSet = indexedCsets.Get(cSetGuid);

                    if (cSet == null)
                        continue;

                    BrExChangeset.BrExTreeCsetFiller.SetIncomingLinks(
                        cSet, incomingLinksPerCset[cSetGuid]);
                }

                foreach (Guid cSetGuid in outgoingLinksPerCset.Keys)
                {
                    BrExChangeset cSet = indexedCsets.Get(cSetGuid);

                    if (cSet == null)
                        continue;

                    BrExChangeset.BrExTreeCsetFiller.SetOutgoingLinks(
                        cSet, outgoingLinksPerCset[cSetGuid]);
                }
            }

            /// <summary>
            /// Creates the bucket the first time a Guid is seen, then appends the link to it.
            /// </summary>
            static void AddLinkToDictionary(
                Guid changesetGuid,
                Dictionary<Guid, List<BrExLink>> linkDictionary,
                BrExLink link)
            {
                if (!linkDictionary.ContainsKey(changesetGuid))
                {
                    linkDictionary[changesetGuid] = new List<BrExLink>();
                }

                linkDictionary[changesetGuid].Add(link);
            }
        }

        /// <summary>
        /// Finds the branch the workspace is on and flags it.
        /// </summary>
        internal static class WorkingBranch
        {
            /// <summary>
            /// Nothing is flagged when workspaceBranch is null or empty, or when no indexed branch
            /// has that full name.
            /// </summary>
            internal static void ProcessWorkingBranch(
                ReadOnlyCollection<BrExBranch> branches,
                Indexed<BrExChangeset> indexedChangesets,
                long workspaceChangesetId,
                string workspaceBranch)
            {
                BrExBranch workingBranch = GetWorkingBranch(branches, workspaceBranch);

                if (workingBranch == null)
                    return;

                SetWorkingBranch(
                    workingBranch, indexedChangesets, workspaceChangesetId);
            }

            /// <summary>
            /// Exact, case-sensitive comparison of the branch FullName with the given name. A null
            /// branch never matches.
            /// </summary>
            internal static bool IsWorkingBranch(
                BrExBranch branch, string workingBranchName)
            {
                if (branch == null)
                    return false;

                return branch.FullName == workingBranchName;
            }

            /// <summary>
            /// Flags the branch as the workspace branch. If the workspace changeset number differs
            /// from the branch head's number, the head changeset, when indexed, is explicitly set
            /// as not being the workspace changeset.
            /// </summary>
            static void SetWorkingBranch(
                BrExBranch workingBranch,
                Indexed<BrExChangeset> indexedChangesets,
                long workspaceChangesetId)
            {
                BrExBranch.BrExTreeBranchFiller.SetWorkspaceBranch(
                    workingBranch, true);

                if (workspaceChangesetId == workingBranch.LongHeadChangesetId)
                    return;

                BrExChangeset workingChangeset =
                    indexedChangesets.Get(workingBranch.HeadChangesetId);

                if (workingChangeset == null)
                    return;

                BrExChangeset.BrExTreeCsetFiller.SetAsWorkspaceCset(
                    workingChangeset, false);
            }

            /// <summary>
            /// Returns the first branch in the given order, which here is Guid order from the
            /// index, whose full name matches.
            /// </summary>
            static BrExBranch GetWorkingBranch(
                ReadOnlyCollection<BrExBranch> branches, string workspaceBranch)
            {
                if (string.IsNullOrEmpty(workspaceBranch))
                    return null;

                foreach (BrExBranch branch in branches)
                {
                    if (IsWorkingBranch(branch, workspaceBranch))
                    {
                        return branch;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Decides whether replicated data is shown, based on the ReplicationSourceSelection.
        /// </summary>
        internal static class RemoteVisibility
        {
            /// <summary>
            /// A remote changeset is visible exactly when its branch is visible for the changeset's
            /// own source repository.
            /// </summary>
            internal static bool IsRemoteChangesetVisible(
                ReplicationSourceSelection sel, BrExChangeset cs)
            {
                return IsRemoteBranchVisible(sel, cs.BranchId, cs.SourceRepInfo);
            }

            internal static bool IsRemoteBranchVisible(
                ReplicationSourceSelection sel,
                Guid brGuid,
                RepositoryInfo repInfo)
            {
                return IsBranchVisibleOnReplicationSource(
                    sel, brGuid, repInfo.GetRepSpec());
            }

            /// <summary>
            /// A per-branch entry in VisibleRemoteBranches takes precedence: the first entry with
            /// this branch Guid alone decides, through ContainsReplicationSource. A branch without
            /// an entry falls back to whether the selection contains the source repository at all.
            /// </summary>
            static bool IsBranchVisibleOnReplicationSource(
                ReplicationSourceSelection sel,
                Guid brGuid,
                RepositorySpec source)
            {
                foreach (ReplicationSourceSelection.VisibleRemoteBranch br
                    in sel.VisibleRemoteBranches)
                {
                    if (br.BranchGuid == brGuid)
                        return br.ContainsReplicationSource(source);
                }

                return sel.Contains(source);
            }
        }

        /// <summary>
        /// Marks which changesets are relevant and resets those marks.
        /// </summary>
        internal static class RelevantChangesets
        {
            /// <summary>
            /// Only ever sets Relevant to true. It marks changesets that have labels, both ends of
            /// links whose ends are still indexed, and each branch head that is indexed. For
            /// non-empty branches it also marks workspace changesets, changesets whose parent is on
            /// another branch together with that parent, and the earliest and latest changeset by
            /// timestamp. For each sub-branch it marks the two extremes under
            /// BrExChangesetDateComparer and the parent of its minimum.
            /// </summary>
            internal static void Process(
                ReadOnlyCollection<BrExLink> links,
                ReadOnlyCollection<BrExBranch> branches,
                ReadOnlyCollection<BrExLabel> labels,
                Indexed<BrExChangeset> indexedChangesets)
            {
                IComparer<BrExChangeset> comparer = new BrExChangesetDateComparer();

                foreach (BrExLabel label in labels)
                {
                    // The label's own Changeset reference is used without an index lookup, so a
                    // labelled changeset is marked even if filtering removed it.
                    if (label.Changeset != null)
                    {
                        BrExChangeset.BrExTreeCsetFiller.SetRelevant(label.Changeset, true);
                    }
                }

                foreach (BrExLink link in links)
                {
                    if (link.SourceChangeset == null ||
                        link.DestinationChangeset == null)
                        continue;

                    // Links are not pruned after filtering, so this skips links whose ends were
                    // filtered out of the index.
                    if (indexedChangesets.Get(link.SourceChangeset.Guid) == null ||
                            indexedChangesets.Get(link.DestinationChangeset.Guid) == null)
                        continue;

                    BrExChangeset.BrExTreeCsetFiller.SetRelevant(
                        link.SourceChangeset, true);
                    BrExChangeset.BrExTreeCsetFiller.SetRelevant(
                        link.DestinationChangeset, true);
                }

                foreach (BrExBranch branchEx in branches)
                {
                    if (branchEx == null)
                        continue;

                    // At least branchEx.HeadChangesetId should be relevant...
                    BrExChangeset brExHead = indexedChangesets.Get(branchEx.HeadChangesetId);
                    if (brExHead != null)
                        BrExChangeset.BrExTreeCsetFiller.SetRelevant(brExHead, true);

                    if (branchEx.IsEmpty())
                        continue;

                    //...and also the lastest ones, the first ones and the
                    // ones in the middle that are related with another
                    // changesets (i.e. children of other changesets e.g.
                    // the ones starting a new branch)
                    BrExChangeset lastest = branchEx.Changesets[0];
                    BrExChangeset first = branchEx.Changesets[0];
                    foreach (BrExChangeset cset in branchEx.Changesets)
                    {
                        if (cset.IsWorkspaceChangeset)
                            BrExChangeset.BrExTreeCsetFiller.SetRelevant(cset, true);

                        BrExChangeset parent = indexedChangesets.Get(cset.ParentId);
                        if (parent != null && parent.BranchId != cset.BranchId)
                        {
                            // if a changeset is the start of a branch
                            // we set it as relevant.
                            BrExChangeset.BrExTreeCsetFiller.SetRelevant(cset, true);

                            // if the parent changeset starts a branch we set it as relevant
                            BrExChangeset.BrExTreeCsetFiller.SetRelevant(parent, true);
                        }

                        if (cset.TimeStamp > lastest.TimeStamp)
                            lastest = cset;

                        if (cset.TimeStamp < first.TimeStamp)
                            first = cset;
                    }

                    BrExChangeset.BrExTreeCsetFiller.SetRelevant(first, true);
                    BrExChangeset.BrExTreeCsetFiller.SetRelevant(lastest, true);

                    if (branchEx.SubBranchContainers == null)
                        continue;

                    foreach (SubBranchContainer sbContainer in branchEx.SubBranchContainers)
                    {
                        if (sbContainer.SubBranches == null)
                            continue;

                        foreach (BrExSubbranch sb in sbContainer.SubBranches)
                        {
                            // Sub-branch changeset lists are read at index 0 without a check, so
                            // each sub-branch must have at least one changeset.
                            BrExChangeset lastestSbCset = sb.Changesets[0];
                            BrExChangeset firstSbCset = sb.Changesets[0];

                            foreach (BrExChangeset cset in sb.Changesets)
                            {
                                // Under the comparer, firstSbCset ends up as the maximum and
                                // lastestSbCset as the minimum. Both are marked, so only the
                                // parent lookup below depends on which is which.
                                if (comparer.Compare(cset, firstSbCset) > 0)
                                {
                                    firstSbCset = cset;
                                }

                                if (comparer.Compare(cset, lastestSbCset) < 0)
                                {
                                    lastestSbCset = cset;
                                }
                            }

                            BrExChangeset.BrExTreeCsetFiller.SetRelevant(lastestSbCset, true);
                            BrExChangeset.BrExTreeCsetFiller.SetRelevant(firstSbCset, true);

                            // Uses the parent of the minimum changeset of the sub-branch, which is
                            // the changeset it branches off from.
                            BrExChangeset parent = indexedChangesets.Get(lastestSbCset.ParentId);
                            if (parent != null)
                            {
                                // the first subbranch changeset should be relevant since
                                // it also originates a subbranch from the branch
                                BrExChangeset.BrExTreeCsetFiller.SetRelevant(parent, true);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Sets Relevant to false on every non-null changeset. BuildWithOptions calls it before
            /// any step that marks relevance.
            /// </summary>
            internal static void CleanRelevants(List<BrExChangeset> csets)
            {
                foreach (BrExChangeset cset in csets)
                {
                    if (cset == null)
                        continue;

                    BrExChangeset.BrExTreeCsetFiller.SetRelevant(cset, false);
                }
            }
        }

        /// <summary>
        /// Applies include and exclude filters by branch, and returns what to remove instead of
        /// changing the indexes itself.
        /// </summary>
        public static class BrExFilter
        {
            /// <summary>
            /// Combines the two passes. The include pass removes everything outside the include
            /// set, and the exclude pass removes everything inside the exclude set. A branch or
            /// changeset can appear in both lists, which the removal helpers tolerate.
            /// </summary>
            internal static FilterResult FilterBranchesAndChangesets(
                FilterCollection filters,
                ReadOnlyCollection<BrExBranch> branches,
                ReadOnlyCollection<BrExChangeset> changesets,
                Indexed<BrExBranch> indexedBranches,
                ReadOnlyCollection<BrExLink> links)
            {
                FilterResult includedFilterResult =
                    FilterNotIncludedBranches(filters, branches, changesets, indexedBranches, links);

                FilterResult excludedFilterResult =
                    FilterExcludedBranches(filters, branches, changesets, indexedBranches, links);

                includedFilterResult.BranchesToRemove.AddRange(excludedFilterResult.BranchesToRemove);
                includedFilterResult.ChangesetsToRemove.AddRange(excludedFilterResult.ChangesetsToRemove);

                return includedFilterResult;
            }

            /// <summary>
            /// Keep-only filter for callers that already have a set of branch Guids. Branches not
            /// in the set, and changesets on those branches, are returned for removal.
            /// </summary>
            public static FilterResult CustomBranchesFilter(
                ReadOnlyCollection<BrExBranch> branches,
                ReadOnlyCollection<BrExChangeset> changesets,
                GuidSet.Readonly branchesHashset)
            {
                FilterResult result = new FilterResult();
                result.BranchesToRemove = FilterBranches(branches, branchesHashset, false);
                result.ChangesetsToRemove = FilterChangesets(changesets, branchesHashset, false);
                return result;
            }

            private static FilterResult FilterNotIncludedBranches(
                FilterCollection filters,
                ReadOnlyCollection<BrExBranch> branches,
                ReadOnlyCollection<BrExChangeset> changesets,
                Indexed<BrExBranch> indexedBranches,
                ReadOnlyCollection<BrExLink> links)
            {
                // Without include filters nothing is removed by this pass. With them, only
                // branches in the built set and their changesets survive.
                if (filters.IncludedFilters == null || filters.IncludedFilters.Count == 0)
                    return FilterResult.Empty();

                GuidSet.Readonly branchesHashset =
                    CustomBranchListBuilder.BuildCustomBranchHashset(
                        filters.IncludedFilters.AsReadOnly(), branches, indexedBranches, links);

                FilterResult result = new FilterResult();
                result.BranchesToRemove = FilterBranches(branches, branchesHashset, false);
                result.ChangesetsToRemove = FilterChangesets(changesets, branchesHashset, false);
                return result;
            }

            private static FilterResult FilterExcludedBranches(
                FilterCollection filters,
                ReadOnlyCollection<BrExBranch> branches,
                ReadOnlyCollection<BrExChangeset> changesets,
                Indexed<BrExBranch> indexedBranches,
                ReadOnlyCollection<BrExLink> links)
            {
                GuidSet.Readonly branchesHashset =
                    CustomBranchListBuilder.BuildCustomBranchHashset(
                        filters.ExcludedFilters.AsReadOnly(), branches, indexedBranches, links);

                // An empty exclude set removes nothing. Otherwise, branches in the set and
                // changesets on them are returned for removal.
                if (branchesHashset == null || branchesHashset.Count == 0)
                    return FilterResult.Empty();
                
                FilterResult result = new FilterResult();
                result.BranchesToRemove = FilterBranches(branches, branchesHashset, true);
                result.ChangesetsToRemove = FilterChangesets(changesets, branchesHashset, true);
                return result;
            }

            /// <summary>
            /// Returns each branch whose membership in the set equals bHasToRemoveContained. With
            /// true, a branch in the set is returned; with false, a branch outside the set is
            /// returned.
            /// </summary>
            private static List<BrExBranch> FilterBranches(
                ReadOnlyCollection<BrExBranch> branches,
                GuidSet.Readonly branchesSet, bool bHasToRemoveContained)
            {
                List<BrExBranch> result = new List<BrExBranch>();

                foreach (BrExBranch branch in branches)
                {
                    if (branchesSet.Contains(branch.Guid) != bHasToRemoveContained)
                        continue;

                    result.Add(branch);
                }

                return result;
            }

            /// <summary>
            /// Same rule as FilterBranches, applied to each changeset through its BranchId.
            /// </summary>
            private static List<BrExChangeset> FilterChangesets(
                ReadOnlyCollection<BrExChangeset> changesets,
                GuidSet.Readonly branchesSet, bool bHasToRemoveContained)
            {
                List<BrExChangeset> resultremove = new List<BrExChangeset>();

                foreach (BrExChangeset cset in changesets)
                {
                    if (branchesSet.Contains(cset.BranchId) != bHasToRemoveContained)
                        continue;

                    resultremove.Add(cset);
                }

                return resultremove;
            }

            /// <summary>
            /// Lists of branches and changesets the caller must remove. Empty() gives non-null
            /// lists, so AddRange and the removal loops work without null checks.
            /// </summary>
            public class FilterResult
            {
                internal List<BrExBranch> BranchesToRemove;
                internal List<BrExChangeset> ChangesetsToRemove;

                internal static FilterResult Empty()
                {
                    FilterResult result = new FilterResult();
                    result.BranchesToRemove = new List<BrExBranch>();
                    result.ChangesetsToRemove = new List<BrExChangeset>();
                    return result;
                }
            }

            /// <summary>
            /// Set of Guids backed by a dictionary with null values. Add is idempotent, and Remove
            /// ignores Guids that are absent.
            /// </summary>
            public class GuidSet
            {
                private Dictionary<Guid, object> mDictionary = new Dictionary<Guid, object>();

                public void Add(Guid g)
                {
                    mDictionary[g] = null;
                }

                public void Remove(Guid g)
                {
                    mDictionary.Remove(g);
                }

                public bool Contains(Guid g)
                {
                    return mDictionary.ContainsKey(g);
                }

                public int CountForTesting()
                {
                    return mDictionary.Count;
                }

                public Readonly GetReadonly()
                {
                    return new Readonly(this);
                }

                /// <summary>
                /// Returns the dictionary's live key collection. Changing this set while
                /// enumerating the result invalidates the enumeration.
                /// </summary>
                public ICollection<Guid> GetGuids()
                {
                    return mDictionary.Keys;
                }

                /// <summary>
                /// Read-only view that holds a reference to the GuidSet, not a copy, so later
                /// changes to the set show through Contains and Count.
                /// </summary>
                public class Readonly
                {
                    public Readonly(GuidSet h)
                    {
                        mHashSet = h;
                    }

                    public bool Contains(Guid g)
                    {
                        return mHashSet.Contains(g);
                    }

                    public int Count
                    {
                        get { return mHashSet.mDictionary.Count; }
                    }

                    GuidSet mHashSet;
                }
            }
        }

        /// <summary>
        /// Turns layout filters into the set of branch Guids they select, based on the branches and
        /// links built in the pipeline.
        /// </summary>
        public static class CustomBranchListBuilder
        {
            /// <summary>
            /// A null filter list gives null, which FilterExcludedBranches treats as empty.
            /// Otherwise the result is the union over all filters, built in order into one shared
            /// set. A later filter's ExcludeIntegratedBranches can therefore remove branches added
            /// by earlier filters.
            /// </summary>
            public static BrExFilter.GuidSet.Readonly BuildCustomBranchHashset(
                ReadOnlyCollection<BrExLayoutFilter> filters,
                ReadOnlyCollection<BrExBranch> branches,
                Indexed<BrExBranch> indexedBranches,
                ReadOnlyCollection<BrExLink> links)
            {
                if (filters == null)
                    return null;

                BrExFilter.GuidSet branchesSet = new BrExFilter.GuidSet();

                foreach (BrExLayoutFilter filter in filters)
                {
                    FillBranches(filter, branchesSet, branches, indexedBranches, links);
                    FillChangesetsBranches(filter, branchesSet, links);
                }

                return new BrExFilter.GuidSet.Readonly(branchesSet);
            }

            /// <summary>
            /// Each listed branch is added, followed by the related branches its option flags ask
            /// for. Integrated branches are removed only after all of this filter's branches are
            /// processed, and the removal checks every Guid collected so far.
            /// </summary>
            private static void FillBranches(
                BrExLayoutFilter filter,
                BrExFilter.GuidSet branchesSet,
                ReadOnlyCollection<BrExBranch> branches,
                Indexed<BrExBranch> indexedBranches,
                ReadOnlyCollection<BrExLink> links)
            {
                if (filter.Branches == null)
                    return;

                foreach (Guid branchId in filter.Branches)
                {
                    IncludeRelatedBranch(branchId, branchesSet);

                    if (IsFlagActive(RelatedBranchFlags.IncludeChildBranches, filter.Options))
                        IncludeRelatedBranches(GetRecursiveChildBranches(branchId, branches), branchesSet);

                    if (IsFlagActive(RelatedBranchFlags.IncludeMergeDestinationBranches, filter.Options))
                        IncludeRelatedBranches(GetMergeDestinations(branchId, links), branchesSet);

                    if (IsFlagActive(RelatedBranchFlags.IncludeMergeSourceBranches, filter.Options))
                        IncludeRelatedBranches(GetMergeSources(branchId, links), branchesSet);

                    if (IsFlagActive(RelatedBranchFlags.IncludeParentBranches, filter.Options))
                        IncludeRelatedBranch(GetParentBranch(branchId, indexedBranches), branchesSet);

                    if (IsFlagActive(RelatedBranchFlags.IncludePendingMerges, filter.Options))
                        IncludeRelatedBranches(GetPendingMerges(branchId, branches, indexedBranches, links), branchesSet);
                }

                if (IsFlagActive(RelatedBranchFlags.ExcludeIntegratedBranches, filter.Options))
                    ExcludeRelatedBranches(GetIntegratedBranches(branchesSet, branches, indexedBranches, links), branchesSet);
            }

            /// <summary>
            /// A listed changeset contributes the branches that merged into it and the branches it
            /// merged into, but not its own branch.
            /// </summary>
            private static void FillChangesetsBranches(
                BrExLayoutFilter filter,
                BrExFilter.GuidSet branchesSet,
                ReadOnlyCollection<BrExLink> links)
            {
                if (filter.Changesets == null)
                    return;

                foreach (Guid changesetId in filter.Changesets)
                {
                    IncludeRelatedBranches(GetChangesetMergeSources(changesetId, links), branchesSet);
                    IncludeRelatedBranches(GetChangesetMergeDestinations(changesetId, links), branchesSet);
                }
            }

            /// <summary>
            /// Returns the destination branch of each link leaving a changeset of branchId.
            /// Duplicates are possible; IncludeRelatedBranch ignores Guids already present.
            /// </summary>
            private static List<Guid> GetMergeDestinations(Guid branchId, ReadOnlyCollection<BrExLink> links)
            {
                List<Guid> result = new List<Guid>();

                foreach (BrExLink link in links)
                {
                    if (link.SourceChangeset.BranchId == branchId)
                    {
                        result.Add(link.DestinationChangeset.BranchId);
                    }
                }

                return result;
            }

            /// <summary>
            /// Returns the source branch of each link arriving at a changeset of branchId, possibly
            /// with duplicates.
            /// </summary>
            private static List<Guid> GetMergeSources(Guid branchId, ReadOnlyCollection<BrExLink> links)
            {
                List<Guid> result = new List<Guid>();

                foreach (BrExLink link in links)
                {
                    if (link.DestinationChangeset.BranchId == branchId)
                    {
                        result.Add(link.SourceChangeset.BranchId);
                    }
                }

                return result;
            }

            /// <summary>
            /// Depth-first collection of all descendants through ParentId. For example, with A as
            /// the parent of B and B as the parent of C, asking for A gives B then C. Each level
            /// rescans the whole branch list.
            /// </summary>
            private static List<Guid> GetRecursiveChildBranches(
                Guid branchId,
                ReadOnlyCollection<BrExBranch> branches)
            {
                List<Guid> result = new List<Guid>();
                IList<Guid> children = GetChildBranches(branchId, branches);
                result.AddRange(children);

                foreach (Guid childId in children)
                {
                    result.AddRange(GetRecursiveChildBranches(childId, branches));
                }

                return result;
            }

            private static List<Guid> GetChildBranches(
                Guid branchId,
                ReadOnlyCollection<BrExBranch> branches)
            {
                List<Guid> result = new List<Guid>();

                foreach (BrExBranch branch in branches)
                {
                    if (branch.ParentId == branchId)
                    {
                        result.Add(branch.Guid);
                    }
                }

                return result;
            }

            /// <summary>
            /// Returns Guid.Empty when the branch is not indexed, and IncludeRelatedBranch ignores
            /// Guid.Empty.
            /// </summary>
            private static Guid GetParentBranch(Guid branchId, Indexed<BrExBranch> indexedBranches)
            {
                BrExBranch branch = indexedBranches.Get(branchId);

                if (branch == null)
                    return Guid.Empty;

                return branch.ParentId;
            }

            /// <summary>
            /// Descendants of branchId that are not integrated into it. The integrated set grows as
            /// children are checked, in depth-first order. For example, if B's last changeset
            /// merged into A and C's last changeset merged into B, B is found integrated first, and
            /// C then counts as integrated because its merge lands on a branch already in the set.
            /// </summary>
            private static List<Guid> GetPendingMerges(
                Guid branchId,
                ReadOnlyCollection<BrExBranch> branches,
                Indexed<BrExBranch> indexedBranches,
                ReadOnlyCollection<BrExLink> links)
            {
                List<Guid> children = GetRecursiveChildBranches(branchId, branches);
                List<Guid> pendingMerges = new List<Guid>();

                BrExFilter.GuidSet integrated = new BrExFilter.GuidSet();
                foreach (Guid child in children)
                {
                    BrExBranch branch = indexedBranches.Get(child);
                    if (branch == null)
                        continue;

                    BrExBranch destBranch = indexedBranches.Get(branchId);
                    if (destBranch == null)
                        continue;

                    if (IsIntegrated(branch, destBranch, integrated, indexedBranches, links))
                    {
                        integrated.Add(child);
                        continue;
                    }

                    pendingMerges.Add(child);
                }

                return pendingMerges;
            }

            /// <summary>
            /// A branch in the set is integrated when it merged into a branch whose FullName is a
            /// strict prefix of its own. The result is built in a separate set, so
            /// ExcludeRelatedBranches enumerates a collection distinct from the one it removes
            /// from.
            /// </summary>
            private static ICollection<Guid> GetIntegratedBranches(
                BrExFilter.GuidSet branchesSet,
                ReadOnlyCollection<BrExBranch> branches,
                Indexed<BrExBranch> indexedBranches,
                ReadOnlyCollection<BrExLink> links)
            {
                BrExFilter.GuidSet result = new BrExFilter.GuidSet();

                foreach (Guid g in branchesSet.GetGuids())
                {
                    BrExBranch b = indexedBranches.Get(g);
                    if (b == null)
                        continue;

                    if (IsIntegrated(b, branches, indexedBranches, links))
                        result.Add(g);
                }

                return result.GetGuids();
            }

            /// <summary>
            /// True only when every bit of operation is set in flags.
            /// </summary>
            private static bool IsFlagActive(RelatedBranchFlags operation, RelatedBranchFlags flags)
            {
                return (flags & operation) == operation;
            }

            private static void IncludeRelatedBranches(ICollection<Guid> branchesGuids, BrExFilter.GuidSet branches)
            {
                foreach (Guid branchesGuid in branchesGuids)
                {
                    IncludeRelatedBranch(branchesGuid, branches);
                }
            }

            private static void ExcludeRelatedBranches(ICollection<Guid> branchesGuids, BrExFilter.GuidSet branches)
            {
                foreach (Guid branchesGuid in branchesGuids)
                {
                    ExcludeRelatedBranch(branchesGuid, branches);
                }
            }

            private static void IncludeRelatedBranch(Guid guid, BrExFilter.GuidSet branches)
            {
                if (guid == Guid.Empty)
                    return;
                if (branches.Contains(guid))
                    return;
                branches.Add(guid);
            }

            private static void ExcludeRelatedBranch(Guid guid, BrExFilter.GuidSet branches)
            {
                if (guid == Guid.Empty)
                    return;
                if (!branches.Contains(guid))
                    return;

                branches.Remove(guid);
            }

            /// <summary>
            /// Tries every other branch whose FullName begins with this branch's FullName as the
            /// merge target, for example "/main" for "/main/task". Each attempt starts with an
            /// empty integrated set. A null branch counts as integrated.
            /// </summary>
            private static bool IsIntegrated(
                BrExBranch branch,
                ReadOnlyCollection<BrExBranch> branches,
                Indexed<BrExBranch> indexedBranches,
                ReadOnlyCollection<BrExLink> links)
            {
                if (branch == null)
                    return true;

                foreach (BrExBranch destBranch in branches)
                {
                    if (branch.FullName.Equals(destBranch.FullName))
                        continue;

                    if (!branch.FullName.StartsWith(destBranch.FullName))
                        continue;

                    if (IsIntegrated(branch, destBranch, new BrExFilter.GuidSet(), indexedBranches, links))
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Only the source's last changeset counts. The source is integrated when a link from
            /// it reaches destination directly, reaches a branch already known to be integrated, or
            /// reaches a branch that is itself integrated into destination, checked recursively. A
            /// missing end, the same branch, or a source without changesets counts as integrated. A
            /// last changeset with no outgoing links does not.
            /// </summary>
            private static bool IsIntegrated(
                BrExBranch source,
                BrExBranch destination,
                BrExFilter.GuidSet integratedBranches,
                Indexed<BrExBranch> indexedBranches,
                ReadOnlyCollection<BrExLink> links)
            {
                if (source == null || destination == null)
                    return true;

                if (source.Guid == destination.Guid)
                    return true;

                BrExChangeset lastChangeset = GetLastChangeset(source);
                if (lastChangeset == null)
                    return true;

                List<BrExLink> mergeLinks = GetMergeLinks(lastChangeset, links);
                if (mergeLinks.Count == 0)
                    return false;

                foreach (BrExLink mergeLink in mergeLinks)
                {
                    if (mergeLink.DestinationChangeset.BranchId == destination.Guid)
                        return true;

                    if (integratedBranches.Contains(mergeLink.DestinationChangeset.BranchId))
                        return true;

                    // If the target branch is not indexed, the lookup yields null and the
                    // recursive call returns true.
                    BrExBranch mergedBranch = indexedBranches.Get(mergeLink.DestinationChangeset.BranchId);
                    if (IsIntegrated(mergedBranch, destination, integratedBranches,
                        indexedBranches, links))
                        return true;
                }

                return false;
            }

            /// <summary>
            /// The last element of the branch's Changesets list, or null for an empty branch.
            /// </summary>
            private static BrExChangeset GetLastChangeset(BrExBranch branch)
            {
                if (branch.IsEmpty())
                    return null;

                return branch.Changesets[branch.Changesets.Count - 1];
            }

            /// <summary>
            /// Links leaving the given changeset, matched by Guid.
            /// </summary>
            private static List<BrExLink> GetMergeLinks(BrExChangeset source, ReadOnlyCollection<BrExLink> links)
            {
                List<BrExLink> result = new List<BrExLink>();

                foreach (BrExLink l in links)
                {
                    if (l.SourceChangeset.Guid == source.Guid)
                        result.Add(l);
                }

                return result;
            }

            private static List<Guid> GetChangesetMergeDestinations(Guid changesetId, ReadOnlyCollection<BrExLink> links)
            {
                List<Guid> result = new List<Guid>();

                foreach (BrExLink link in links)
                {
                    if (link.SourceChangeset.Guid == changesetId)
                    {
                        result.Add(link.DestinationChangeset.BranchId);
                    }
                }

                return result;
            }

            private static List<Guid> GetChangesetMergeSources(Guid changesetId, ReadOnlyCollection<BrExLink> links)
            {
                List<Guid> result = new List<Guid>();

                foreach (BrExLink link in links)
                {
                    if (link.DestinationChangeset.Guid == changesetId)
                    {
                        result.Add(link.SourceChangeset.BranchId);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Lets the testing entry point skip the step that cleans empty and hidden branches.
        /// </summary>
        enum BuildOptions
        {
            None,
            DontCleanEmptyBranches
        }

        /// <summary>
        /// Key under which BuildInProgressMergeLinks looks up the checkout changeset in the
        /// changeset index.
        /// </summary>
        public static Guid CheckoutChangesetGuid = new Guid(
            "4AD7100F-DA98-4365-916F-EFFAF351B2F0");

        /// <summary>
        /// Receives the per-step timing messages written by LogTime at debug level.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("BranchExplorer");
    }
}
