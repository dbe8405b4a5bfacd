/*
 * Holds the finished branch explorer layout: the dated columns, the draw-info lists for each kind
 * of element, an index of changeset draw-infos by guid, and the overall size. Build stores the
 * given collection references without copying them, so later changes to those collections show
 * through the layout. SetSize is called separately; until then Size is a zero-sized value, not
 * BrExSize.Empty. GetChangesetForDate maps a date onto the visible changesets, which it expects
 * sorted by date.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    public class BrExLayout
    {
        public struct BrExSize
        {
            /// <summary>
            /// -1 by -1 marks an unknown size; IsEmpty tests exactly this pair, so a 0 by 0 size is
            /// not empty.
            /// </summary>
            public static BrExSize Empty = new BrExSize(-1, -1);

            public int Width;
            public int Height;

            public BrExSize(int w, int h)
            {
                Width = w;
                Height = h;
            }

            public bool IsEmpty()
            {
                return Width == -1 && Height == -1;
            }
        }


        public int SlotCount { get { return mSlotCount; } }

        public SortedList Dates { get { return mDates; } }

        public List<ColumnDrawInfo> ColumnDraws { get { return mColumnDraws; } }
        public List<BranchDrawInfo> BranchDraws { get { return mBranchDraws; } }
        public List<LinkDrawInfo> LinkDraws { get { return mLinkDraws; } }
        public List<LabelDrawInfo> LabelDraws { get { return mLabelDraws; } }
        public List<ChangesetDrawInfo> ChangesetDraws { get { return mChangesetDraws; } }
        public BrExSize Size { get { return mSize; } }

        public static BrExLayout Build(
            SortedList dates,
            List<ColumnDrawInfo> columnDraws,
            List<BranchDrawInfo> branchDraws,
            List<LinkDrawInfo> linkDraws,
            List<LabelDrawInfo> labelDraws,
            List<ChangesetDrawInfo> changesetDraws,
            List<BrExChangeset> visibleChangesets,
            Dictionary<Guid, ChangesetDrawInfo> indexedChangesets,
            int slotCount)
        {
            BrExLayout result = new BrExLayout();
            result.mDates = dates;
            result.mColumnDraws = columnDraws;
            result.mBranchDraws = branchDraws;
            result.mLinkDraws = linkDraws;
            result.mLabelDraws = labelDraws;
            result.mChangesetDraws = changesetDraws;
            result.mSlotCount = slotCount;
            result.mVisibleChangesets = visibleChangesets;
            result.mIndexedChangesets = indexedChangesets;
            return result;
        }

        internal void SetSize(BrExSize size)
        {
            mSize = size;
        }

        /// <summary>
        /// Returns null for a guid that has no drawn changeset.
        /// </summary>
        internal ChangesetDrawInfo GetCsetDraw(Guid g)
        {
            ChangesetDrawInfo result;

            if (!mIndexedChangesets.TryGetValue(g, out result))
                return null;

            return result;
        }

        /// <summary>
        /// Returns null only when nothing is visible; a date after every changeset maps to the last
        /// one.
        /// </summary>
        internal BrExChangeset GetChangesetForDate(DateTime date)
        {
            if (mVisibleChangesets.Count == 0)
                return null;

            BrExChangeset cset = GetChangesetForDate(date, mVisibleChangesets);

            if (cset == null)
            {
                cset = mVisibleChangesets[mVisibleChangesets.Count - 1];
            }

            return cset;
        }

        /// <summary>
        /// Finds the first changeset at or after date, then moves past any later changesets with
        /// the same timestamp and returns the last of that run. With timestamps 10, 20, 20, 30 and
        /// date 15 it returns the second 20. Returns null for a null list or when every changeset
        /// is earlier.
        /// </summary>
        internal static BrExChangeset GetChangesetForDate(
            DateTime date, List<BrExChangeset> sortedByDateCsets)
        {
            if (sortedByDateCsets == null)
                return null;

            int index = 0;
            BrExChangeset found = null;

            foreach (BrExChangeset cset in sortedByDateCsets)
            {
                if (cset.TimeStamp >= date)
                {
                    found = cset;
                    break;
                }

                index++;
            }

            if (found == null)
                return null;

            // The match is the last element, so there is nothing after it to compare.
            if (index == sortedByDateCsets.Count - 1)
                return found;

            BrExChangeset result = found;
            for (int i = index + 1; i < sortedByDateCsets.Count; ++i)
            {
                BrExChangeset cset = sortedByDateCsets[i];
                if (result.TimeStamp != cset.TimeStamp)
                {
                    return result;
                }
                result = cset;
            }

            return result;
        }

        int mSlotCount;

        SortedList mDates;
        List<ColumnDrawInfo> mColumnDraws;
        List<BranchDrawInfo> mBranchDraws;
        List<LinkDrawInfo> mLinkDraws;
        List<LabelDrawInfo> mLabelDraws;
        List<ChangesetDrawInfo> mChangesetDraws;

        List<BrExChangeset> mVisibleChangesets;

        Dictionary<Guid, ChangesetDrawInfo> mIndexedChangesets;

        BrExSize mSize;
    }
}
