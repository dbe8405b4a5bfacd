/*
 * Defines the data objects the branch explorer draws: a rectangle type, one draw-info class for
 * each visual element, and a RowManager for vertical placement. Each draw-info keeps its source
 * object in Tag, its visual in Visual, and its bounds. Changeset, branch, link and label
 * draw-infos point to each other and so form the drawn graph. RowManager turns a row index into a
 * y coordinate and adds extra space below rows that hold sub-branches.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.BranchExplorer
{
    public struct BrExRectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;


        /// <summary>
        /// Right is X plus Width, so a rectangle at X 10 with Width 5 has Right 15; Bottom works
        /// the same way vertically.
        /// </summary>
        public int Right
        {
            get
            {
                return Left + Width;
            }
        }

        public int Bottom
        {
            get
            {
                return Top + Height;
            }
        }

        public int Left
        {
            get
            {
                return X;
            }
        }

        public int Top
        {
            get
            {
                return Y;
            }
        }

        public BrExRectangle(int x, int y, int w, int h)
        {
            X = x;
            Y = y;
            Width = w;
            Height = h;
        }
    }

    public class ObjectDrawInfo
    {
        public object Tag;
        public object Visual;
        public BrExRectangle Bounds;
        public BrExRectangle CaptionBounds;

        /// <summary>
        /// Only branch tags carry a hidden flag; for any other tag the getter returns false and the
        /// setter does nothing.
        /// </summary>
        public bool Hidden
        {
            get
            {
                BrExBranch branch = Tag as BrExBranch;
                if (branch != null)
                {
                    return branch.JavaBrExIsHiddenBranch;
                }
                return false;
            }

            set
            {
                BrExBranch branch = Tag as BrExBranch;
                if (branch != null)
                {
                    branch.SetJavaBrExIsHiddenBranch(value);
                }
            }
        }

        /// <summary>
        /// Returns Guid.Empty when Tag is null or not a BrExObject; LabelDrawInfo overrides this.
        /// </summary>
        public virtual Guid Guid
        {
            get
            {
                if (Tag != null)
                {
                    BrExObject obj = Tag as BrExObject;
                    if (obj != null)
                    {
                        return obj.Guid;
                    }
                }
                return Guid.Empty;
            }
        }
    }

    public class CaptionedObjectDrawInfo : ObjectDrawInfo
    {
        public string Caption;
    }

    public class ColumnDrawInfo : CaptionedObjectDrawInfo
    {
        public int TotalColumns;
    }

    public class SubBranchContainerDrawInfo : ObjectDrawInfo
    {
        public ChangesetDrawInfo IniChangeset;
        public ChangesetDrawInfo EndChangeset;
        public int Depth;
    };

    public class BranchDrawInfo : CaptionedObjectDrawInfo
    {
        public long Id;
        public Guid BranchId = Guid.Empty;
        public Guid ParentId = Guid.Empty;
        public int Row = 0;
        public int HierarchyLevel = 0;
        public ChangesetDrawInfo HeadChangeset = null;
        public ChangesetDrawInfo InitChangeset = null;
        public ChangesetDrawInfo EndChangeset = null;
        public bool IsWorkspaceBranch = false;
        public bool IsHidden = false;
        public SubBranchContainerDrawInfo[] SubBranchContainers = null;

        public BranchDrawInfo(int row)
        {
            Row = row;
        }

        /// <summary>
        /// Emptiness is judged only by EndChangeset; a head or initial changeset alone does not
        /// make the branch non-empty.
        /// </summary>
        public bool IsEmpty()
        {
            return (this.EndChangeset == null);
        }
    }

    public class BaseLinkDrawInfo : ObjectDrawInfo
    {
        public BranchDrawInfo SourceBranch;
        public bool DisplayAsIncomingLink = false;
        public bool DisplayAsOutgoingLink = false;
    }

    public class LinkDrawInfo : BaseLinkDrawInfo
    {
        public ChangesetDrawInfo SourceChangeset;
        public ChangesetDrawInfo DestinationChangeset;
        public MergeType MergeType;

        public MergeIntervalDrawInfo MergeInterval = null;

        public bool Pending = false;
    }

    public class MergeIntervalDrawInfo
    {
        public ChangesetDrawInfo InitialChangeset = null;
        public ChangesetDrawInfo FinalChangeset = null;
    }

    public class LabelDrawInfo : CaptionedObjectDrawInfo
    {
        public ChangesetDrawInfo Changeset;
        public BrExLabel[] Labels;
        public string ScreenCaption;

        /// <summary>
        /// Several labels can share one drawn element; its guid is that of the first label, or
        /// Guid.Empty when there are none.
        /// </summary>
        public override Guid Guid
        {
            get
            {
                if (Labels != null && Labels.Length > 0)
                {
                    return Labels[0].Guid;
                }
                return Guid.Empty;
            }
        }
    }

    public class ChangesetDrawInfo : CaptionedObjectDrawInfo
    {
        public int Column;
        public int Row;
        public Guid Id = Guid.Empty;
        public ChangesetDrawInfo Parent = null;
        public ChangesetDrawInfo RelevantParent = null;
        public Guid BranchId = Guid.Empty;
        public int SubBranchDepth = 0; // In hierarchical structure the depth branch this changeset belongs to
        public bool IsHead = false;
        public bool IsRemote = false;
        public bool IsWorkspaceChangeset = false;
        public bool IsCheckoutChangeset = false;
        public ContributorRole ContributorRole;
        public int Position = 0;
        public int TotalPositions = 0;
        public BranchDrawInfo Branch = null;
        public object ParentLinkVisual;
    }

    public class RowManager
    {
        /// <summary>
        /// Each sub-branch adds 40 to a row's offset, and only the largest offset requested for a
        /// row is kept, so adding 2 sub-branches and then 1 leaves 80.
        /// </summary>
        public void AddSubBranchOffset(int row, int subBranchCount)
        {
            int subBranchOffset = subBranchCount * 40;

            if (!mRowOffsets.ContainsKey(row))
            {
                mRowOffsets.Add(row, subBranchOffset);
            }
            else
            {
                int targetRowOffset = mRowOffsets[row];

                if (subBranchOffset > targetRowOffset)
                    mRowOffsets[row] = subBranchOffset;
            }
        }

        /// <summary>
        /// Each row is 100 high, plus the offsets of all rows above it; a row's own offset is not
        /// added, so with offset 80 on row 1, Y(1) is 100 and Y(2) is 280.
        /// </summary>
        public int Y(int row)
        {
            int y = row * 100;

            // Every key is checked, since the dictionary gives no ordering to stop at.
            foreach (int row2 in mRowOffsets.Keys)
                if (row > row2)
                    y += mRowOffsets[row2];

            return y;
        }

        private Dictionary<int, int> mRowOffsets = new Dictionary<int, int>();
    }
}
