/*
 * Holds a text and the offsets of its lines as found by LineRangeFinder, and serves zero-based
 * line lookups as substrings of that text. Each LineRange gives the line start, the end before the
 * terminator and the end after it. UpdateContent replaces text and ranges together, so the two
 * must always describe the same string.
 */
using System.Collections.Generic;

using Codice.Utils;

namespace Codice.CM.Client.Differences.Graphic
{
    public class DiffContent : IDiffContent
    {
        string mRawTextFile;
        List<LineRange> mLineRanges;

        public string TextFile { get { return mRawTextFile; } }
        public  List<LineRange> LineRanges { get { return mLineRanges; } }

        DiffContent(string rawTextFile, List<LineRange> lineRanges)
        {
            mRawTextFile = rawTextFile;
            mLineRanges = lineRanges;
        }

        public static DiffContent Build(string rawTextFile)
        {
            return new DiffContent(rawTextFile, LineRangeFinder.GetLineRanges(rawTextFile));
        }

        /// <summary>
        /// This public overload takes the ranges as given, so the caller must pass ranges computed
        /// for this very text, or substrings will be cut wrong or throw.
        /// </summary>
        public void UpdateContent(string rawTextFile, List<LineRange> lineRanges)
        {
            mRawTextFile = rawTextFile;
            mLineRanges = lineRanges;
        }

        internal void UpdateContent(string rawTextFile)
        {
            UpdateContent(rawTextFile, LineRangeFinder.GetLineRanges(rawTextFile));
        }

        #region IDiffContent

        string IDiffContent.Text {
            get { return mRawTextFile; }
        }

        int IDiffContent.NumLines {
            get { return mLineRanges.Count; }
        }

        string IDiffContent.GetLineText(int line)
        {
            LineRange lineRange = mLineRanges[line];
            return mRawTextFile.Substring(lineRange.StartOffset, lineRange.EndOffset - lineRange.StartOffset);
        }

        string IDiffContent.GetLineTerminator(int line)
        {
            LineRange lineRange = mLineRanges[line];
            return mRawTextFile.Substring(lineRange.EndOffset, lineRange.EndOffsetIncludingLineTerminator - lineRange.EndOffset);
        }

        string IDiffContent.GetLineTextIncludingLineTerminator(int line)
        {
            LineRange lineRange = mLineRanges[line];
            return mRawTextFile.Substring(lineRange.StartOffset, lineRange.EndOffsetIncludingLineTerminator - lineRange.StartOffset);
        }

        string IDiffContent.GetTextRange(int initialLine, int endLine)
        {
            LineRange initialLineRange = mLineRanges[initialLine];
            LineRange endLineRange = mLineRanges[endLine];
            return mRawTextFile.Substring(
                initialLineRange.StartOffset, endLineRange.EndOffsetIncludingLineTerminator - initialLineRange.StartOffset);
        }

        #endregion
    }
}
