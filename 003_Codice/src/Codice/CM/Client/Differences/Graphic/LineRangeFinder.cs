/*
 * Splits text into LineRange entries, one per line. Each entry holds the line's start offset, the
 * offset where its terminator begins and the offset just past the terminator. Lines end at \r\n, a
 * lone \r or a lone \n. The other helpers work on such a list in text order to find which lines a
 * selection touches and which line holds an offset.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Holds offsets into the text. EndOffset is where the terminator starts, or the text length
    /// for the last line, and EndOffsetIncludingLineTerminator is just past the terminator.
    /// </summary>
    public class LineRange
    {
        public int StartOffset {
            get { return mStartOffset; }
        }

        public int EndOffset {
            get { return mEndOffset; }
        }

        public int EndOffsetIncludingLineTerminator {
            get { return mEndOffsetIncludingLineTerminator; }
        }

        public LineRange(
            int startOffset,
            int endOffset,
            int endOffsetIncludingLineTerminator)
        {
            mStartOffset = startOffset;
            mEndOffset = endOffset;
            mEndOffsetIncludingLineTerminator = endOffsetIncludingLineTerminator;
        }

        /// <summary>
        /// The test is inclusive at both ends, so the terminator's first character counts as inside
        /// the line. For a \r\n line, the offset of the \n lies in no range.
        /// </summary>
        public bool Contains(int position)
        {
            return mStartOffset <= position && mEndOffset >= position;
        }

        int mStartOffset;
        int mEndOffset;
        int mEndOffsetIncludingLineTerminator;
    }

    public static class LineRangeFinder
    {
        const string EOL_RN = "\r\n";
        const char EOL_R = '\r';
        const char EOL_N = '\n';

        public static List<LineRange> GetLineRanges(string text)
        {
            List<LineRange> linesRanges = new List<LineRange>();

            // Null gives no ranges, while an empty string still gives one empty range (0, 0, 0).
            if (text == null)
                return linesRanges;

            int startTicks = Environment.TickCount;

            int linesRangeStart = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];

                if (ch == EOL_N)
                {
                    linesRanges.Add(new LineRange(linesRangeStart, i, i + 1));
                    linesRangeStart = i + 1;
                    continue;
                }

                if (ch != EOL_R)
                    continue;

                // A \r\n pair closes a single line, and the loop steps past its \n.
                if (i + 1 < text.Length && text[i + 1] == EOL_N)
                {
                    linesRanges.Add(new LineRange(linesRangeStart, i, i + 2));
                    linesRangeStart = i + 2;
                    i++;
                    continue;
                }

                linesRanges.Add(new LineRange(linesRangeStart, i, i + 1));
                linesRangeStart = i + 1;
            }

            mLog.DebugFormat("LineRangeFinder.GetLineRanges: {0} ms",
                Environment.TickCount - startTicks);

            // The text after the last terminator always becomes a final range, even when it is
            // empty. "ab\r\ncd" yields (0,2,4) and (4,6,6), and "ab\n" yields (0,2,3) and (3,3,3).
            linesRanges.Add(new LineRange(linesRangeStart, text.Length, text.Length));

            return linesRanges;
        }

        public static bool IsLineTerminator(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            // Returns true for any non-empty text whose first character is \r or \n.
            return text == EOL_RN || text[0] == EOL_R || text[0] == EOL_N;
        }

        public static List<int> GetLinesInSelection(
            List<LineRange> lineRanges,
            LineRange selection)
        {
            List<int> linesInSelection = new List<int>();

            // Expects the ranges in text order. The scan stops after the first line that starts
            // past the selection's end including its terminator, though that line has already been
            // tested.
            for (int i = 0; i < lineRanges.Count; i++)
            {
                if (LineRangeContainsSelection(lineRanges[i], selection))
                    linesInSelection.Add(i);

                if (lineRanges[i].StartOffset > selection.EndOffsetIncludingLineTerminator)
                    return linesInSelection;
            }

            return linesInSelection;
        }

        /// <summary>
        /// Linear search that returns the index of the first range containing the offset, or -1 for
        /// a null list or no match.
        /// </summary>
        public static int GetLineNumber(List<LineRange> ranges, int offset)
        {
            if (ranges == null)
                return -1;

            for (int i = 0; i < ranges.Count; i++)
            {
                if (ranges[i].Contains(offset))
                    return i;
            }

            return -1;
        }

        static bool LineRangeContainsSelection(
           LineRange lineRange,
           LineRange selection)
        {
            if (lineRange.Contains(selection.StartOffset))
                return true;

            if (lineRange.Contains(selection.EndOffset))
                return true;

            // Otherwise a line counts only when it lies strictly inside the selection.
            return
                lineRange.StartOffset > selection.StartOffset &&
                lineRange.EndOffset < selection.EndOffset;
        }

        static readonly ILog mLog = LogManager.GetLogger("Mergetool");
    }
}
