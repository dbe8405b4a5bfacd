/*
 * Computes horizontal layout for date columns. Each column has a width, a left offset derived from
 * the widths before it, and the earliest and latest date seen in it. Initialize sizes the arrays
 * from the column list, SetWidth and SetDate adjust them, and the position queries read them back.
 * BeginUpdate and EndUpdate batch width changes so left offsets are recomputed once at the end.
 */
using System;
using System.Collections;

namespace Codice.Client.BaseCommands.BranchExplorer
{
    public class ColumnManager
    {
        public SortedList Columns
        {
            get
            {
                return mColumns;
            }
        }

        public ColumnManager()
        {
        }

        public void Initialize(SortedList columns)
        {
            // Skips the reset when a non-empty list of the same size is passed again, so widths
            // set earlier survive; any other count resets every column to width 100.
            if (this.mColumns != null)
                if ((columns.Count == this.mColumns.Count) && (columns.Count > 0))
                    return;

            mColumns = columns;

            int numberOfCol = columns.Count;

            mWidths = new int[numberOfCol];
            mMaxTimeStamps = new DateTime[numberOfCol];
            mMinTimeStamps = new DateTime[numberOfCol];
            mLefts = new int[numberOfCol];

            int left = 0;

            // Columns start 100 wide and laid end to end, so lefts are 0, 100, 200 and so on. Min
            // and max dates start at opposite extremes so the first SetDate sets both.
            for (int iCol = 0; iCol < numberOfCol; iCol++)
            {
                mWidths[iCol] = 100;
                mLefts[iCol] = left;
                mMaxTimeStamps[iCol] = DateTime.MinValue;
                mMinTimeStamps[iCol] = DateTime.MaxValue;
                left += 100;
            }
        }

        /// <summary>
        /// Keeps the left of startIndex and shifts every later column by the widths before it; with
        /// widths 100, 150, 100 and lefts 0, 100, 200, rebuilding from 1 gives lefts 0, 100, 250.
        /// </summary>
        protected void RebuildWidths(int startIndex)
        {
            if (startIndex < mLefts.Length)
            {
                int left = mLefts[startIndex];
                for (int i = startIndex; i < mLefts.Length; i++)
                { 
                    mLefts[i] = left;
                    left += mWidths[i];
                }
            }
        }

        public void SetWidth(int columnIndex, int val)
        {
            // Widths of 100 or less and out-of-range indexes are ignored, so a column never gets
            // narrower than its initial width.
            if (val > 100)
            {
                if (columnIndex < mWidths.Length)
                {
                    mWidths[columnIndex] = val;
                    // During an update the lefts stay stale until EndUpdate rebuilds them all from
                    // column 0.
                    if (!mIsUpdating)
                        RebuildWidths(columnIndex);
                }
            }
        }

        public void SetDate(int columnIndex, DateTime val)
        {
            if (columnIndex < mMaxTimeStamps.Length)
            {
                if (val > mMaxTimeStamps[columnIndex])
                {
                    mMaxTimeStamps[columnIndex] = val;
                }
            }
            if (columnIndex < mMinTimeStamps.Length)
            {
                if (val < mMinTimeStamps[columnIndex])
                {
                    mMinTimeStamps[columnIndex] = val;
                }
            }
        }

        public DateTime StartDate(int columnIndex)
        {
            return mMinTimeStamps[columnIndex];
        }

        public DateTime EndDate(int columnIndex)
        {
            return mMaxTimeStamps[columnIndex];
        }

        public int Width(int columnIndex)
        {
            return mWidths[columnIndex];
        }

        public int Left(int columnIndex)
        {
            return mLefts[columnIndex];
        }

        public int Right(int columnIndex)
        {
            return mLefts[columnIndex] + mWidths[columnIndex];
        }

        /// <summary>
        /// Spans from the left of startcolumn to the right of endcolumn; with lefts 0, 100, 250 and
        /// a last width of 100, Width(0, 2) is 350.
        /// </summary>
        public int Width(int startcolumn, int endcolumn)
        {
            return mLefts[endcolumn] - mLefts[startcolumn] + mWidths[endcolumn];
        }

        public int Top(int rowIndex)
        {
            // Rows have a fixed height of 100, so row 3 starts at 300.
            return (int)((float)100 * rowIndex);
        }

        public int Height(int rowIndex)
        {
            return 100;
        }

        internal void BeginUpdate()
        {
            mIsUpdating = true;
        }

        internal void EndUpdate()
        {
            mIsUpdating = false;
            RebuildWidths(0);
        }

        protected SortedList mColumns = new SortedList();
        protected int[] mWidths;
        protected int[] mLefts;
        protected DateTime[] mMaxTimeStamps;
        protected DateTime[] mMinTimeStamps;

        bool mIsUpdating = false;
    }
}
