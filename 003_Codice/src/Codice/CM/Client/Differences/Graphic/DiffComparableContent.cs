/*
 * Adapts an IDiffContent to IDiffComparable so the diff engine compares lines as DiffLine objects
 * whose text is normalized by the chosen comparison method. Each line's DiffLine is built on first
 * request and cached under a lock, so repeated lookups return the same instance.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class DiffComparableContent : IDiffComparable
    {
        IDiffContent mContent;
        ComparisonMethodTypes mComparisonMethod;
        Dictionary<int, DiffLine> mDiffLines = new Dictionary<int, DiffLine>();

        public DiffComparableContent(IDiffContent content, ComparisonMethodTypes comparisonMethod)
        {
            mContent = content;
            mComparisonMethod = comparisonMethod;
        }

        public string GetTextRange(int initialLine, int endLine)
        {
            return mContent.GetTextRange(initialLine, endLine);
        }

        /// <summary>
        /// Counts leading whitespace, such as 3 for "   x", only under the two methods that trim;
        /// under any other method the count is 0.
        /// </summary>
        internal int GetTrimmedWhiteSpacesCount(int line)
        {
            if (mComparisonMethod != ComparisonMethodTypes.IgnoreWhiteSpaces &&
                mComparisonMethod != ComparisonMethodTypes.IgnoreEolWhiteSpaces)
                return 0;

            return mContent.GetLineText(line).Length - mContent.GetLineText(line).TrimStart().Length;
        }

        #region IDiffComparable

        int IDiffComparable.NumElements {
            get { return mContent.NumLines; }
        }

        bool IDiffComparable.Equals(IDiffComparable file)
        {
            // Two instances are equal when they are the same object or their whole texts match;
            // the comparison method is not part of the check.
            if (this == file)
                return true;

            DiffComparableContent diffContent = file as DiffComparableContent;
            if (diffContent == null)
                return false;

            return mContent.Text == diffContent.mContent.Text;
        }

        object IDiffComparable.GetElement(int index)
        {
            lock(mDiffLines)
            {
                DiffLine diffLine;
                if (mDiffLines.TryGetValue(index, out diffLine))
                    return diffLine;

                diffLine = new DiffLine(GetComparableContent(index));
                mDiffLines.Add(index, diffLine);
                return diffLine;
            }
        }

        #endregion

        /// <summary>
        /// IgnoreEol drops the terminator, IgnoreWhiteSpaces trims both ends but keeps it, and
        /// IgnoreEolWhiteSpaces trims and drops it. Any other method keeps the full line. Under
        /// IgnoreEol, "a\r\n" and "a\n" therefore compare equal.
        /// </summary>
        string GetComparableContent(int line)
        {
            switch (mComparisonMethod)
            {
                case ComparisonMethodTypes.IgnoreEol:
                    return mContent.GetLineText(line);

                case ComparisonMethodTypes.IgnoreWhiteSpaces:
                    return mContent.GetLineText(line).Trim() + mContent.GetLineTerminator(line);

                case ComparisonMethodTypes.IgnoreEolWhiteSpaces:
                    return mContent.GetLineText(line).Trim();

                default:
                    return mContent.GetLineTextIncludingLineTerminator(line);
            }
        }
    }
}
