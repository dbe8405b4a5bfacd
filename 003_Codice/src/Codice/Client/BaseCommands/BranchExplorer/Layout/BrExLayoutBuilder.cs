/*
 * Builds a branch explorer drawing layout from a BrExTree by filtering branches, changesets and
 * labels by the display options, turning the distinct days of changesets and branch ends into
 * ordered columns, packing branches into rows ("slots") so their changeset ranges do not overlap,
 * and then creating draw-info objects for changesets, merge links, sub-branch containers and label
 * groups. The stages must run in a fixed order: branch rows first, because a changeset's row comes
 * from its branch in indexedBranches, then changesets, because links, branch bounds and labels
 * look them up in indexedChangesets. The four-argument CalculateLayout caches the last result and
 * recomputes only when the tree or hidden-branch manager reference changes, when a tracked display
 * option changes, or when relayout mode is requested. Calls on one instance share state between
 * them: the cached layout, the previous tree, options and manager, and the table of preallocated
 * branch rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Codice.CM.Common;
using static Codice.Client.BaseCommands.BranchExplorer.ExplorerData.BrExTreeBuilder;
using Codice.Client.BaseCommands.BranchExplorer.ExplorerTree;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    public class BrExLayoutBuilder
    {
        /// <summary>
        /// Added to a parent branch's row to get the first row a child branch may search, so a
        /// placed child always ends up in a row below its placed parent.
        /// </summary>
        private const int ReservedColumnsAtEndOfBranch = 1;

        /// <summary>
        /// Largest number of label names written into a label's screen caption before "..." is
        /// appended.
        /// </summary>
        const int OPENED_LABEL_MAX = 3;

        /// <summary>
        /// Returns the cached layout unless something that affects it changed; the tree and the
        /// hidden-branch manager are compared by reference, so changing the contents of the same
        /// instances does not trigger a recalculation on its own.
        /// </summary>
        public BrExLayout CalculateLayout(
            BrExTree tree,
            HiddenBranchManager hiddenBranches,
            DisplayOptions displayOptions,
            bool createLayoutToBeSerialized
            )
        {
            // Kept in a field because it is read deep in the pipeline, in GetStartIndexForBranch,
            // and also by later direct calls to the two-argument overload.
            mCreateLayoutToBeSerialized = createLayoutToBeSerialized;

            //relayout calculation if display options changed
            bool recalculateLayout = false;

            // On the first call mPrevBrExTree is null, so any non-null tree forces a calculation.
            if (mPrevBrExTree != tree)
            {
                mPrevBrExTree = tree;
                recalculateLayout = true;
            }
            if (mHiddenBranchManager != hiddenBranches)
            {
                mHiddenBranchManager = hiddenBranches;
                recalculateLayout = true;
            }

            // Before the first Set there are no previous options to compare against, so only a
            // tree or manager change can trigger a calculation here.
            if (mPrevDisplayOptions.Initialized())
            {
                recalculateLayout |= mPrevDisplayOptions.OptionsChanged(displayOptions);
                // RelayoutMode forces a recalculation even when nothing tracked has changed, but
                // only once a previous call has recorded options.
                recalculateLayout |= displayOptions.RelayoutMode;
            }

            if (recalculateLayout)
                mLayout = CalculateLayout(displayOptions, tree);

            // Recorded whether or not a recalculation happened, so the next call compares against
            // the options of this call.
            mPrevDisplayOptions.Set(displayOptions);

            // When nothing tracked changed this is the layout from an earlier call; options that
            // PrevDisplayOptions does not compare do not refresh it.
            return mLayout;
        }

        /// <summary>
        /// Runs the whole uncached pipeline; it also reads mHiddenBranchManager and
        /// mCreateLayoutToBeSerialized, so it uses whatever values the last four-argument call
        /// stored.
        /// </summary>
        public BrExLayout CalculateLayout(DisplayOptions displayOptions, BrExTree brExTree)
        {
            // Both indexes start empty, are filled by GenerateBranchSlots and GenerateChangesets,
            // and are read by every later stage.
            Dictionary<Guid, BranchDrawInfo> indexedBranches = new Dictionary<Guid, BranchDrawInfo>();
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets = new Dictionary<Guid, ChangesetDrawInfo>();

            // get visible data
            List<BrExBranch> visibleBranches;
            List<BrExChangeset> visibleChangesets;
            List<BrExLabel> visibleLabels;

            // Besides filtering, this writes each visible changeset's position within its day onto
            // the changeset objects themselves.
            PreprocessData(
                displayOptions, brExTree, 
                out visibleBranches, out visibleChangesets, out visibleLabels);

            // generate date list, columns, branches and changesets (= calculate layout)
            SortedList dates = GenerateDatesList(visibleBranches, visibleChangesets);

            // One column per distinct day in ascending order; a column's index equals its day's
            // index in dates, which is the Column given to changesets.
            List<ColumnDrawInfo> columnDraws = GenerateColumns(dates);

            int slotCount;
            List<LinkDrawInfo> linkDraws;

            // Links come from the whole tree, not the filtered data; links whose ends were not
            // drawn are dropped later in GenerateLinks.
            List<BrExLink> links = brExTree.GetLinks();

            // Must run before GenerateChangesets, which takes each changeset's row from its branch
            // entry in indexedBranches.
            List<BranchDrawInfo> branchDraws = GenerateBranchSlots(
                brExTree, visibleBranches, indexedBranches, visibleChangesets,
                links, out slotCount);

            // Also fills indexedChangesets and sets parents, branch bounds and sub-branch
            // containers on the draw objects.
            List<ChangesetDrawInfo> changesetDraws = GenerateChangesets(
                brExTree, displayOptions, branchDraws, dates,
                visibleChangesets, indexedBranches, indexedChangesets);

            // Runs after the changesets are indexed, since a link is kept only when both of its
            // ends have draw info.
            linkDraws = GenerateLinks(links, indexedBranches, indexedChangesets);

            Dictionary<Guid, LabelDrawInfo> indexedLabels = 
                new Dictionary<Guid, LabelDrawInfo>(visibleLabels.Count);

            // Labels are grouped into one draw object per labelled changeset that has draw info.
            List<LabelDrawInfo> labelDraws = GenerateLabels(
                visibleLabels, indexedLabels, indexedChangesets);

            // Create overall layout
            BrExLayout layout = BrExLayout.Build(
                dates, columnDraws, branchDraws, linkDraws,
                labelDraws, changesetDraws, visibleChangesets, indexedChangesets, slotCount);

            // calculate overall screen size
            layout.SetSize(GenerateScreenDrawingInfo(displayOptions, layout));

            return layout;
        }

        /// <summary>
        /// Measures the finished layout with the screen layout for the current mode:
        /// DefaultScreenLayout for horizontal mode and VerticalScreenLayout, which derives from it,
        /// for vertical mode.
        /// </summary>
        BrExLayout.BrExSize GenerateScreenDrawingInfo(DisplayOptions displayOptions, BrExLayout layout)
        {
            DefaultScreenLayout builder = null;

            if (displayOptions.LayoutMode == LayoutMode.Horizontal)
            {
                builder = new DefaultScreenLayout(layout);
            }
            if (displayOptions.LayoutMode == LayoutMode.Vertical)
            {
                builder = new VerticalScreenLayout(layout);
            }

            builder.ProcessObjects();

            return builder.GetSize();
        }

        /// <summary>
        /// A slot is one row of the layout: an array with one cell per changeset of the tree in its
        /// sort order, where Guid.Empty marks a free cell and any other value is the branch
        /// occupying it. Appending makes the new row's index equal to the previous row count.
        /// </summary>
        Guid[] AddNewBranchSlot(int csetCount, List<Guid[]> slots)
        {
            Guid[] guids = new Guid[csetCount];
            slots.Add(guids);

            return guids;
        }

        /// <summary>
        /// True when every cell from startIndex to endIndex + 1 is free; the extra cell keeps one
        /// free cell after a branch so the next branch in the same row cannot start right at its
        /// end.
        /// </summary>
        bool PeekSlot(Guid[] slot, int startIndex, int endIndex)
        {
            // Clamped to the last cell. Example: with 10 cells, start 3 and end 5 check cells 3 to
            // 6, while start 3 and end 9 check cells 3 to 9.
            int endIndexLimited = endIndex + 1;

            if (endIndexLimited > (slot.Length - 1))
                endIndexLimited = slot.Length - 1;

            for (int i = startIndex; i <= endIndexLimited; i++)
            {
                if (slot[i] != Guid.Empty)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Marks the same range as PeekSlot, so the reserved cell after the branch is also written
        /// with the branch's Guid and counts as occupied afterwards.
        /// </summary>
        void PokeSlot(Guid[] slot, int startIndex, int endIndex, Guid val)
        {
            int endIndexLimited = endIndex + 1;

            if (endIndexLimited > (slot.Length - 1))
                endIndexLimited = slot.Length - 1;

            for (int i = startIndex; i <= endIndexLimited; i++)
            {
                slot[i] = val;
            }
        }

        /// <summary>
        /// Level is one more than the parent's draw level, or 0 when the parent has no entry yet.
        /// Example: a parent at level 1 gives 2. Because indexedBranches is filled in sorted order,
        /// a child placed before its parent, or whose parent is filtered out, gets level 0.
        /// </summary>
        int GetLevelForBranch(Dictionary<Guid, BranchDrawInfo> indexedBranches, Guid parentId)
        {
            BranchDrawInfo parentBranchDraw = null;
            indexedBranches.TryGetValue(parentId, out parentBranchDraw);

            return parentBranchDraw != null ? parentBranchDraw.HierarchyLevel + 1 : 0;
        }

        /// <summary>
        /// Only the day part of each branch's EndDate is pushed, so several branches ending on the
        /// same day add one column.
        /// </summary>
        void PushExplorerBranchDates(ICollection branches, SortedList dates)
        {
            if (branches != null)
            {
                foreach (BrExBranch currBranch in branches)
                {
                    this.PushDate(currBranch.EndDate.Date, dates);
                }
            }
        }

        /// <summary>
        /// Only the day part of each timestamp is pushed, so all changesets of one day share one
        /// column.
        /// </summary>
        void PushChangesetDates(ICollection changesets, SortedList dates)
        {
            if (changesets != null)
            {
                foreach (BrExChangeset currChangeset in changesets)
                {
                    this.PushDate(currChangeset.TimeStamp.Date, dates);
                }
            }
        }

        /// <summary>
        /// Adds the day as a key once; the stored value 0 is not read anywhere in this class, the
        /// SortedList is used as an ordered set of days.
        /// </summary>
        void PushDate(object obj, SortedList dates)
        {
            if (obj != null && !object.ReferenceEquals(obj, DBNull.Value))
            {
                if (!dates.ContainsKey(obj))
                {
                    dates[obj] = 0;
                }
            }
        }

        /// <summary>
        /// Applies the level, relevance and hidden-branch filters in that order. Removing a branch
        /// by level does not remove its changesets here; those get no draw info later because their
        /// branch has no entry in indexedBranches.
        /// </summary>
        void BuildVisibleData(
            DisplayOptions displayOptions, BrExTree brExTree,
            out List<BrExBranch> visibleBranches,
            out List<BrExChangeset> visibleChangesets,
            out List<BrExLabel> visibleLabels)
        {
            visibleBranches = brExTree.GetBranches();
            // The date order matters: SetChangesetLocations groups changesets of one day only when
            // they are adjacent.
            visibleChangesets = brExTree.GetChangesetsSortedByDate();
            visibleLabels = brExTree.GetLabels();

            // A BranchLevel of 0 or below disables the level filter.
            if (displayOptions.BranchLevel > 0)
            {
                visibleBranches = BuildInsideLevelBranches(
                    visibleBranches, displayOptions);
            }

            // To display relevant changesets, we have to filter changesets ones.
            // It will save us a lot of logic on the graph building process.
            if (displayOptions.DisplayOnlyRelevantChangesets)
            {
                // Once non-relevant changesets are dropped, later steps re-link what is drawn
                // through relevant parents and relevant branch bounds.
                visibleChangesets = GetOnlyRelevantCsets(visibleChangesets);
            }

            // To display hidden branches, we have to filter branches and changesets ones.
            // It will save us a lot of logic on the graph building process.
            if (!displayOptions.EditionMode)
            {
                BrExFilter.GuidSet hiddenBranches;

                // Only outside edition mode are hidden branches removed; in edition mode they stay
                // in the lists.
                visibleBranches = RemoveEditionModeNotVisibleBranches(
                    visibleBranches, out hiddenBranches);

                // Changesets of hidden branches are dropped as well, so no draw info is ever
                // created for them.
                visibleChangesets = RemoveEditionModeNotVisibleChangesets(
                    visibleChangesets, hiddenBranches);
            }
        }

        /// <summary>
        /// Asks the hidden-branch manager for the complete hidden set over the given branches,
        /// flags each hidden branch with SetJavaBrExIsHiddenBranch(true) and returns the rest in
        /// their original order. The flag is only ever set to true here, never cleared.
        /// </summary>
        List<BrExBranch> RemoveEditionModeNotVisibleBranches(
            List<BrExBranch> branches,
            out BrExFilter.GuidSet hiddenBranches)
        {
            // Starts as an empty set so the out value is usable even when there is no manager, in
            // which case no changeset is removed either.
            hiddenBranches = new BrExFilter.GuidSet();

            // by default all branches will be visible if the filter object isn't available
            if (mHiddenBranchManager == null)
                return branches;

            // The result keeps the input order of the branches that are not hidden.
            List<BrExBranch> result = new List<BrExBranch>(branches.Count);

            // The manager gets both the list and a Guid index of the same branches.
            hiddenBranches = mHiddenBranchManager.CalculateAllHiddenBranches(
                branches, GetIndexedBranches(branches));

            foreach (BrExBranch branch in branches)
            {
                if (hiddenBranches.Contains(branch.Guid))
                {
                    branch.SetJavaBrExIsHiddenBranch(true);
                    continue;
                }

                result.Add(branch);
            }

            return result;
        }

        /// <summary>
        /// Indexes the branches by Guid; with a duplicate Guid the later branch overwrites the
        /// earlier one.
        /// </summary>
        Indexed<BrExBranch> GetIndexedBranches(List<BrExBranch> branches)
        {
            Dictionary<Guid, BrExBranch> result = new Dictionary<Guid, BrExBranch>();

            foreach (BrExBranch branch in branches)
            {
                result[branch.Guid] = branch;
            }

            return Indexed<BrExBranch>.FromDictionary(result);
        }

        /// <summary>
        /// Keeps, in input order, each changeset whose BranchId is not in the hidden set.
        /// </summary>
        List<BrExChangeset> RemoveEditionModeNotVisibleChangesets(
            List<BrExChangeset> changesets, BrExFilter.GuidSet hiddenBranches)
        {
            List<BrExChangeset> result = new List<BrExChangeset>(changesets.Count);

            foreach (BrExChangeset changeset in changesets)
            {
                if (hiddenBranches.Contains(changeset.BranchId))
                    continue;

                result.Add(changeset);
            }

            return result;
        }

        /// <summary>
        /// Keeps only changesets flagged IsRelevant, preserving the date order of the input.
        /// </summary>
        List<BrExChangeset> GetOnlyRelevantCsets(List<BrExChangeset> changesets)
        {
            List<BrExChangeset> result = 
                new List<BrExChangeset>(changesets.Count);

            foreach (BrExChangeset cset in changesets)
            {
                if (!cset.IsRelevant)
                    continue;

                result.Add(cset);
            }
            return result;
        }

        /// <summary>
        /// Keeps branches whose HierarchyLevel is at most BranchLevel. Example: BranchLevel 1 keeps
        /// levels 0 and 1 and drops level 2 and deeper.
        /// </summary>
        List<BrExBranch> BuildInsideLevelBranches(
            List<BrExBranch> branches, DisplayOptions displayOptions)
        {
            List<BrExBranch> result = 
                new List<BrExBranch>(branches.Count);

            foreach (BrExBranch branch in branches)
            {
                if (IsBranchOutOfLevel(branch, displayOptions))
                    continue;

                result.Add(branch);
            }

            return result;
        }

        /// <summary>
        /// Builds the ordered set of distinct days from branch end days and changeset days.
        /// Example: changesets on two days plus a branch ending on a third day give three entries
        /// and so three columns.
        /// </summary>
        SortedList GenerateDatesList(
            List<BrExBranch> visibleBranches, 
            List<BrExChangeset> visibleChangesets)
        {
            SortedList dates = new SortedList();

            PushExplorerBranchDates(visibleBranches, dates);
            PushChangesetDates(visibleChangesets, dates);

            return dates;
        }

        /// <summary>
        /// Each column gets its day as a short date string, its index in Tag and the total column
        /// count.
        /// </summary>
        List<ColumnDrawInfo> GenerateColumns(SortedList dates)
        {
            List<ColumnDrawInfo> columnDraws = new List<ColumnDrawInfo>();

            int currDateIndex = 0;
            int totalDates = dates.Count;

            // SortedList keys are enumerated in ascending order, so column indexes match
            // dates.IndexOfKey for the same day.
            foreach (DateTime date in dates.Keys)
            {
                ColumnDrawInfo currColumn = new ColumnDrawInfo();

                currColumn.Caption = date.ToShortDateString();
                currColumn.Tag = currDateIndex++;
                currColumn.TotalColumns = totalDates;
                columnDraws.Add(currColumn);
            }

            return columnDraws;
        }

        /// <summary>
        /// Produces the filtered lists and then assigns per-day positions to the surviving
        /// changesets.
        /// </summary>
        void PreprocessData(
            DisplayOptions displayOptions,
            BrExTree brExTree,
            out List<BrExBranch> visibleBranches,
            out List<BrExChangeset> visibleChangesets, 
            out List<BrExLabel> visibleLabels)
        {
            BuildVisibleData(
                displayOptions, brExTree,
                out visibleBranches, out visibleChangesets, out visibleLabels);

            // Runs after filtering, so positions and totals within a day count only the visible
            // changesets.
            SetChangesetLocations(visibleChangesets);
        }

        /// <summary>
        /// Pins the branches stored in PersistentBranchLayout to their saved rows before any other
        /// branch is placed, recreating mPreAllocatedBranches on every call. It looks branches up
        /// in the whole tree, not the visible list, so a pinned branch that the display options
        /// filter out still occupies its cells.
        /// </summary>
        void PreallocateBranches(
            BrExTree brExTree, List<Guid[]> slots)
        {
            // Cleared so draw objects from a previous layout are never reused.
            mPreAllocatedBranches.Clear();

            foreach (Guid branchGuid in PersistentBranchLayout.Get().GetPreallocatedIds())
            {
                BrExBranch branch = brExTree.GetBranch(branchGuid);

                // Saved ids whose branch is no longer in the tree are skipped.
                if (branch == null)
                    continue;

                int iniCsetIndex = brExTree.GetCsetSortIndex(branch.InitDateChangeset);
                int endCsetIndex = brExTree.GetCsetSortIndex(branch.EndDateChangeset);

                // A branch whose start or end changeset has no sort index cannot be given a cell
                // range and is not pinned.
                if (iniCsetIndex == -1 || endCsetIndex == -1)
                    continue;

                int slotIndex = PersistentBranchLayout.Get().GetPreallocatedIndex(branchGuid);

                // When the saved row does not exist yet, slotIndex + 1 new rows are appended.
                // Example: with 2 rows and a saved index of 4, five rows are added, giving 7, and
                // row 4 is then in range.
                if (slots.Count < (slotIndex + 1))
                {
                    for (int i = 0; i < slotIndex + 1; i++)
                    {
                        AddNewBranchSlot(
                            brExTree.GetChangesetCount(),
                            slots);
                    }
                }

                Guid[] slot = slots[slotIndex];

                // Writes the branch into its saved row without checking for overlap with branches
                // pinned earlier.
                PokeSlot(slot, iniCsetIndex, endCsetIndex, branchGuid);

                // AllocateBranchSlot later returns this same object for the branch, and
                // GenerateBranchSlots fills in its remaining properties.
                BranchDrawInfo branchDrawInfo = new BranchDrawInfo(slotIndex);
                branchDrawInfo.IsWorkspaceBranch = branch.IsWorkspaceBranch;
                mPreAllocatedBranches.Add(branchGuid, branchDrawInfo);
            }
        }

        /// <summary>
        /// Places one branch: a pinned branch gets its prepared draw object, otherwise the first
        /// row at or below the search start whose cells over the branch's range are free is taken,
        /// and a new row is appended when none is.
        /// </summary>
        BranchDrawInfo AllocateBranchSlot(
            BrExBranch brExBranch,
            BrExTree brExTree,
            List<Guid[]> slots,
            Dictionary<Guid, BranchDrawInfo> indexedBranches,
            List<BrExChangeset> visibleCsets)
        {
            BranchDrawInfo branchDrawInfo;

            // if the branch is preallocated, just return it
            if (mPreAllocatedBranches.TryGetValue(
                brExBranch.Guid, out branchDrawInfo))
                return branchDrawInfo;

            // May fall back to a changeset found by date when the branch has no start changeset
            // yet.
            int iniIndex = GetStartIndexForBranch(brExTree, brExBranch, visibleCsets);
            int endIndex = brExTree.GetCsetSortIndex(brExBranch.EndDateChangeset);

            // An unknown start index places the branch from the first cell.
            if (iniIndex == -1)
                iniIndex = 0;

            // An unknown end index makes the branch cover its start cell (plus the reserved cell)
            // only.
            if (endIndex == -1)
                endIndex = iniIndex;

            Guid[] foundSlot = null;

            BranchDrawInfo parentBranchDrawInfo = null;
            indexedBranches.TryGetValue(brExBranch.ParentId, out parentBranchDrawInfo);

            // The search starts one row below the parent, or at row 0 when the parent has not been
            // placed. Example: a parent on row 2 makes the search start at row 3.
            int fromRow = parentBranchDrawInfo == null ? 0 :
                parentBranchDrawInfo.Row + BrExLayoutBuilder.ReservedColumnsAtEndOfBranch;

            // First fit: if row 3 is busy over the range and row 4 is free, the branch goes to row
            // 4.
            for (int i = fromRow; i < slots.Count; i++)
            {
                Guid[] slot = slots[i];

                if (PeekSlot(slot, iniIndex, endIndex))
                {
                    foundSlot = slot;
                    break;
                }
            }

            // New rows get one cell per changeset in the tree, the same length as every other row.
            if (foundSlot == null)
            {
                // create a new slot
                foundSlot = AddNewBranchSlot(brExTree.GetChangesetCount(), slots);
            }

            PokeSlot(foundSlot, iniIndex, endIndex, brExBranch.Guid);

            // The row index is found by searching for the array instance that was chosen.
            BranchDrawInfo result = new BranchDrawInfo(slots.IndexOf(foundSlot));
            result.IsWorkspaceBranch = brExBranch.IsWorkspaceBranch;

            return result;
        }

        int GetStartIndexForBranch(BrExTree brExTree, 
            BrExBranch brExBranch, List<BrExChangeset> visibleCsets)
        {
            if (brExBranch.InitDateChangeset != null)
            {
                return brExTree.GetCsetSortIndex(brExBranch.InitDateChangeset);
            }

            // we have no initial changeset at the moment of resolving this branch. 
            // This happens when we have an open workspace branch with
            // pending changesets to be checked in. In this case, 
            // the initial changeset will be the first one in the branch
            // if any, or the latest changeset previous to the creation date 
            // of the branch
            BrExChangeset firstCset = GetChangesetForDate(brExBranch.InitDate, visibleCsets);
            if (firstCset == null)
                return 0;

            // For a layout to be serialized, the chosen changeset is stored on the branch so the
            // serialized data has a start changeset even for a branch with none of its own.
            if (mCreateLayoutToBeSerialized)
            {
                brExBranch.StoreInitDateChangesetToSerializeLayoutOnEmptyBranches(
                    firstCset);
            }

            return brExTree.GetCsetSortIndex(firstCset);
        }

        /// <summary>
        /// Returns the changeset BrExLayout picks for the date, or the last visible changeset when
        /// it picks none; null only when the list is empty.
        /// </summary>
        BrExChangeset GetChangesetForDate(DateTime date, List<BrExChangeset> visibleCsets)
        {
            if (visibleCsets.Count == 0)
                return null;

            BrExChangeset result = BrExLayout.GetChangesetForDate(date, visibleCsets);

            if (result != null)
                return result;

            // The visible list is date-sorted, so this is the latest visible changeset.
            return visibleCsets[visibleCsets.Count - 1];
        }

        /// <summary>
        /// True when the branch is deeper than the configured BranchLevel.
        /// </summary>
        bool IsBranchOutOfLevel(BrExBranch br, DisplayOptions displayOptions)
        {
            if (br.HierarchyLevel > displayOptions.BranchLevel)
                return true;

            return false;
        }

        /// <summary>
        /// Places every visible branch in a row, records its draw info in indexedBranches and
        /// reports how many rows exist. Returns null and a count of 0 when there is no branch list.
        /// </summary>
        List<BranchDrawInfo> GenerateBranchSlots(
            BrExTree brExTree,
            List<BrExBranch> visibleBranches,
            Dictionary<Guid, BranchDrawInfo> indexedBranches,
            List<BrExChangeset> visibleCsets,
            List<BrExLink> brExLinks,
            out int slotCount)
        {
            slotCount = 0;

            if (visibleBranches == null)
                return null;

            List<BranchDrawInfo> result = new List<BranchDrawInfo>();

            // Rows are local to one layout; only the pinned entries in mPreAllocatedBranches are
            // shared with PreallocateBranches.
            List<Guid[]> slots = new List<Guid[]>();

            // Pinned branches are written first so the free-cell search sees their cells as
            // occupied.
            PreallocateBranches(brExTree, slots);

            // The first workspace branch in the list, or null, used as the reference for the
            // parent and child scores.
            BrExBranch workspaceBranch = GetWorkspaceBranch(visibleBranches);

            // The switch is read from client configuration on every layout calculation.
            bool bDynamicLayout = ClientConfig.Get().IsDynamicBranchExplorerLayoutEnabled();

            if (bDynamicLayout)
            {
                // this is dynamic layout feature, biggest rows will be displayed at the bottom
                //several scores are calculated to sort all brances and get those with popularity
                //displayed in the bottom
                List<Guid> integratedBranchGuids = GetIntegratedBranches(visibleBranches, brExLinks);

                // Scores are assigned only in dynamic mode; otherwise the comparer does not read
                // them.
                foreach (BrExBranch branch in visibleBranches)
                    branch.Score = CalculateBranchScore(branch, workspaceBranch, integratedBranchGuids);
            }

            // A copy is sorted so the order of visibleBranches itself is not changed.
            List<BrExBranch> sortedVisibleBranches = new List<BrExBranch>(visibleBranches);
            // List.Sort is not stable, so branches that compare equal may be placed in either
            // relative order. Branches sorted first are placed first and take the lowest free
            // rows.
            sortedVisibleBranches.Sort(new BranchScoreComparer(bDynamicLayout));

            foreach (BrExBranch sortedVisibleBranch in sortedVisibleBranches)
            {
                BranchDrawInfo currBranch = AllocateBranchSlot(
                    sortedVisibleBranch, brExTree, slots, indexedBranches, visibleCsets);

                // The draw level is derived from the parent's draw info, not copied from the
                // branch's own HierarchyLevel.
                currBranch.HierarchyLevel = GetLevelForBranch(
                    indexedBranches, sortedVisibleBranch.ParentId);
                currBranch.Caption = sortedVisibleBranch.FullName;
                currBranch.Id = sortedVisibleBranch.Id;
                currBranch.BranchId = sortedVisibleBranch.Guid;
                currBranch.ParentId = sortedVisibleBranch.ParentId;
                currBranch.IsHidden = sortedVisibleBranch.IsHidden;

                // Tag keeps the source branch, which UpdateBranchesBounds and
                // UpdateSubBranchContainers read back.
                currBranch.Tag = sortedVisibleBranch;

                result.Add(currBranch);

                // Indexed right after placement so branches placed later can find it as their
                // parent, both for the row search start and for their level.
                indexedBranches[sortedVisibleBranch.Guid] = currBranch;
            }

            // Counts every row, including empty ones appended while pinning branches.
            slotCount = slots.Count;

            return result;
        }

        /// <summary>
        /// Scores used by the dynamic layout; a higher score sorts earlier, so that branch is
        /// placed first and takes the lowest free rows.
        /// </summary>
        static class BranchScores
        {
            //putting those number is just internal convention and matching current implementation

            static internal int MainBranch = 100; //first one
            /// <summary>
            /// The remaining scores descend in the order they are tested in CalculateBranchScore,
            /// except Integrated, which is tested last and is the only negative score.
            /// </summary>
            static internal int TopLevelBranch = 95; //top level ones
            static internal int WorkspaceBranchParent = 90; //parent branch of current WS branch
            static internal int WorkspaceBranch = 85; //current WS branch
            static internal int WorskpaceBranchChild = 80; //child branch of current WS branch
            static internal int Standard = 0; //rest of branches
            static internal int Integrated = -5; //integrated branches
        }

        /// <summary>
        /// Returns the first branch flagged as the workspace branch, or null when none is.
        /// </summary>
        BrExBranch GetWorkspaceBranch(List<BrExBranch> branches)
        {
            foreach (BrExBranch branch in branches)
            {
                if (!branch.IsWorkspaceBranch)
                    continue;

                return branch;
            }
            return null;
        }

        /// <summary>
        /// The checks run in order and the first match decides. Example: /main is matched by Guid
        /// before its parent id is looked at, and an integrated workspace branch scores
        /// WorkspaceBranch because the integrated check comes last.
        /// </summary>
        int CalculateBranchScore(
            BrExBranch branch,
            BrExBranch workspaceBranch,
            List<Guid> integratedBranchGuids)
        {
            if (branch.Guid == WellKnownGuids.MainBranch)
                return BranchScores.MainBranch;

            // A LongParentId of -1 marks a branch without parent.
            if (branch.LongParentId == -1)
                return BranchScores.TopLevelBranch;

            if (branch.IsWorkspaceBranch)
                return BranchScores.WorkspaceBranch;

            if (workspaceBranch != null)
            {
                // A plain name-prefix test. Example: with the workspace on /main/a/b, a branch
                // /main/a scores WorkspaceBranchParent.
                if (workspaceBranch.FullName.StartsWith(branch.FullName))
                    return BranchScores.WorkspaceBranchParent;

                // Example: with the workspace on /main/a/b, both /main/a/b/c and /main/a/bx start
                // with the workspace name and score WorskpaceBranchChild.
                if (branch.FullName.StartsWith(workspaceBranch.FullName))
                    return BranchScores.WorskpaceBranchChild;
            }

            // Contains on the list is a linear search for each branch.
            if (integratedBranchGuids.Contains(branch.Guid))
                return BranchScores.Integrated;

            return BranchScores.Standard;
        }

        /// <summary>
        /// Orders branches for row placement: by hierarchy level only, or in dynamic mode by score,
        /// level, last activity day and lifetime in that order.
        /// </summary>
        class BranchScoreComparer : IComparer<BrExBranch>
        {
            internal BranchScoreComparer(bool useDynamicBrExLayout)
            {
                mbUseDynamicBrExLayout = useDynamicBrExLayout;
            }

            int IComparer<BrExBranch>.Compare(BrExBranch x, BrExBranch y)
            {
                // The same instance or the same Guid compares as equal.
                if (object.ReferenceEquals(x, y) || x.Guid == y.Guid)
                    return 0;

                // Without the dynamic layout, shallower branches come first and are placed first.
                if (!mbUseDynamicBrExLayout)
                    return CompareHierarchyLevel(x, y);

                // Higher score first.
                int comparison = CompareScore(x, y);
                if (comparison != 0)
                    return comparison;

                // Shallower level first among equal scores.
                comparison = CompareHierarchyLevel(x, y);
                if (comparison != 0)
                    return comparison;

                // The later end day first among equal levels.
                comparison = CompareLastActivity(x, y);
                if (comparison != 0)
                    return comparison;

                // The longer lifetime first; branches still equal after this remain tied.
                return CompareLifetime(x, y);
            }

            /// <summary>
            /// Descending by Score.
            /// </summary>
            static int CompareScore(BrExBranch x, BrExBranch y)
            {
                if (x.Score > y.Score)
                    return -1;

                return (y.Score > x.Score) ? 1 : 0;
            }

            /// <summary>
            /// Ascending by HierarchyLevel.
            /// </summary>
            static int CompareHierarchyLevel(BrExBranch x, BrExBranch y)
            {
                if (x.HierarchyLevel < y.HierarchyLevel)
                    return -1;

                return (y.HierarchyLevel < x.HierarchyLevel) ? 1 : 0;
            }

            /// <summary>
            /// Descending by the day of EndDate; times within one day do not matter.
            /// </summary>
            static int CompareLastActivity(BrExBranch x, BrExBranch y)
            {
                if (x.EndDate.Date > y.EndDate.Date)
                    return -1;

                return (y.EndDate.Date > x.EndDate.Date) ? 1 : 0;
            }

            /// <summary>
            /// Descending by lifetime rounded to whole days. Example: 3.4 and 2.6 days both round
            /// to 3 and compare equal; Math.Round rounds halves to even, so 2.5 becomes 2.
            /// </summary>
            static int CompareLifetime(BrExBranch x, BrExBranch y)
            {
                double xLifetime = Math.Round(GetLifetime(x).TotalDays);
                double yLifetime = Math.Round(GetLifetime(y).TotalDays);

                if (xLifetime > yLifetime)
                    return -1;

                return (yLifetime > xLifetime) ? 1 : 0;
            }

            /// <summary>
            /// Time from InitDate to EndDate.
            /// </summary>
            static TimeSpan GetLifetime(BrExBranch branch)
            {
                return branch.EndDate - branch.InitDate;
            }

            /// <summary>
            /// The constructor always overwrites this default.
            /// </summary>
            bool mbUseDynamicBrExLayout = true;
        }

        /// <summary>
        /// Returns, without duplicates, the source branches of plain merges from another branch
        /// into /main; these get the Integrated score.
        /// </summary>
        List<Guid> GetIntegratedBranches(List<BrExBranch> branches, List<BrExLink> links)
        {
            // Used as a set: only the keys are read, so each source branch appears once however
            // many merges it has.
            Dictionary<Guid, object> result = new Dictionary<Guid, object>();

            // for source merges, find out branch ids that have been integrated into /main
            foreach (BrExLink link in links)
            {
                // ignore merge from origin (source merges will only be done inside the repository itself
                if (link.MergeType != MergeType.Merge)
                    continue;

                // Only the branch ids of the link's two ends decide whether the link counts.
                Guid sourceBranchId = link.SourceChangeset.BranchId;
                Guid destinationBranchId = link.DestinationChangeset.BranchId;

                // ignore links within the same branch (these are cset merges of the form br1@1->br1@2)
                if (sourceBranchId == destinationBranchId)
                    continue;

                // ignore merges to non /main branches
                if (destinationBranchId != WellKnownGuids.MainBranch)
                    continue;

                result[sourceBranchId] = null;
            }

            return new List<Guid>(result.Keys);
        }

        /// <summary>
        /// Creates draw info for one changeset, or returns null when its branch has no draw entry
        /// (filtered out or hidden) or its day is not among the columns.
        /// </summary>
        ChangesetDrawInfo CreateChangesetDrawInfo(
            BrExChangeset cs,
            SortedList dates,
            Dictionary<Guid, BranchDrawInfo> indexedBranches)
        {
            BranchDrawInfo branchDraw;
            indexedBranches.TryGetValue(cs.BranchId, out branchDraw);

            // Looks up the day part only, matching how days were pushed; -1 when the day is
            // missing.
            int dateIndex = dates.IndexOfKey(cs.TimeStamp.Date);

            // if the date isn't listed, don't paint it
            // if the branchDraw is a selected one and this is a 
            // parent changeset, don't paint it either
            if (branchDraw != null && dateIndex > -1)
            {
                ChangesetDrawInfo cdi = new ChangesetDrawInfo();

                cdi.Id = cs.Guid;
                cdi.IsHead = cs.IsHead;
                cdi.BranchId = cs.BranchId;
                // The column is the index of the changeset's day among all layout days.
                cdi.Column = dateIndex;
                // The row is inherited from the branch, so every changeset of a branch sits in the
                // branch's row.
                cdi.Row = branchDraw.Row;
                cdi.Tag = cs;
                // Position and TotalPositions were written by SetChangesetLocations, e.g. 1 and 3
                // for the second of three visible changesets on one day.
                cdi.Position = cs.CsetLayoutIndexInDate;
                cdi.TotalPositions = cs.CsetLayoutTotalIndexesInDate;
                cdi.Branch = branchDraw;
                cdi.SubBranchDepth = cs.SubBranchDepth;
                cdi.Caption = cs.Id.ToString();
                cdi.IsRemote = cs.IsRemote;
                cdi.IsWorkspaceChangeset = cs.IsWorkspaceChangeset;
                cdi.IsCheckoutChangeset = cs.IsCheckoutChangeset;
                cdi.ContributorRole = cs.ContributorRole;

                return cdi;
            }

            return null;
        }

        /// <summary>
        /// Builds draw info for a merge link, or returns null when the source branch has no draw
        /// entry or either end changeset has no draw info; the destination branch is not looked up.
        /// </summary>
        LinkDrawInfo CreateLinkDrawInfo(BrExLink link, 
            Dictionary<Guid, BranchDrawInfo> indexedBranches,
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets)
        {
            BranchDrawInfo sourceBranch;
            if (!indexedBranches.TryGetValue(
                link.SourceChangeset.BranchId, out sourceBranch))
                return null;

            ChangesetDrawInfo source;
            if (!indexedChangesets.TryGetValue(
                link.SourceChangeset.Guid, out source))
                return null;

            ChangesetDrawInfo destination;
            if (!indexedChangesets.TryGetValue(
                link.DestinationChangeset.Guid, out destination))
                return null;

            LinkDrawInfo linkDraw = new LinkDrawInfo();

            linkDraw.SourceBranch = sourceBranch;
            linkDraw.SourceChangeset = source;
            linkDraw.DestinationChangeset = destination;

            linkDraw.MergeType = link.MergeType;
            linkDraw.Pending = link.Pending;

            // A link without a merge interval is complete at this point.
            if (link.MergeInterval == null)
                return linkDraw;

            linkDraw.MergeInterval = new MergeIntervalDrawInfo();

            // TryGetValue writes null into the out field when the interval's initial changeset was
            // not drawn, so either interval end may be null.
            indexedChangesets.TryGetValue(
                link.MergeInterval.InitialChangeset.Guid,
                out linkDraw.MergeInterval.InitialChangeset);

            indexedChangesets.TryGetValue(
                link.MergeInterval.FinalChangeset.Guid,
                out linkDraw.MergeInterval.FinalChangeset);

            return linkDraw;
        }

        /// <summary>
        /// Creates draw info for each visible changeset that can be placed and then fills the cross
        /// references between draw objects; those updates need the full index and so run after the
        /// loop.
        /// </summary>
        List<ChangesetDrawInfo> GenerateChangesets(
            BrExTree brExTree, DisplayOptions displayOptions,
            List<BranchDrawInfo> branchDraws,
            SortedList dates,
            List<BrExChangeset> visibleChangesets,
            Dictionary<Guid, BranchDrawInfo> indexedBranches,
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets)
        {
            List<ChangesetDrawInfo> changesetDraws = new List<ChangesetDrawInfo>();

            // Visits changesets in date order, so changesetDraws is in date order too.
            foreach (BrExChangeset cs in visibleChangesets)
            {
                ChangesetDrawInfo cdi = CreateChangesetDrawInfo(
                    cs, dates, indexedBranches);

                // Changesets without a drawable branch or day are left out of the list and the
                // index.
                if (cdi == null)
                    continue;

                cdi.Caption = cs.Id.ToString();

                cdi.Tag = cs;

                changesetDraws.Add(cdi);

                // Keyed by changeset Guid, the same key that links, labels, parents and bounds
                // use.
                indexedChangesets[cdi.Id] = cdi;
            }

            // Runs after the loop because a parent may appear anywhere in the visible list.
            UpdateChangesetParents(visibleChangesets, indexedChangesets);
            // Only has an effect when only relevant changesets are displayed.
            UpdateRelevantParents(brExTree, displayOptions, visibleChangesets, indexedChangesets);

            // Update branch initChangeset and endChangeset pointer
            UpdateBranchesBounds(
                displayOptions, branchDraws, indexedChangesets, visibleChangesets);

            // Needs the index complete, since container ends are looked up in it.
            UpdateSubBranchContainers(
                brExTree, displayOptions, branchDraws, indexedChangesets);

            return changesetDraws;
        }

        /// <summary>
        /// Walks the date-sorted changesets, gathering runs that share a day, and gives each
        /// changeset its position and the run size. Example: three changesets on day A and one on
        /// day B get (0,3), (1,3), (2,3) and (0,1).
        /// </summary>
        void SetChangesetLocations(List<BrExChangeset> visibleChangesets)
        {
            // Starting from the minimum date makes the first changeset open a new run; flushing
            // the still empty list at that point does nothing.
            DateTime currDate = DateTime.MinValue.Date;
            List<BrExChangeset> dayChangesets = new List<BrExChangeset>();

            foreach (BrExChangeset cs in visibleChangesets)
            {
                // Relies on the date order: a day whose changesets were not adjacent would be
                // split into several runs with their own positions.
                if (cs.TimeStamp.Date != currDate)
                {
                    AssignChangesetPositionInDay(dayChangesets, currDate);
                    currDate = cs.TimeStamp.Date;
                    dayChangesets.Clear();
                }

                dayChangesets.Add(cs);
            }

            // The last run is never followed by a day change, so it is flushed here.
            if (dayChangesets.Count > 0)
            {
                AssignChangesetPositionInDay(dayChangesets, currDate);
            }
        }

        /// <summary>
        /// Positions follow the order within the run, from 0 to count - 1, with the count as total.
        /// </summary>
        void AssignChangesetPositionInDay(List<BrExChangeset> dayChangesets, DateTime date)
        {
            for (int i = 0; i < dayChangesets.Count; i++)
                dayChangesets[i].UpdateLayout(i, dayChangesets.Count);
        }

        /// <summary>
        /// Keeps, in the order of the input, draw info for every link whose ends are drawable, with
        /// Tag set to the source link.
        /// </summary>
        List<LinkDrawInfo> GenerateLinks(
            List<BrExLink> links, 
            Dictionary<Guid, BranchDrawInfo> indexedBranches, 
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets)
        {
            List<LinkDrawInfo> result = new List<LinkDrawInfo>();

            // Filter links
            foreach (BrExLink link in links)
            {
                LinkDrawInfo linkDraw = CreateLinkDrawInfo(
                    link, indexedBranches, indexedChangesets);

                if (linkDraw == null)
                    continue;

                linkDraw.Tag = link;

                result.Add(linkDraw);
            }

            return result;
        }

        /// <summary>
        /// Points each changeset draw at its parent's draw info; TryGetValue leaves Parent null
        /// when the parent was not drawn, for instance when filtered out.
        /// </summary>
        void UpdateChangesetParents(
            List<BrExChangeset> visibleChangesets,
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets)
        {
            foreach (BrExChangeset cs in visibleChangesets)
            {
                ChangesetDrawInfo currChangesetDraw = null;
                if (!indexedChangesets.TryGetValue(
                    cs.Guid, out currChangesetDraw))
                    continue;

                indexedChangesets.TryGetValue(
                    cs.ParentId, out currChangesetDraw.Parent);
            }
        }

        /// <summary>
        /// In relevant-only mode, points each changeset draw at the draw of its nearest relevant
        /// ancestor, which may lie on another branch; it stays null when that ancestor was not
        /// drawn.
        /// </summary>
        void UpdateRelevantParents(BrExTree brExTree, DisplayOptions displayOptions, 
             List<BrExChangeset> visibleChangesets,
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets)
        {
            if (!displayOptions.DisplayOnlyRelevantChangesets)
                return;

            foreach (BrExChangeset cs in visibleChangesets)
            {
                Guid relevantParentId = GetRelevantParentId(brExTree, cs);

                // Changesets with no relevant ancestor at all get no RelevantParent.
                if (relevantParentId == Guid.Empty)
                    continue;

                ChangesetDrawInfo currChangesetDraw = null;
                if (!indexedChangesets.TryGetValue(
                    cs.Guid, out currChangesetDraw))
                    continue;

                indexedChangesets.TryGetValue(
                    relevantParentId, out currChangesetDraw.RelevantParent);
            }
        }

        /// <summary>
        /// Climbs the parent chain through the whole tree, ignoring filters and branch boundaries,
        /// and returns the first relevant ancestor's Guid, or Guid.Empty when the chain ends
        /// without one.
        /// </summary>
        Guid GetRelevantParentId(BrExTree brExTree, BrExChangeset changeset)
        {
            for (BrExChangeset parent = brExTree.GetCset(changeset.ParentId); parent != null;
                parent = brExTree.GetCset(parent.ParentId))
            {
                if (parent.IsRelevant)
                    return parent.Guid;
            }

            return Guid.Empty;
        }

        // In order to paint branches, the draw has to know the ini and end cset draw info.
        // Once it's the first time that the changesetDraw is created, we update the info in 
        // the brancheDraw object
        void UpdateBranchesBounds(
            DisplayOptions displayOptions,
            List<BranchDrawInfo> branchDraws,
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets,
            List<BrExChangeset> visibleCsets)
        {
            // Fills the start, end and head changeset draws of every branch draw; any of them is
            // null when the matching changeset has no draw info.
            foreach (BranchDrawInfo bdi in branchDraws)
            {
                // GenerateBranchSlots stores the source branch in Tag.
                BrExBranch ebr = bdi.Tag as BrExBranch;
                if (ebr == null)
                    continue;

                // Always assigned, possibly to null.
                bdi.InitChangeset = GetBranchIniChangeset(
                    ebr, displayOptions, indexedChangesets, visibleCsets);

                // A branch without an end changeset keeps EndChangeset unset.
                if (ebr.EndDateChangeset != null)
                    bdi.EndChangeset = GetBranchEndChangeset(ebr, displayOptions, indexedChangesets);

                // TryGetValue writes null into HeadChangeset when the head changeset was not
                // drawn.
                indexedChangesets.TryGetValue(
                    ebr.HeadChangesetId, out bdi.HeadChangeset);
            }
        }

        /// <summary>
        /// Returns the draw of the branch's end changeset or, in relevant-only mode when that
        /// changeset is not relevant, the draw of the latest relevant changeset of the branch or
        /// its sub-branches; null when there is none or it was not drawn.
        /// </summary>
        ChangesetDrawInfo GetBranchEndChangeset(
            BrExBranch ebr, DisplayOptions displayOptions, 
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets)
        {
            BrExChangeset endCs = ebr.EndDateChangeset;

            if (displayOptions.DisplayOnlyRelevantChangesets && !endCs.IsRelevant)
            {
                endCs = GetLastRelevantInBranch(ebr);
            }

            if (endCs == null)
                return null;

            ChangesetDrawInfo endCsDraw;
            if (!indexedChangesets.TryGetValue(
                endCs.Guid, out endCsDraw))
                return null;

            return endCsDraw;
        }

        // brExBranch is the initial branch, so at least is has one cset (its initial changeset)
        ChangesetDrawInfo GetBranchIniChangeset(
            BrExBranch brExBranch,
            DisplayOptions displayOptions, 
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets,
            List<BrExChangeset> visibleCsets)
        {
            // A branch without a start changeset is a workspace branch with changesets not yet
            // checked in, per the comment below.
            BrExChangeset iniCs = brExBranch.InitDateChangeset; 

            if (iniCs == null)
            {
                // no initial changeset - we're painting a workspace branch
                // with not checked in changesets
                iniCs = BrExLayout.GetChangesetForDate(
                    brExBranch.InitDate, visibleCsets);

                // Unlike GetChangesetForDate in this class, there is no fallback to the last
                // visible changeset here, so the result is null when BrExLayout finds none.
                if (iniCs == null)
                    return null;
            }

            // In relevant-only mode a non-relevant start is replaced by the earliest relevant
            // changeset of the branch or its sub-branches, which may be null.
            if (displayOptions.DisplayOnlyRelevantChangesets && !iniCs.IsRelevant)
            {
                iniCs = GetFirstRelevantOnBranch(brExBranch);
            }

            if (iniCs == null)
                return null;

            ChangesetDrawInfo iniCsDraw;
            if (!indexedChangesets.TryGetValue(
                iniCs.Guid, out iniCsDraw))
                return null;

            return iniCsDraw;
        }

        /// <summary>
        /// Replaces each branch draw's sub-branch containers with draw infos built from the source
        /// branch's containers.
        /// </summary>
        void UpdateSubBranchContainers(
            BrExTree brExTree,
            DisplayOptions displayOptions, 
            List<BranchDrawInfo> branchDraws,
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets)
        {
            foreach (BranchDrawInfo branchDraw in branchDraws)
            {
                BrExBranch brExBranch = branchDraw.Tag as BrExBranch;

                if (branchDraw == null)
                    continue;

                // A branch draw whose Tag is not a branch gets an empty array.
                branchDraw.SubBranchContainers = CreateSubBranchDrawInfos(
                    brExTree, brExBranch, displayOptions, indexedChangesets);
            }
        }

        /// <summary>
        /// Builds draw info for each container of the branch, leaving out containers whose start or
        /// end cannot be drawn, so the result may be shorter than the source array; a branch
        /// without containers gives an empty array.
        /// </summary>
        SubBranchContainerDrawInfo[] CreateSubBranchDrawInfos(BrExTree brExTree, 
            BrExBranch branch, DisplayOptions displayOptions,
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets)
        {
            if (branch == null || branch.SubBranchContainers == null)
                return new SubBranchContainerDrawInfo[0];

            List<SubBranchContainerDrawInfo> list = 
                new List<SubBranchContainerDrawInfo>();

            for (int i = 0; i < branch.SubBranchContainers.Length; i++)
            {
                SubBranchContainerDrawInfo current =
                    CreateSubbranchContainerDrawInfo(
                        brExTree, branch.SubBranchContainers[i], 
                        displayOptions, indexedChangesets);

                if (current != null)
                {
                    list.Add(current);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// A container is drawn only when both its start and end changesets have draw info; its
        /// depth is the deepest sub-branch depth inside it.
        /// </summary>
        SubBranchContainerDrawInfo CreateSubbranchContainerDrawInfo(BrExTree brExTree,
            SubBranchContainer currentContainer, DisplayOptions displayOptions,
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets)
        {
            ChangesetDrawInfo iniSubbranchCs = 
                GetSubbranchContainerIniChangeset(brExTree,
                    currentContainer, displayOptions, indexedChangesets);

            if (iniSubbranchCs == null)
                return null;

            ChangesetDrawInfo endSubbranchCs =
                GetSubbranContainerEndChangeset(currentContainer,
                    displayOptions, indexedChangesets);

            if (endSubbranchCs == null)
                return null;

            SubBranchContainerDrawInfo result = new SubBranchContainerDrawInfo();
            result.IniChangeset = iniSubbranchCs;
            result.EndChangeset = endSubbranchCs;
            // Depth follows the same relevance filter as the rest of the layout.
            result.Depth = GetSubBranchDepth(currentContainer, displayOptions);

            return result;
        }

        /// <summary>
        /// Returns the container's end changeset draw or, in relevant-only mode when that changeset
        /// is not relevant, the latest relevant changeset in the container's sub-branches; null
        /// when there is none or it was not drawn.
        /// </summary>
        ChangesetDrawInfo GetSubbranContainerEndChangeset(
            SubBranchContainer container, 
            DisplayOptions displayOptions, 
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets)
        {
            BrExChangeset endCs = container.EndDateChangeset;

            if (displayOptions.DisplayOnlyRelevantChangesets && !endCs.IsRelevant)
            {
                endCs = GetLastRelevantChangesetInContainer(container);
            }

            if (endCs == null)
                return null;

            ChangesetDrawInfo endCsDraw;
            if (!indexedChangesets.TryGetValue(
                endCs.Guid, out endCsDraw))
                return null;

            return endCsDraw;
        }

        /// <summary>
        /// Gathers the relevant changesets of the branch and of every sub-branch in its containers,
        /// in no date order; callers pick the first or last by timestamp. A null or empty branch
        /// gives an empty list.
        /// </summary>
        List<BrExChangeset> GetAllRelevantChangesetsInBranch(BrExBranch branch)
        {
            List<BrExChangeset> result = new List<BrExChangeset>();

            if (branch == null || branch.IsEmpty())
                return result;

            foreach (BrExChangeset cs in branch.Changesets)
            {
                if (!cs.IsRelevant)
                    continue;

                result.Add(cs);
            }

            if (branch.SubBranchContainers != null)
            {
                foreach (SubBranchContainer border in branch.SubBranchContainers)
                {
                    // Containers without sub-branches are skipped.
                    if (border.SubBranches == null)
                        continue;

                    foreach (BrExSubbranch currentSb in border.SubBranches)
                    {
                        foreach (BrExChangeset cs in currentSb.Changesets)
                        {
                            if (!cs.IsRelevant)
                                continue;

                            result.Add(cs);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Latest relevant changeset of the branch, sub-branches included, or null.
        /// </summary>
        BrExChangeset GetLastRelevantInBranch(BrExBranch ebr)
        {
            List<BrExChangeset> csets = GetAllRelevantChangesetsInBranch(ebr);

            return GetLastRelevantChangeset(csets);
        }

        /// <summary>
        /// Earliest relevant changeset of the branch, sub-branches included, or null.
        /// </summary>
        BrExChangeset GetFirstRelevantOnBranch(BrExBranch ebr)
        {
            List<BrExChangeset> csets = GetAllRelevantChangesetsInBranch(ebr);

            return GetFirstRelevantChangeset(csets);
        }

        /// <summary>
        /// All changesets of the container's sub-branches are gathered unfiltered; relevance is
        /// checked by GetFirstRelevantChangeset.
        /// </summary>
        BrExChangeset GetFirstRelevatChangesetInContainer(SubBranchContainer container)
        {
            List<BrExChangeset> csets = new List<BrExChangeset>();
            foreach (BrExSubbranch subBranch in container.SubBranches)
            {
                csets.AddRange(subBranch.Changesets);
            }

            return GetFirstRelevantChangeset(csets);
        }

        /// <summary>
        /// Same gathering as above, picking the latest relevant changeset.
        /// </summary>
        BrExChangeset GetLastRelevantChangesetInContainer(SubBranchContainer container)
        {
            List<BrExChangeset> csets = new List<BrExChangeset>();
            foreach (BrExSubbranch subBranch in container.SubBranches)
            {
                csets.AddRange(subBranch.Changesets);
            }

            return GetLastRelevantChangeset(csets);
        }

        /// <summary>
        /// Returns the relevant changeset with the earliest timestamp, or null when none is
        /// relevant. Example: relevant changesets at 10:00, 09:00 and 09:00 return the first 09:00
        /// one, since only a strictly earlier time replaces the pick.
        /// </summary>
        BrExChangeset GetFirstRelevantChangeset(IEnumerable<BrExChangeset> changesets)
        {
            DateTime firstDate = DateTime.MaxValue;
            BrExChangeset result = null;

            foreach (BrExChangeset cs in changesets)
            {
                if (!cs.IsRelevant)
                    continue;

                if (cs.TimeStamp < firstDate)
                {
                    result = cs;
                    firstDate = cs.TimeStamp;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the relevant changeset with the latest timestamp, or null when none is relevant;
        /// on equal timestamps the first one seen is kept, since only a strictly later time
        /// replaces the pick.
        /// </summary>
        BrExChangeset GetLastRelevantChangeset(IEnumerable<BrExChangeset> changesets)
        {
            DateTime lastDate = DateTime.MinValue;
            BrExChangeset result = null;

            foreach (BrExChangeset cs in changesets)
            {
                if (!cs.IsRelevant)
                    continue;

                if (cs.TimeStamp > lastDate)
                {
                    result = cs;
                    lastDate = cs.TimeStamp;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the draw of the container's start changeset; in relevant-only mode a
        /// non-relevant start is replaced first by its nearest relevant ancestor on the same branch
        /// and, if there is none, by the earliest relevant changeset in the container. Null when
        /// nothing is found or it was not drawn.
        /// </summary>
        ChangesetDrawInfo GetSubbranchContainerIniChangeset(BrExTree brExTree, 
            SubBranchContainer container, DisplayOptions displayOptions,
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets)
        {
            BrExChangeset iniCs = container.IniDateChangeset;

            if (displayOptions.DisplayOnlyRelevantChangesets && !iniCs.IsRelevant)
            {
                // The ancestor lies before the container, so the drawn container can begin at a
                // relevant changeset earlier than its own start.
                iniCs = GetRelevantParentOnSameBranch(brExTree, iniCs);

                if (iniCs == null)
                {
                    iniCs = GetFirstRelevatChangesetInContainer(container);
                }
            }

            if (iniCs == null)
                return null;

            ChangesetDrawInfo iniCsDraw;
            if (!indexedChangesets.TryGetValue(
                iniCs.Guid, out iniCsDraw))
                return null;

            return iniCsDraw;
        }

        /// <summary>
        /// Walks up the parents of a changeset while they stay on its branch and returns the first
        /// relevant one; the starting changeset itself is not tested. Null when the chain leaves
        /// the branch or ends first.
        /// </summary>
        BrExChangeset GetRelevantParentOnSameBranch(BrExTree brExTree, BrExChangeset changeset)
        {
            if (changeset == null)
                return null;

            BrExChangeset current = changeset;

            while (true)
            {
                BrExChangeset parent = brExTree.GetCset(current.ParentId);

                if (parent == null)
                    break;

                // Compared with the starting changeset's branch, so the walk stops at the first
                // parent on another branch.
                if (parent.BranchId != changeset.BranchId)
                    break;

                if (parent.IsRelevant)
                    return parent;

                current = parent;
            }

            return null;
        }

        /// <summary>
        /// Returns the largest SubBranchDepth among the changesets of the container's sub-branches,
        /// counting only relevant ones in relevant-only mode; 0 when there are none.
        /// </summary>
        int GetSubBranchDepth(SubBranchContainer container, DisplayOptions displayOptions)
        {
            if (container == null || container.SubBranches == null)
                return 0;

            int maxDepth = 0;

            for (int i = 0; i < container.SubBranches.Count; i++)
            {
                BrExSubbranch currentSb = container.SubBranches[i];

                // Sub-branches with no changesets are skipped.
                if (currentSb.Changesets == null)
                    continue;

                if (currentSb.Changesets.Count == 0)
                    continue;

                int depth = GetMaxDepth(currentSb.Changesets, displayOptions);
                if (depth > maxDepth)
                {
                    maxDepth = depth;
                }
            }

            return maxDepth;
        }

        /// <summary>
        /// Largest SubBranchDepth among the counted changesets; it starts at 0, so negative depths
        /// and an empty collection give 0.
        /// </summary>
        int GetMaxDepth(
            ReadOnlyCollection<BrExChangeset> changesets, DisplayOptions displayOptions)
        {
            int result = 0;

            foreach (BrExChangeset cs in changesets)
            {
                if (displayOptions.DisplayOnlyRelevantChangesets && !cs.IsRelevant)
                    continue;

                if (cs.SubBranchDepth > result)
                    result = cs.SubBranchDepth;
            }
            return result;
        }

        /// <summary>
        /// Groups the visible labels by the changeset they are on and builds one draw per group
        /// whose changeset has draw info; labels without a changeset are skipped. Returns null when
        /// there is no label list. The output follows the enumeration order of the grouping
        /// dictionary.
        /// </summary>
        List<LabelDrawInfo> GenerateLabels(
            List<BrExLabel> visibleLabels, 
            Dictionary<Guid, LabelDrawInfo> indexedLabels, 
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets
            )
        {
            if (visibleLabels == null)
                return null;

            List<LabelDrawInfo> labelDraws = 
                new List<LabelDrawInfo>(visibleLabels.Count);

            // Within a group the labels keep their order from visibleLabels.
            Dictionary<Guid, List<BrExLabel>> changesetLabelAssoc = 
                new Dictionary<Guid, List<BrExLabel>>();

            foreach (BrExLabel label in visibleLabels)
            {
                if (label.Changeset == null)
                    continue;

                List<BrExLabel> labelsInChangeset;
                if (!changesetLabelAssoc.TryGetValue(
                    label.Changeset.Guid, out labelsInChangeset))
                    labelsInChangeset = new List<BrExLabel>();

                // A list created for a new changeset is stored by the next line; for an existing
                // one the store writes back the same list.
                labelsInChangeset.Add(label);
                changesetLabelAssoc[label.Changeset.Guid] = labelsInChangeset;
            }

            foreach (Guid changesetId in changesetLabelAssoc.Keys)
            {
                LabelDrawInfo currLabelDraw = new LabelDrawInfo();

                // Groups on changesets that were not drawn are dropped, so their labels do not
                // appear.
                if (!indexedChangesets.TryGetValue(changesetId, out currLabelDraw.Changeset))
                    continue;

                List<BrExLabel> explorerLabels;
                if (!changesetLabelAssoc.TryGetValue(changesetId, out explorerLabels))
                    continue;

                // Labels holds the whole group, while ScreenCaption shows at most OPENED_LABEL_MAX
                // names.
                currLabelDraw.Labels = explorerLabels.ToArray();
                currLabelDraw.Caption = GetLabelCaption(explorerLabels);
                currLabelDraw.ScreenCaption = GetLabelScreenCaption(explorerLabels);
                labelDraws.Add(currLabelDraw);

                LabelDrawInfo tmpLabel;
                foreach (BrExLabel explorerLabel in currLabelDraw.Labels)
                    if (indexedLabels.TryGetValue(explorerLabel.Guid, out tmpLabel))
                        tmpLabel = currLabelDraw;
            }

            return labelDraws;
        }

        /// <summary>
        /// Joins all names, each preceded by a newline, so a non-empty caption starts with a
        /// newline. Example: labels A and B give NewLine + "A" + NewLine + "B"; no labels give an
        /// empty string.
        /// </summary>
        string GetLabelCaption(List<BrExLabel> explorerLabels)
        {
            string caption = string.Empty;

            foreach (BrExLabel currLabel in explorerLabels)
            {
                caption += Environment.NewLine + currLabel.Name;
            }

            return caption;
        }

        /// <summary>
        /// Lists names from the last label in the group backwards, at most OPENED_LABEL_MAX of
        /// them, adding "..." when more remain. Example: L1 to L5 give L5, L4, L3 and then "...",
        /// each on a new line; exactly three labels give all three and no "...".
        /// </summary>
        string GetLabelScreenCaption(List<BrExLabel> explorerLabels)
        {
            int displayed = 0;
            string caption = string.Empty;

            for (int i = explorerLabels.Count - 1; i >= 0; i--)
            {
                // Only checked before taking another label, so "..." appears only when at least
                // one label is left over.
                if (displayed >= OPENED_LABEL_MAX)
                {
                    caption += Environment.NewLine + "...";
                    break;
                }
                BrExLabel currLabel = explorerLabels[i];
                caption += Environment.NewLine + currLabel.Name;
                displayed++;
            }

            return caption;
        }

        /// <summary>
        /// The layout returned by the four-argument CalculateLayout when nothing tracked has
        /// changed.
        /// </summary>
        BrExLayout mLayout;
        /// <summary>
        /// Set by the four-argument CalculateLayout; when null, no branch is hidden outside edition
        /// mode.
        /// </summary>
        HiddenBranchManager mHiddenBranchManager;
        /// <summary>
        /// Set by each four-argument call; the two-argument overload uses the last stored value.
        /// </summary>
        bool mCreateLayoutToBeSerialized;

        /// <summary>
        /// Pinned branch draws by branch Guid, rebuilt by PreallocateBranches at the start of each
        /// branch placement and returned as is by AllocateBranchSlot.
        /// </summary>
        Dictionary<Guid, BranchDrawInfo> mPreAllocatedBranches 
            = new Dictionary<Guid, BranchDrawInfo>();

        /// <summary>
        /// The tree of the previous call, compared by reference only.
        /// </summary>
        BrExTree mPrevBrExTree = null;

        /// <summary>
        /// Snapshot of the display options from the previous four-argument call.
        /// </summary>
        PrevDisplayOptions mPrevDisplayOptions = new PrevDisplayOptions();

        /// <summary>
        /// Keeps the four display options that invalidate the cached layout: EditionMode,
        /// DisplayOnlyRelevantChangesets, BranchLevel and LayoutMode.
        /// </summary>
        class PrevDisplayOptions
        {
            bool mEditionMode;
            bool mDisplayOnlyRelevantChangesets;
            int mBranchLevel;
            LayoutMode mLayoutMode;
            bool mbInitialized;

            internal bool Initialized()
            {
                return mbInitialized;
            }

            /// <summary>
            /// True when any of the four stored options differs from the given ones; other display
            /// options are not compared.
            /// </summary>
            internal bool OptionsChanged(DisplayOptions op)
            {
                return !(mEditionMode == op.EditionMode
                    && mDisplayOnlyRelevantChangesets == op.DisplayOnlyRelevantChangesets
                    && mBranchLevel == op.BranchLevel)
                    || !(mLayoutMode == op.LayoutMode);
            }

            /// <summary>
            /// Stores the four options and marks the snapshot as initialized, which enables the
            /// option checks in CalculateLayout.
            /// </summary>
            internal void Set(DisplayOptions op)
            {
                mbInitialized = true;
                mEditionMode = op.EditionMode;
                mDisplayOnlyRelevantChangesets = op.DisplayOnlyRelevantChangesets;
                mBranchLevel = op.BranchLevel;
                mLayoutMode = op.LayoutMode;
            }
        }
    }
}
