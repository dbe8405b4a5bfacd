/*
 * Defines plain data types for XDiff icons. An icon pairs the left and right content to compare
 * with a line on each side. XDiffIconsData holds the symbolic names, file extension and comparison
 * method that MoveDrawingInfo keeps alongside its icon list. XDiffIcon and XDiffContent take their
 * values once in the constructor and expose them through read-only properties.
 */
using Codice.CM.Client.Differences.Merge;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.CM.Client.Differences.Graphic
{
    public class XDiffIcon
    {
        public XDiffContent ContentToDiff
        {
            get { return mContentToDiff; }
        }

        public int LeftLine
        {
            get { return mLeftLine; }
        }
    
        public int RightLine
        {
            get { return mRightLine; }
        }
    
        /// <summary>
        /// Keeps a reference to the content pair, and LeftLine and RightLine store whatever
        /// numbering the caller passes.
        /// </summary>
        public XDiffIcon(XDiffContent contentToDiff, int leftLine, int rightLine)
        {
            mContentToDiff = contentToDiff;
            mLeftLine = leftLine;
            mRightLine = rightLine;
        }

        XDiffContent mContentToDiff;
        int mLeftLine;
        int mRightLine;
    }

    public class XDiffContent
    {
        public string Left
        {
            get { return mLeft; }
        }

        public string Right
        {
            get { return mRight; }
        }

        public XDiffContent(string left, string right)
        {
            mLeft = left;
            mRight = right;
        }

        string mLeft;
        string mRight;
    }

    public struct XDiffIconsData
    {
        public string LeftSymbolicName;
        public string RightSymbolicName;
        public string Extension;
        public ComparisonMethodTypes ComparisonMethod;

        public XDiffIconsData(
            string leftSymbolicName,
            string rightSymbolicName,
            string extension,
            ComparisonMethodTypes comparisonMethod)
        {
            LeftSymbolicName = leftSymbolicName;
            RightSymbolicName = rightSymbolicName;
            Extension = extension;
            ComparisonMethod = comparisonMethod;
        }
    }
}
