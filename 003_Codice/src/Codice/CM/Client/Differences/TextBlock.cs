/*
 * Turns a block of differences into two flat token sequences for a finer, word-level diff.
 * TextBlockGroup splits the block's items into base lines from old data and compare lines from new
 * data, each as a LineComparable. It wraps each side in a TextBlock that remembers the absolute
 * line where it starts. A TextBlock exposes the words of all its lines as one sequence through a
 * LinealWords. BuildSubTextBlock cuts a line range into a SubTextBlock that indexes into that same
 * shared sequence.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.Client.Common;

namespace Codice.CM.Client.Differences
{
    public class TextBlockGroup
    {
        public TextBlockGroup(DifferencesBlock diffBlock, ComparisonMethodTypes type)
        {
            mComparisionMethodType = type;

            List<LineComparable> baseLines = new List<LineComparable>();
            List<LineComparable> compareLines = new List<LineComparable>();

            foreach (ItemDiff itemDiff in diffBlock.Differences)
            {
                if (itemDiff.OldData != null)
                    baseLines.Add(GetLineFromDiffValue(itemDiff.OldData));

                if (itemDiff.NewData != null)
                    compareLines.Add(GetLineFromDiffValue(itemDiff.NewData));
            }

            mBaseData = new TextBlock(baseLines.ToArray(), diffBlock.InitialBasePosition);
            mCompareData = new TextBlock(compareLines.ToArray(), diffBlock.InitialComparePosition);
        }

        /// <summary>
        /// Uses a word list already cached on the diff line and clears it from the line, so each
        /// cached list is handed out once. Otherwise it builds a word-mode LineComparable from the
        /// line's content. A value that is not an IDiffLine gives null.
        /// </summary>
        LineComparable GetLineFromDiffValue(object diffValue)
        {
            IDiffLine diffLine = diffValue as IDiffLine;

            if (diffLine == null)
                return null;

            LineComparable preCalculatedWords = diffLine.GetPrecalculatedWords();
            
            if (preCalculatedWords != null)
            {
                diffLine.CleanPrecalculatedWords();
                return preCalculatedWords;
            }

            return new LineComparable(diffLine.Content,
                mComparisionMethodType, false/*bByChars*/);
        }

        public TextBlock BaseTextBlock
        {
            get { return mBaseData; }
        }

        public TextBlock CompareTextBlock
        {
            get { return mCompareData; }
        }

        ComparisonMethodTypes mComparisionMethodType;
        TextBlock mBaseData;
        TextBlock mCompareData;
    }

    public class TextBlock : IDiffComparable
    {
        public TextBlock(LineComparable[] linesByWord, int startLine)
        {
            mLines = linesByWord;
            mAbsoluteStartLine = startLine;

            mLinealWords = new LinealWords(linesByWord);
        }

        /// <summary>
        /// Maps a line range to a word range. The start is the word count of all lines before
        /// startIndex, and the length is the word count of the requested lines. With lines of 3, 2
        /// and 4 words, (1, 2) gives start 3 and count 6. A negative start, a count of zero or
        /// less, or a range past the last line returns null.
        /// </summary>
        public SubTextBlock BuildSubTextBlock(int startIndex, int count)
        {
            if (startIndex < 0 || count <= 0)
                return null;

            if (startIndex + count > mLines.Length)
                return null;

            int startWordIndex = CalculateNumElements(mLines, 0, startIndex);
            int wordsCount = CalculateNumElements(mLines, startIndex, count);

            return new SubTextBlock(mLinealWords, startWordIndex, wordsCount);
        }

        /// <summary>
        /// Computed once and cached, with -1 meaning not yet computed.
        /// </summary>
        public int NumElements
        {
            get
            {
                if (mNumElements == -1)
                    mNumElements = CalculateNumElements(mLines, 0, mLines.Length);

                return mNumElements;
            }
        }

        public object GetElement(int index)
        {
            return mLinealWords.GetWord(index);
        }

        /// <summary>
        /// Counts must match first; then element pairs are compared with != on object, which
        /// compares references rather than word contents.
        /// </summary>
        public bool Equals(IDiffComparable block)
        {
            if (NumElements != block.NumElements)
                return false;

            for (int i = 0; i < NumElements; i++)
            {
                if (GetElement(i) != block.GetElement(i))
                    return false;
            }

            return true;
        }

        public override string ToString ()
        {
            StringBuilder allLines = new StringBuilder();

            foreach (LineComparable line in mLines)
            {
                allLines.Append(line.ToString());
                allLines.Append(Environment.NewLine);
            }

            return allLines.ToString();
        }

        public int AbsoluteStartLine
        {
            get { return mAbsoluteStartLine; }
        }

        /// <summary>
        /// Returns the inclusive last line: start 10 with 3 lines gives 12, and an empty block
        /// gives one less than its start.
        /// </summary>
        public int AbsoluteEndLine
        {
            get { return mAbsoluteStartLine + mLines.Length - 1; }
        }

        public int NumLines
        {
            get { return mLines.Length; }
        }

        static int CalculateNumElements(LineComparable[] lines, int startIndex, int count)
        {
            int numElements = 0;
            for (int i = startIndex; i < startIndex + count; i++)
                numElements += lines[i].NumElements;

            return numElements;
        }

        readonly LineComparable[] mLines;
        readonly int mAbsoluteStartLine;

        readonly LinealWords mLinealWords;

        int mNumElements = -1;
    }

    public class SubTextBlock : IDiffComparable
    {
        internal SubTextBlock(
            LinealWords linealWords,
            int startIndex,
            int count)
        {
            mLinealWords = linealWords;
            mStartIndex = startIndex;
            mNumElements = count;
        }

        public int NumElements
        {
            get { return mNumElements; }
        }

        /// <summary>
        /// The index is relative to this block's start within the shared word sequence.
        /// </summary>
        public object GetElement(int index)
        {
            if (index > mNumElements)
                throw new ArgumentOutOfRangeException("index");

            return mLinealWords.GetWord(index + mStartIndex);
        }

        /// <summary>
        /// Follows the same rule as TextBlock.Equals: equal counts, then reference comparison of
        /// each element pair.
        /// </summary>
        public bool Equals(IDiffComparable block)
        {
            if (block.NumElements != NumElements)
                return false;

            for (int i = 0; i < NumElements; i++)
            {
                if (GetElement(i) != block.GetElement(i))
                    return false;
            }

            return true;
        }

        readonly LinealWords mLinealWords;

        readonly int mStartIndex;
        readonly int mNumElements = -1;
    }

    /// <summary>
    /// Concatenates the words of all lines in line order into one list, so word indexes run across
    /// line boundaries.
    /// </summary>
    internal class LinealWords
    {
        internal LinealWords(LineComparable[] lines)
        {
            mLines = lines;
        }

        /// <summary>
        /// The list is built on the first call and reused afterwards, so it reflects the lines'
        /// words as they were at that moment.
        /// </summary>
        internal object GetWord(int index)
        {
            if (mLinealWords == null)
                mLinealWords = CalculateLinealWords(mLines);

            return mLinealWords[index];
        }

        static List<Word> CalculateLinealWords(LineComparable[] lines)
        {
            List<Word> result = new List<Word>();

            foreach (LineComparable line in lines)
            {
                for (int i = 0; i < line.NumElements; i++)
                    result.Add((Word)line.GetElement(i));
            }

            return result;
        }

        readonly LineComparable[] mLines;

        List<Word> mLinealWords;
    }
}
