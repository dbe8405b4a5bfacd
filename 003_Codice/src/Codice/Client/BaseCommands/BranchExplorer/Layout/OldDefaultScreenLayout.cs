/*
 * Works out pixel bounds for the columns, changesets, branches, sub-branch containers and labels
 * of a BrExLayout, using a row manager, a column manager and drawing properties. ProcessObjects
 * runs the steps in an order the code depends on. Rows first register sub-branch depths. Columns
 * then get widths from changeset positions. Changesets are placed inside their columns, branches
 * are stretched from their changesets' bounds, and labels are centred on changeset bounds. GetSize
 * computes the canvas size on first use and caches it. The branch and label steps clear that
 * cache. Two virtual hooks let a derived class change the extra width and the changeset rectangle.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    internal class OldDefaultScreenLayout
    {
        private BrExLayout mLayout;
        /// <summary>
        /// Sizes, margins and offsets that every bounds calculation below reads; each layout object
        /// creates its own instance.
        /// </summary>
        protected DrawingManagerProperties Pr = new DrawingManagerProperties();

        private ColumnManager mColumns = new ColumnManager();
        private RowManager mRows = new RowManager();
        /// <summary>
        /// Cached canvas size; Empty means it has not been computed since the last branch or label
        /// pass.
        /// </summary>
        private BrExLayout.BrExSize mSize = BrExLayout.BrExSize.Empty;

        internal OldDefaultScreenLayout(BrExLayout layout)
        {
            mLayout = layout;
        }

        /// <summary>
        /// The order matters: changeset bounds need column widths, branch and sub-branch bounds
        /// read changeset bounds, and labels are centred on changeset bounds.
        /// </summary>
        internal void ProcessObjects()
        {
            ProcessRows();
            ProcessColumns();
            ProcessChangesets();
            ProcessBranches();
            ProcessLabels();
        }

        /// <summary>
        /// Computes the size only when the cache is Empty, so repeated calls after processing reuse
        /// one result.
        /// </summary>
        internal BrExLayout.BrExSize GetSize()
        {
            if (mSize.IsEmpty())
            {
                mSize = CalculateSize();
            }

            return mSize;
        }

        /// <summary>
        /// Gives the row manager every changeset's sub-branch depth for its branch's row before any
        /// row Y is read in later steps.
        /// </summary>
        void ProcessRows()
        {
            foreach (ChangesetDrawInfo cs in mLayout.ChangesetDraws)
            {
                mRows.AddSubBranchOffset(cs.Branch.Row, cs.SubBranchDepth);
            }
        }

        /// <summary>
        /// Each changeset asks its column for TotalPositions × ChangesetWidth, so a changeset with
        /// 3 positions asks for three changeset widths. Changesets whose tag is not a BrExChangeset
        /// give DateTime.MinValue as the date. BeginUpdate and EndUpdate bracket all these calls.
        /// </summary>
        void ProcessColumnWidths()
        {
            mColumns.Initialize(mLayout.Dates);
            mColumns.BeginUpdate();
            foreach (ChangesetDrawInfo cs in mLayout.ChangesetDraws)
            {
                mColumns.SetWidth(cs.Column, cs.TotalPositions * Pr.ChangesetWidth);
                mColumns.SetDate(cs.Column, GetDate(cs.Tag as BrExChangeset));
            }

            mColumns.EndUpdate();
        }

        /// <summary>
        /// Walks the column manager's count and indexes mLayout.ColumnDraws with the same index, so
        /// that list is expected to have at least as many entries. Null entries are skipped.
        /// </summary>
        void ProcessColumnDraws()
        {
            List<ColumnDrawInfo> columns = mLayout.ColumnDraws;

            for (int i = 0; i < mColumns.Columns.Count; i++)
            {
                ColumnDrawInfo column = columns[i];
                if (column != null)
                {
                    UpdateColumn(column, i);
                }
            }
        }

        void ProcessColumns()
        {
            ProcessColumnWidths();
            ProcessColumnDraws();
        }

        void ProcessBranches()
        {
            foreach (BranchDrawInfo br in mLayout.BranchDraws)
            {
                UpdateBranch(br);
            }

            mSize = BrExLayout.BrExSize.Empty;
        }

        void ProcessChangesets()
        {
            foreach (ChangesetDrawInfo cs in mLayout.ChangesetDraws)
            {
                UpdateChangeset(cs);
            }
        }

        void ProcessLabels()
        {
            foreach (LabelDrawInfo lb in mLayout.LabelDraws)
            {
                UpdateLabel(lb);
            }

            mSize = BrExLayout.BrExSize.Empty;
        }

        /// <summary>
        /// Each column runs from the top (y 0) down to the Y of row SlotCount + 1, one past the
        /// last slot, so it covers every row.
        /// </summary>
        void UpdateColumn(ColumnDrawInfo c, int columnIndex)
        {
            int x = mColumns.Left(columnIndex);
            int y = 0;
            int w = mColumns.Width(columnIndex);
            int h = mRows.Y(mLayout.SlotCount + 1);
            c.Bounds = new BrExRectangle(x, y, w, h);
        }

        /// <summary>
        /// Keeps X and changes only Width so the right edge lands on the given coordinate: X 100
        /// and right 260 give Width 160.
        /// </summary>
        void SetRightCoordinate(ref BrExRectangle target, int right)
        {
            int width = right - target.X;
            target.Width = width;
        }

        /// <summary>
        /// Y is the branch row's top plus BranchesTop, and the height is fixed. With both end
        /// changesets, the bar starts ChangesetOffsetX left of the first one. A branch missing
        /// either gets a fixed width of 66, placed by its initial date. A non-null EndChangeset
        /// then resets the right edge to ChangesetOffsetX past that changeset, replacing the
        /// column-span width. Sub-branch containers without both changesets get no bounds.
        /// </summary>
        void UpdateBranch(BranchDrawInfo br)
        {
            int w = 0, x = 0, y = 0, h = 0;

            y = mRows.Y(br.Row) + Pr.BranchesTop;
            h = Pr.BranchHeight;

            if (br.InitChangeset != null && br.EndChangeset != null)
            {
                x = br.InitChangeset.Bounds.X - Pr.ChangesetOffsetX;
                w = mColumns.Width(br.InitChangeset.Column, br.EndChangeset.Column);
            }
            else
            {
                w = 66;
                x = CalculateEmptyBranchXPosition(br, w);
            }

            BrExRectangle bounds = new BrExRectangle(x, y, w, h);

            // The clamp comes before the right edge is set, so a branch pushed right to LeftMargin
            // keeps its right end and loses width when it has an EndChangeset.
            if (bounds.X < Pr.LeftMargin)
                bounds.X = Pr.LeftMargin;

            if (br.EndChangeset != null)
                SetRightCoordinate(ref bounds, br.EndChangeset.Bounds.Right + Pr.ChangesetOffsetX);

            br.Bounds = bounds;

            if (br.SubBranchContainers != null)
            {
                foreach (SubBranchContainerDrawInfo container in br.SubBranchContainers)
                {
                    if ((container.IniChangeset == null) || (container.EndChangeset == null))
                        continue;

                    UpdateSubBranchContainer(br, container);
                }
            }
        }

        /// <summary>
        /// Tries each fallback in turn: the branch's InitDateChangeset, then the layout's changeset
        /// for its InitDate, then that changeset's draw. If any of them is missing, it returns
        /// GetEmptyBranchX. Otherwise the branch starts at that changeset's left edge, kept inside
        /// the changeset's column.
        /// </summary>
        int CalculateEmptyBranchXPosition(BranchDrawInfo branchDrawInfo, int branchWidth)
        {
            BrExBranch brExBranch = branchDrawInfo.Tag as BrExBranch;
            if (brExBranch == null)
                return GetEmptyBranchX(branchDrawInfo, branchWidth);

            BrExChangeset initDataChangeset = brExBranch.InitDateChangeset;
            if (initDataChangeset == null)
                initDataChangeset = mLayout.GetChangesetForDate(brExBranch.InitDate);

            if (initDataChangeset == null)
                return GetEmptyBranchX(branchDrawInfo, branchWidth);

            ChangesetDrawInfo csetDraw = mLayout.GetCsetDraw(initDataChangeset.Guid);
            if (csetDraw == null)
                return GetEmptyBranchX(branchDrawInfo, branchWidth);

            int csetX = csetDraw.Bounds.Left;
            int colStartX = mColumns.Left(csetDraw.Column);
            int colEndX = mColumns.Right(csetDraw.Column);
            return AdjustBranchPosition(
                colStartX, colEndX, csetX, branchWidth);
        }

        /// <summary>
        /// Ignores both arguments and always returns 0; UpdateBranch then raises it to LeftMargin.
        /// </summary>
        int GetEmptyBranchX(BranchDrawInfo brDrInfo, int branchWidth)
        {
            return 0;
        }

        /// <summary>
        /// Pulls the start inside the column. With a column of 100–300 and width 66, a start of 80
        /// becomes 100, and a start of 250 becomes 234 because 250 + 66 &gt; 300. A branch wider
        /// than the column gets a start left of columnLeft from the second rule.
        /// </summary>
        int AdjustBranchPosition(
            int columnLeft, int columnRight, int result, int branchWidth)
        {
            if (result < columnLeft)
                return columnLeft;

            if (result + branchWidth > columnRight)
                return columnRight - branchWidth;

            return result;
        }

        /// <summary>
        /// The container sits right under the branch bar, at row Y + BranchesTop + BranchHeight. It
        /// reaches SubBranchOffset beyond its first and last changesets on each side. Its height is
        /// one SubBranchHeight per level of Depth.
        /// </summary>
        void UpdateSubBranchContainer(
            BranchDrawInfo branch, SubBranchContainerDrawInfo container)
        {
            BrExRectangle bounds = new BrExRectangle(
                container.IniChangeset.Bounds.X - Pr.SubBranchOffset,
                mRows.Y(branch.Row) + Pr.BranchesTop + Pr.BranchHeight,
                container.EndChangeset.Bounds.Right - container.IniChangeset.Bounds.X + 2 * Pr.SubBranchOffset,
                container.Depth * Pr.SubBranchHeight);

            container.Bounds = bounds;
        }

        /// <summary>
        /// Splits the column's width, less ChangesetOffsetX on each side, into TotalPositions equal
        /// slots and centres the changeset in slot Position. Width 300, offset 10 and 4 positions
        /// give a delta of 70, so position 1 starts at 70 + 35 − ChangesetWidth/2 past the column's
        /// left plus 10. Y moves down by SubBranchHeight for each level of SubBranchDepth.
        /// </summary>
        void UpdateChangeset(ChangesetDrawInfo cs)
        {
            float delta = (mColumns.Width(cs.Column) - 2 * Pr.ChangesetOffsetX) / (float)cs.TotalPositions;
            float position = delta * cs.Position;

            position += delta / 2 - Pr.ChangesetWidth / 2;
            int deltaSub = cs.SubBranchDepth * Pr.SubBranchHeight;
            float y = mRows.Y(cs.Row) + Pr.ChangesetOffsetY + Pr.BranchesTop + deltaSub;
            float x = mColumns.Left(cs.Column) + position + Pr.ChangesetOffsetX;

            BrExRectangle cSetRectangle = GetChangesetRectangle((int)x, (int)y);
            cs.Bounds = cSetRectangle;
        }

        /// <summary>
        /// Centres the label container on the changeset's centre. The caption box starts one
        /// container height above it, less a 5-pixel margin, and is 10 pixels shorter. With a
        /// container height of 40, the caption starts at cy − 35 and is 30 high.
        /// </summary>
        void UpdateLabel(LabelDrawInfo lb)
        {
            int cx = lb.Changeset.Bounds.X - Pr.LabelContainerWidth / 2 + lb.Changeset.Bounds.Width / 2;
            int cy = lb.Changeset.Bounds.Y - Pr.LabelContainerHeight / 2 + lb.Changeset.Bounds.Height / 2;

            int captionMargin = 5;
            BrExRectangle container = new BrExRectangle(
                cx, cy, Pr.LabelContainerWidth, Pr.LabelContainerHeight);
            BrExRectangle captionBounds = new BrExRectangle(
                cx, cy - container.Height + captionMargin, 
                container.Width, container.Height - 2 * captionMargin);

            lb.Bounds = container;
            lb.CaptionBounds = captionBounds;
        }

        /// <summary>
        /// Width is the right edge of the last column plus GetExtraWidth, and height reaches the
        /// row after the last slot. With no columns the size is 1×1 instead of Empty, so the cache
        /// still counts as set.
        /// </summary>
        BrExLayout.BrExSize CalculateSize()
        {
            SortedList l = mColumns.Columns;

            if (l.Count > 0)
            {
                return new BrExLayout.BrExSize(
                    mColumns.Right(l.Count - 1) + GetExtraWidth(),
                    mRows.Y(mLayout.SlotCount + 1));
            }
            return new BrExLayout.BrExSize(1, 1);
        }

        /// <summary>
        /// DateTime.MinValue stands for changesets with no BrExChangeset tag.
        /// </summary>
        private DateTime GetDate(BrExChangeset cs)
        {
            if (cs == null)
                return DateTime.MinValue;

            return cs.TimeStamp;
        }

        /// <summary>
        /// Extra right margin added to the canvas width; 150 pixels here.
        /// </summary>
        protected virtual int GetExtraWidth()
        {
            return 150;
        }

        /// <summary>
        /// Rectangle for a changeset at the computed top-left, sized from the drawing properties.
        /// </summary>
        protected virtual BrExRectangle GetChangesetRectangle(int x, int y)
        {
            return new BrExRectangle(
                x, y,
                Pr.ChangesetDrawingWidth,
                Pr.ChangesetDrawingHeight);
        }
    }
}
