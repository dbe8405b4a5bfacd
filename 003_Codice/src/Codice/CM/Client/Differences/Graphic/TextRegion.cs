/*
 * Defines the region types used for diff drawing. TextRegion and its colored form ColorTextRegion
 * are line spans, and ColorInsideLineTextRegion is a column span within one line. DiffRegions
 * pairs a left and a right list of ColorTextRegion and can copy them deeply.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// A span of lines from InitialLine up to EndLine, exclusive, with a visibility flag that
    /// starts as true.
    /// </summary>
    public class TextRegion
    {
        public int InitialLine
        {
            get { return mInitialLine; }
            set { mInitialLine = value; }
        }
    
        public int EndLine
        {
            get { return mEndLine; }
            set { mEndLine = value; }
        }

        /// <summary>
        /// This is the number of lines covered: a region from 3 to 5 has 2.
        /// </summary>
        public int LineCount
        {
            get { return mEndLine - mInitialLine; }
        }

        /// <summary>
        /// True when both bounds are equal, which is also when LineCount is 0.
        /// </summary>
        public bool IsSingleLineRegion
        {
            get { return mInitialLine == mEndLine; }
        }

        public bool Visible
        {
            get { return mbIsVisible; }
            set { mbIsVisible = value; }
        }
    
        public TextRegion(int initialLine, int endLine)
        {
            mInitialLine = initialLine;
            mEndLine = endLine;
            mbIsVisible = true;
        }

        int mInitialLine;
        int mEndLine;
        bool mbIsVisible;
    }

    public class ColorTextRegion : TextRegion
    {
        public ArgbColor Color
        {
            get { return mColor; }
            set { mColor = value; }
        }

        public ArgbColor BorderColor
        {
            get { return mBorderColor; }
            set { mBorderColor = value; }
        }

        public bool IsConflictContributorRegion
        {
            get { return mIsConflictContributorRegion; }
            set { mIsConflictContributorRegion = value; }
        }

        public bool IsMovedLaneRegion
        {
            get { return mIsMovedLaneRegion; }
            set { mIsMovedLaneRegion = value; }
        }

        /// <summary>
        /// BorderColor keeps its default unless the four-argument constructor is used.
        /// </summary>
        public ColorTextRegion(
            int initialLine,
            int endLine,
            ArgbColor color)
            : base (initialLine, endLine)
        {
            mColor = color;
        }

        public ColorTextRegion(
            int initialLine,
            int endLine,
            ArgbColor color,
            ArgbColor borderColor)
            : this(initialLine, endLine, color)
        {
            mBorderColor = borderColor;
        }

        /// <summary>
        /// Copies the lines, color, visibility and moved-lane flag. BorderColor and
        /// IsConflictContributorRegion are not copied, so the copy has their defaults.
        /// </summary>
        public ColorTextRegion Clone()
        {
            ColorTextRegion copy = new ColorTextRegion(InitialLine, EndLine, Color);
            copy.Visible = Visible;
            copy.IsMovedLaneRegion = IsMovedLaneRegion;
            return copy;
        }

        ArgbColor mColor;
        ArgbColor mBorderColor;

        bool mIsConflictContributorRegion;
        bool mIsMovedLaneRegion;
    }

    /// <summary>
    /// A column span inside one line, with a color that may be null, as for the uncolored gaps
    /// DiffsForMovedCalculator adds. Whether EndColumn is inclusive depends on the producer: it is
    /// inclusive from CalculateDiffsForMoved and exclusive after GetContiguousRegions.
    /// </summary>
    public class ColorInsideLineTextRegion
    {
        public int InitialColumn
        {
            get { return mInitialColumn; }
            set { mInitialColumn = value; }
        }

        public int EndColumn
        {
            get { return mEndColumn; }
            set { mEndColumn = value; }
        }

        public ArgbColor Color
        {
            get { return mColor; }
            set { mColor = value; }
        }

        public ColorInsideLineTextRegion(
            ArgbColor color, 
            int initialColumn, 
            int endColumn)
        {
            mColor = color;
            mInitialColumn = initialColumn;
            mEndColumn = endColumn;
        }

        ArgbColor mColor;
        int mInitialColumn;
        int mEndColumn;
    }

    public class DiffRegions
    {
        public List<ColorTextRegion> Left;
        public List<ColorTextRegion> Right;

        public DiffRegions()
        {
            Left = new List<ColorTextRegion>();
            Right = new List<ColorTextRegion>();
        }

        /// <summary>
        /// Copies both lists region by region with ColorTextRegion.Clone, so editing the copy's
        /// regions leaves the source regions untouched, within what Clone copies.
        /// </summary>
        public static DiffRegions Clone(DiffRegions diffRegions)
        {
            DiffRegions target = new DiffRegions();
            target.Left = new List<ColorTextRegion>(diffRegions.Left.Count);
            target.Right = new List<ColorTextRegion>(diffRegions.Right.Count);

            foreach (ColorTextRegion region in diffRegions.Left)
                target.Left.Add(region.Clone());

            foreach (ColorTextRegion region in diffRegions.Right)
                target.Right.Add(region.Clone());

            return target;
        }
    }
}
