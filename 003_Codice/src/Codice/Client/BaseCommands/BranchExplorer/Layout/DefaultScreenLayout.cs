/*
 * Computes pixel bounds for every drawable element of a branch explorer layout: columns,
 * changesets, branches, sub-branch containers and labels. ProcessObjects runs the passes in a
 * fixed order, and each pass reads bounds that an earlier pass wrote. Rows come first and record
 * sub-branch depths, then columns get widths from their changesets, then changesets are placed
 * inside their columns. Branches are then stretched across their changesets, and labels are
 * centred on changesets. The row and column managers in mRows and mColumns are shared by all
 * passes. GetSize caches the total size in mSize, and the branch and label passes reset that cache
 * so the next call recomputes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    class DefaultScreenLayout
    {
        //--------------------------------------------------
        //-         PUBLIC
        //--------------------------------------------------

        internal DefaultScreenLayout(BrExLayout layout)
        {
            mLayout = layout;
        }

        /// <summary>
        /// The order is required: changeset placement reads column widths, UpdateBranch and
        /// UpdateSubBranchContainer read changeset Bounds, and UpdateLabel reads its changeset's
        /// Bounds. Reordering these calls would place elements from stale or default rectangles.
        /// </summary>
        internal void ProcessObjects()
        {
            ProcessRows();
            ProcessColumns();
            ProcessChangesets();
            ProcessBranches();
            ProcessLabels();
        }

        internal BrExLayout.BrExSize GetSize()
        {
            // BrExSize.Empty marks the cache as invalid, so the size is only calculated on the
            // first call after a processing pass.
            if (mSize.IsEmpty())
            {
                mSize = CalculateSize();
            }

            return mSize;
        }

        //--------------------------------------------------
        //-         PRIVATE
        //--------------------------------------------------

        private void ProcessRows()
        {
            foreach (ChangesetDrawInfo changsetDraw in mLayout.ChangesetDraws)
            {
                // Sub-branch depths are stored per row here, before any later pass calls mRows.Y.
                mRows.AddSubBranchOffset(
                    changsetDraw.Branch.Row,
                    changsetDraw.SubBranchDepth);
            }
        }

        private void ProcessColumnWidths()
        {
            mColumns.Initialize(mLayout.Dates);

            // BeginUpdate and EndUpdate bracket every SetWidth and SetDate call for this pass, so
            // keep new column updates inside the pair.
            mColumns.BeginUpdate();

            foreach (ChangesetDrawInfo drChsetDrawInfo in mLayout.ChangesetDraws)
            {
                // Each changeset slot is 76 px wide, plus 24 px of padding (12 on each side,
                // matching the offsets in UpdateChangeset). For example, 3 positions give 3 * 76 +
                // 24 = 252 px.
                mColumns.SetWidth(
                    drChsetDrawInfo.Column,
                    drChsetDrawInfo.TotalPositions * 76 + 24);

                // A Tag that is not a BrExChangeset gives DateTime.MinValue through GetDate.
                mColumns.SetDate(
                    drChsetDrawInfo.Column,
                    GetDate(drChsetDrawInfo.Tag as BrExChangeset));
            }

            mColumns.EndUpdate();
        }

        private void ProcessColumnDraws()
        {
            List<ColumnDrawInfo> columnDraws = mLayout.ColumnDraws;

            // Loops over the column manager's count but indexes ColumnDraws, so that list must
            // have at least as many entries; null entries are skipped.
            for (int i = 0; i < mColumns.Columns.Count; i++)
            {
                ColumnDrawInfo drColDrawInfo = columnDraws[i];

                if (drColDrawInfo != null)
                {
                    UpdateColumn(drColDrawInfo, i);
                }
            }
        }

        private void ProcessColumns()
        {
            ProcessColumnWidths();
            ProcessColumnDraws();
        }

        private void ProcessBranches()
        {
            foreach (BranchDrawInfo drBrDrawInfo in mLayout.BranchDraws)
            {
                UpdateBranch(drBrDrawInfo);
            }

            mSize = BrExLayout.BrExSize.Empty;
        }

        private void ProcessChangesets()
        {
            foreach (ChangesetDrawInfo drChsetDrawInfo in mLayout.ChangesetDraws)
            {
                UpdateChangeset(drChsetDrawInfo);
            }
        }

        private void ProcessLabels()
        {
            foreach (LabelDrawInfo labelDraw in mLayout.LabelDraws)
            {
                UpdateLabel(labelDraw);
            }

            mSize = BrExLayout.BrExSize.Empty;
        }

        private void UpdateColumn(ColumnDrawInfo c, int columnIndex)
        {
            int x = mColumns.Left(columnIndex);
            int y = 0;
            int width = mColumns.Width(columnIndex);

            // Columns reach from the top down to the Y of the row after the last slot, which is
            // the same height CalculateSize reports.
            int height = mRows.Y(mLayout.SlotCount + 1);

            // Only the last column gets the extra width, so the column backgrounds fill the total
            // width returned by CalculateSize.
            if (columnIndex == mColumns.Columns.Count - 1)
                width += GetExtraWidth();

            c.Bounds = new BrExRectangle(
                x,
                y,
                width,
                height);
        }

        /// <summary>
        /// Keeps X and sets Width so that the right edge lands on the given coordinate.
        /// </summary>
        private void SetRightCoordinate(ref BrExRectangle target, int right)
        {
            int newWidth = right - target.X;
            target.Width = newWidth;
        }

        private void UpdateBranch(BranchDrawInfo br)
        {
            int x = 0;
            int width = 0;

            // The branch bar sits 110 px below its row's top and is 36 px tall, the same offset
            // and height as a changeset at depth 0, so the bar runs through its changesets.
            int y = mRows.Y(br.Row) + 110;
            int height = 36;

            if (br.InitChangeset != null && br.EndChangeset != null)
            {
                // For example, a first changeset at X = 100 gives a bar starting at 88. If the end
                // changeset's right edge is 300, the later SetRightCoordinate call turns the
                // column-span width into 312 - 88 = 224.
                x = br.InitChangeset.Bounds.X - 12;
                width = mColumns.Width(br.InitChangeset.Column, br.EndChangeset.Column);
            }
            else
            {
                // A branch without both end changesets gets a fixed 66 px bar, positioned from its
                // parent changeset.
                width = 66;
                x = CalculateEmptyBranchXPosition(br, width);
            }

            BrExRectangle bounds = new BrExRectangle(x, y, width, height);

            // Clamping X leaves Width unchanged, so the right edge shifts unless
            // SetRightCoordinate resets it below.
            if (bounds.X < 3) bounds.X = 3;

            if (br.EndChangeset != null)
                SetRightCoordinate(ref bounds, br.EndChangeset.Bounds.Right + 12);

            br.Bounds = bounds;

            // Containers missing either end changeset get no bounds.
            if (br.SubBranchContainers == null)
                return;

            foreach (SubBranchContainerDrawInfo subBranchContainer in br.SubBranchContainers)
            {
                if (subBranchContainer.IniChangeset == null ||
                    subBranchContainer.EndChangeset == null)
                {
                    continue;
                }

                UpdateSubBranchContainer(br, subBranchContainer);
            }
        }

        /// <summary>
        /// Picks an anchor changeset in this order: the branch's InitDateChangeset, then the
        /// layout's changeset for the branch InitDate, then that changeset's draw info or the
        /// branch's HeadChangeset draw. The bar's left edge is the anchor's left edge, kept inside
        /// the anchor's column. Every failed lookup falls back to GetEmptyBranchX.
        /// </summary>
        private int CalculateEmptyBranchXPosition(BranchDrawInfo branchDrawInfo, int branchWidth)
        {
            BrExBranch branch = branchDrawInfo.Tag as BrExBranch;
            if (branch == null)
                return GetEmptyBranchX(branchDrawInfo, branchWidth);

            BrExChangeset parentChangeset = branch.InitDateChangeset;
            if (parentChangeset == null)
                parentChangeset = mLayout.GetChangesetForDate(branch.InitDate);

            if (parentChangeset == null)
                return GetEmptyBranchX(branchDrawInfo, branchWidth);

            ChangesetDrawInfo parentChangesetDrawInfo = mLayout.GetCsetDraw(
                parentChangeset.Guid);

            if (parentChangesetDrawInfo == null)
                parentChangesetDrawInfo = branchDrawInfo.HeadChangeset;

            if (parentChangesetDrawInfo == null)
                return GetEmptyBranchX(branchDrawInfo, branchWidth);

            int result = parentChangesetDrawInfo.Bounds.Left;

            int columnLeft = mColumns.Left(parentChangesetDrawInfo.Column);
            int columnRight = mColumns.Right(parentChangesetDrawInfo.Column);
            return AdjustBranchPosition(columnLeft, columnRight, result, branchWidth);
        }

        private int GetEmptyBranchX(BranchDrawInfo brDrInfo, int branchWidth)
        {
            // Returning 0 puts the bar at X = 3 once UpdateBranch applies its clamp.
            return 0;
        }

        /// <summary>
        /// For a column from 100 to 300 and width 66: a result of 250 overflows (316 &gt; 300) and
        /// becomes 234, while a result of 80 becomes 100. A width larger than the column yields a
        /// value left of columnLeft.
        /// </summary>
        private int AdjustBranchPosition(int columnLeft, int columnRight, int result, int branchWidth)
        {
            if (result < columnLeft)
                return columnLeft;

            if (result + branchWidth > columnRight)
                return columnRight - branchWidth;

            return result;
        }

        private void UpdateSubBranchContainer(
            BranchDrawInfo branch, SubBranchContainerDrawInfo container)
        {
            // The container starts 5 px left of its first changeset and ends 5 px right of its
            // last one. Its top is 18 px into the 36 px branch bar, and it is 40 px tall per depth
            // level, the same step UpdateChangeset uses.
            BrExRectangle bounds = new BrExRectangle(
                container.IniChangeset.Bounds.X - 5,
                mRows.Y(branch.Row) + 110 + 18,
                container.EndChangeset.Bounds.Right - container.IniChangeset.Bounds.X + 10,
                container.Depth * 40);

            container.Bounds = bounds;
        }

        private void UpdateChangeset(ChangesetDrawInfo cs)
        {
            // The slot width is the column's inner width divided by its positions. For example,
            // width 252 with 3 positions gives (252 - 24) / 3 = 76.
            float currentPosition = (float)(
                mColumns.Width(cs.Column) - 24) /
                    (float)cs.TotalPositions;

            float x = currentPosition * cs.Position;

            // With a 76 px slot, position 1 gives 76 + 38 - 38 = 76, so the left edge lands at the
            // slot's start. The 12 px padding is added when converting to absolute X below.
            x += currentPosition / 2 - 38;

            // Each sub-branch depth level moves the changeset 40 px down.
            int yOffset = cs.SubBranchDepth * 40;

            float y = mRows.Y(cs.Row) + 110 + yOffset;
            float xLeft = mColumns.Left(cs.Column) + x + 12;

            // Float coordinates are truncated to int, and the virtual GetChangesetRectangle
            // decides the final size.
            BrExRectangle bounds = GetChangesetRectangle((int)xLeft, (int)y);

            cs.Bounds = bounds;
        }

        private void UpdateLabel(LabelDrawInfo lb)
        {
            // The 58 x 58 label is centred on the changeset's centre. For example, a 36 x 36
            // changeset at (100, 200) has its centre at (118, 218), so the label goes at (89,
            // 189).
            int x = lb.Changeset.Bounds.X +
                lb.Changeset.Bounds.Width / 2 - 29;
            int y = lb.Changeset.Bounds.Y +
                lb.Changeset.Bounds.Height / 2 - 29;
            int width = 58;
            int height = 58;

            BrExRectangle bounds = new BrExRectangle(x, y, width, height);

            int margin = 8;

            // The caption sits directly above the label, 4 px wider on each side and as tall as
            // the label. With the example above it is (85, 131, 66, 58).
            BrExRectangle captionBounds = new BrExRectangle(
                bounds.X - margin / 2,
                bounds.Y - bounds.Height,
                bounds.Width + margin,
                bounds.Height);

            lb.Bounds = bounds;
            lb.CaptionBounds = captionBounds;
        }

        private BrExLayout.BrExSize CalculateSize()
        {
            SortedList columns = mColumns.Columns;

            if (columns.Count > 0)
            {
                return new BrExLayout.BrExSize(
                    mColumns.Right(columns.Count - 1) + GetExtraWidth(),
                    mRows.Y(mLayout.SlotCount + 1));
            }

            // Without columns the size is 1 x 1.
            return new BrExLayout.BrExSize(1, 1);
        }

        DateTime GetDate(BrExChangeset cs)
        {
            if (cs == null)
                return DateTime.MinValue;

            return cs.TimeStamp;
        }

        /// <summary>
        /// This extra width is added both to the last column and to the total width, so an override
        /// changes both consistently.
        /// </summary>
        protected virtual int GetExtraWidth()
        {
            return 150;
        }

        /// <summary>
        /// The 36 px default matches the branch bar height used in UpdateBranch.
        /// </summary>
        protected virtual BrExRectangle GetChangesetRectangle(int x, int y)
        {
            return new BrExRectangle(
                x,
                y,
                36,
                36);
        }

        ColumnManager mColumns = new ColumnManager();
        RowManager mRows = new RowManager();
        BrExLayout mLayout;
        /// <summary>
        /// Reset to Empty by ProcessBranches and ProcessLabels, and filled lazily by GetSize.
        /// </summary>
        BrExLayout.BrExSize mSize = BrExLayout.BrExSize.Empty;
    }
}
