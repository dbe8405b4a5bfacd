/*
 * Wraps one normalized line so lines compare and hash by their text alone. It also carries a slot
 * where a word-level LineComparable for the line can be cached, read back and cleared; that slot
 * plays no part in equality.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    internal class DiffLine : IDiffLine
    {
        string mContent;
        LineComparable mPrecalculatedWords;

        public string Content {
            get { return mContent; }
        }

        internal DiffLine(string content)
        {
            mContent = content;
        }

        public void CachePrecalculatedWords(LineComparable lineByWords)
        {
            mPrecalculatedWords = lineByWords;
        }

        public LineComparable GetPrecalculatedWords()
        {
            return mPrecalculatedWords;
        }

        public void CleanPrecalculatedWords()
        {
            mPrecalculatedWords = null;
        }

        public override bool Equals(object obj)
        {
            DiffLine other = obj as DiffLine;
            if (other == null)
                return false;

            return mContent == other.Content;
        }

        public override int GetHashCode()
        {
            return mContent.GetHashCode();
        }
    }
}
