/*
 * Records column ranges to highlight within changed lines, stored in per-side dictionaries keyed
 * by 0-based line number. A line present on only one side is highlighted from its first column to
 * its last non-white-space column. A replaced line is highlighted run by run from the word items
 * of its inner diff. Before storing, columns are shifted by the white-space count the file reports
 * as trimmed for that line.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public static class RegionsInsideLineCalculator
    {
        public static void CalculateRegionsInsideLine(
            Dictionary<int, List<ColorInsideLineTextRegion>> insideLineRegions,
            IDiffComparable file,
            ArgbColor color,
            int line,
            IDiffLine diffLine)
        {
            // This is the last column index before trailing white space. A line of only white
            // space gives -1 and adds nothing, while "ab  " gives 1, so columns 0 to 1.
            int lineLengthWithoutTrailingWhiteSpaces = diffLine.Content.TrimEnd().Length - 1;
            if (lineLengthWithoutTrailingWhiteSpaces < 0)
                return;

            AddColorInsideLineRegion(
                insideLineRegions,
                file,
                color,
                line,
                0,
                lineLengthWithoutTrailingWhiteSpaces);
        }

        public static void CalculateRegionsInsideLine(
            DiffInsideLineRegions insideLineRegions,
            IDiffComparable leftFile,
            IDiffComparable rightFile,
            ArgbColor leftColor,
            ArgbColor rightColor,
            DiffCollection differencesInsideDiff,
            int leftLine,
            int rightLine)
        {
            // Null or empty inner differences add no regions.
            if (differencesInsideDiff == null || differencesInsideDiff.Count == 0)
                return;

            // -2 marks that no run is open. -1 would not work, because -1 + 1 equals 0 and would
            // join a word starting at column 0 to a run that does not exist.
            int leftInitialPos = -2;
            int leftLastPos = -2;
            int rightInitialPos = -2;
            int rightLastPos = -2;
            foreach (ItemDiff diff in differencesInsideDiff)
            {
                if (diff.DiffType != DifferenceType.Added)
                {
                    Word oldWord = diff.OldData as Word;
                    // Words that are line terminators are not highlighted, and this continue also
                    // skips the new side of the same item.
                    if (LineRangeFinder.IsLineTerminator(oldWord.WordContent))
                    {
                        continue;
                    }

                    // A word that does not start right after the previous one closes the open run
                    // and starts a new one. Words at 0..2 and 3..5 join into the run 0..5, and a
                    // following word at 7..9 then stores 0..5.
                    if ((oldWord.InitialPosition != (leftLastPos + 1)))
                    {
                        if (leftLastPos != -2)
                        {
                            AddColorInsideLineRegion(
                                insideLineRegions.Left,
                                leftFile,
                                leftColor,
                                leftLine,
                                leftInitialPos,
                                leftLastPos);
                        }

                        leftInitialPos = oldWord.InitialPosition;
                    }
                    leftLastPos = oldWord.EndPosition;
                }
                if (diff.DiffType != DifferenceType.Removed)
                {
                    Word newWord = diff.NewData as Word;
                    if (LineRangeFinder.IsLineTerminator(newWord.WordContent))
                    {
                        continue;
                    }

                    if (newWord.InitialPosition != rightLastPos + 1)
                    {
                        if (rightLastPos != -2)
                        {
                            AddColorInsideLineRegion(
                                insideLineRegions.Right,
                                rightFile,
                                rightColor,
                                rightLine,
                                rightInitialPos,
                                rightLastPos);
                        }

                        rightInitialPos = newWord.InitialPosition;
                    }
                    rightLastPos = newWord.EndPosition;
                }
            }

            // Stores the runs still open after the last item.
            if (leftInitialPos != -2)
            {
                AddColorInsideLineRegion(
                    insideLineRegions.Left,
                    leftFile,
                    leftColor,
                    leftLine,
                    leftInitialPos,
                    leftLastPos);
            }

            if (rightInitialPos != -2)
            {
                AddColorInsideLineRegion(
                    insideLineRegions.Right,
                    rightFile,
                    rightColor,
                    rightLine,
                    rightInitialPos,
                    rightLastPos);
            }
        }

        static void AddColorInsideLineRegion(
            Dictionary<int, List<ColorInsideLineTextRegion>> regions,
            IDiffComparable file,
            ArgbColor color,
            int line,
            int initialPosition,
            int endPosition)
        {
            // Stored columns are offset by the white space trimmed from the line, so a run 0..1
            // with 4 trimmed is stored as 4..5.
            int trimmedWhiteSpaces = GetTrimmedWhiteSpacesCount(file, line);

            ColorInsideLineTextRegion region = new ColorInsideLineTextRegion(
                color,
                initialPosition + trimmedWhiteSpaces,
                endPosition + trimmedWhiteSpaces);

            List<ColorInsideLineTextRegion> insideLineRegions;
            // Regions for the same line accumulate in one list, created the first time the line is
            // seen.
            if (regions.TryGetValue(line, out insideLineRegions))
            {
                insideLineRegions.Add(region);
            }
            else
            {
                insideLineRegions = new List<ColorInsideLineTextRegion>();
                insideLineRegions.Add(region);
                regions.Add(line, insideLineRegions);
            }
        }

        static int GetTrimmedWhiteSpacesCount(
            IDiffComparable file,
            int line)
        {
            // Only DiffComparableContent and TextFile are handled; any other IDiffComparable makes
            // the cast throw InvalidCastException.
            if (file is DiffComparableContent)
                return ((DiffComparableContent)file).GetTrimmedWhiteSpacesCount(line);
            else
                return ((TextFile)file).GetTrimmedWhiteSpacesCount(line);
        }
    }
}
