/*
 * Holds a start and end line pair; the constructor stores both as given, without checking their
 * order.
 */
namespace Codice.CM.Client.Differences
{
    public class DifferenceRange
    {
        public int StartLine { get { return mStartLine; } }
        public int EndLine { get { return mEndLine; } }

        public DifferenceRange(int startLine, int endLine)
        {
            mStartLine = startLine;
            mEndLine = endLine;
        }

        int mStartLine = 0;
        int mEndLine = 0;
    }
}
