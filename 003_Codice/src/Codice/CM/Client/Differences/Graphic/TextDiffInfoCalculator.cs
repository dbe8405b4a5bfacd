/*
 * Runs the text diff for two comparables, groups its items into blocks and turns the blocks into
 * drawing data: per-side line mappings, colored block regions and inside-line highlights. The two
 * mapping lists grow in step, one entry per virtual line each, holding a 1-based real line number
 * or 0 where that side has no line. Both lists therefore end with the same length. Block regions
 * are expressed in real line counts with an exclusive end. The first two methods wrap FileDiff
 * calls and log how long each took.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.CM.Client.Differences.Graphic
{
    public static class TextDiffInfoCalculator
    {
        public static DiffCollection CalculateDifferences(
            IDiffComparable left,
            IDiffComparable right,
            ComparisonMethodTypes comparisonMethod)
        {
            int iInitialTime = Environment.TickCount;

            DiffCollection result = FileDiff.CalculateTextDifferences(
                left,
                right,
                comparisonMethod);

            mLog.InfoFormat("FileDiff.CalculateTextDifferences: {0} ms ",
                (Environment.TickCount - iInitialTime));

            return result;
        }

        public static List<DifferencesBlock> GenerateDifferencesBlock(
            DiffCollection differences)
        {
            // Null differences give an empty block list, which GenerateDrawingInfo then treats
            // like a file with no blocks.
            if (differences == null)
                return new List<DifferencesBlock>();

            int iInitialTime = Environment.TickCount;

            List<DifferencesBlock> blockDifferences;
            blockDifferences = FileDiff.GenerateDifferencesBlock(differences);

            mLog.InfoFormat("FileDiff.GenerateDifferencesBlock: {0} ms ",
                (Environment.TickCount - iInitialTime));

            return blockDifferences;
        }

        public static DiffDrawingInfo GenerateDrawingInfo(
            List<DifferencesBlock> differencesBlocks,
            IDiffComparable leftFile,
            IDiffComparable rightFile,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            VirtualLinesMapping mapping = new VirtualLinesMapping();
            DiffRegions regions = new DiffRegions();
            DiffInsideLineRegions insideLineRegions = new DiffInsideLineRegions();
            ArgbColor leftColor = ColorConfiguration.Value.GetDiffColor(leftTextBoxColor);
            ArgbColor leftInsideColor = ColorConfiguration.Value.GetInsideDiffColor(leftColor);
            ArgbColor rightColor = ColorConfiguration.Value.GetDiffColor(rightTextBoxColor);
            ArgbColor rightInsideColor = ColorConfiguration.Value.GetInsideDiffColor(rightColor);

            // leftStartLine and rightStartLine count the real lines mapped so far on each side,
            // and the current-line values advance inside a block.
            int leftStartLine = 0;
            int rightStartLine = 0;
            int leftCurrentLine = 0;
            int rightCurrentLine = 0;
            int leftDesignLineIndex = 0;

            if (differencesBlocks != null)
            {
                foreach (DifferencesBlock diffBlock in differencesBlocks)
                {
                    // This is the number of common lines before the block, taken from its 1-based
                    // base position. A block at base position 6 after 2 mapped lines gives 3
                    // common lines, or 4 when the block begins with an added line.
                    leftDesignLineIndex = diffBlock.InitialBasePosition - 1 - leftStartLine;
                    if (diffBlock.Differences[0].DiffType.Equals(DifferenceType.Added))
                    {
                        leftDesignLineIndex++;
                    }

                    // The same number of common lines is added to both sides, which keeps the two
                    // mappings aligned.
                    leftStartLine = MappingUtils.AddLinesToMapping(
                        mapping.Left, leftStartLine, leftDesignLineIndex);
                    rightStartLine = MappingUtils.AddLinesToMapping(
                        mapping.Right, rightStartLine, leftDesignLineIndex);

                    leftCurrentLine = leftStartLine;
                    rightCurrentLine = rightStartLine;

                    foreach (ItemDiff itemDiff in diffBlock.Differences)
                    {
                        switch (itemDiff.DiffType)
                        {
                            // An added line gets a real right line and a 0 padding entry on the
                            // left, and its whole non-blank content is highlighted.
                            // ComparePosition and BasePosition are 1-based, hence the - 1 for the
                            // 0-based highlight key.
                            case DifferenceType.Added:
                                mapping.Right.Add(++rightCurrentLine);
                                mapping.Left.Add(0);
                                RegionsInsideLineCalculator.CalculateRegionsInsideLine(
                                    insideLineRegions.Right,
                                    rightFile,
                                    rightInsideColor,
                                    itemDiff.ComparePosition - 1,
                                    (IDiffLine)itemDiff.NewData);
                                break;

                            // A replaced line takes one real line on each side, and only its
                            // changed word runs are highlighted.
                            case DifferenceType.Replaced:
                                mapping.Left.Add(++leftCurrentLine);
                                mapping.Right.Add(++rightCurrentLine);
                                RegionsInsideLineCalculator.CalculateRegionsInsideLine(
                                    insideLineRegions,
                                    leftFile,
                                    rightFile,
                                    leftInsideColor,
                                    rightInsideColor,
                                    itemDiff.DifferencesInsideDiff,
                                    itemDiff.BasePosition - 1,
                                    itemDiff.ComparePosition - 1);
                                break;

                            case DifferenceType.Removed:
                                mapping.Left.Add(++leftCurrentLine);
                                mapping.Right.Add(0);
                                RegionsInsideLineCalculator.CalculateRegionsInsideLine(
                                    insideLineRegions.Left,
                                    leftFile,
                                    leftInsideColor,
                                    itemDiff.BasePosition - 1,
                                    (IDiffLine)itemDiff.OldData);
                                break;
                        }
                    }
                    // Each region runs from the line count before the block to the count after it.
                    // A side that gained no lines in the block gets an empty region, such as the
                    // left side of an add-only block.
                    regions.Left.Add(new ColorTextRegion(
                        leftStartLine,
                        leftCurrentLine,
                        leftColor));
                    regions.Right.Add(new ColorTextRegion(
                        rightStartLine,
                        rightCurrentLine,
                        rightColor));

                    leftStartLine = leftCurrentLine;
                    rightStartLine = rightCurrentLine;
                }

                // After the last block, the remaining common lines (the left line count minus the
                // lines already mapped) are added to both sides.
                leftDesignLineIndex = leftFile.NumElements - leftStartLine;
                MappingUtils.AddLinesToMapping(mapping.Left, leftStartLine, leftDesignLineIndex);
                MappingUtils.AddLinesToMapping(mapping.Right, rightStartLine, leftDesignLineIndex);
            }
            else
            {
                // With no block list at all, each side maps its own lines and the shorter side is
                // padded with 0 entries; a negative padding count adds nothing. For example, 3
                // left and 5 right lines give left [1,2,3,0,0] and right [1,2,3,4,5].
                MappingUtils.AddLinesToMapping(mapping.Left, 0, leftFile.NumElements);
                MappingUtils.AddVirtualLinesToMapping(
                    mapping.Left, rightFile.NumElements - leftFile.NumElements);
                MappingUtils.AddLinesToMapping(mapping.Right, 0, rightFile.NumElements);
                MappingUtils.AddVirtualLinesToMapping(
                    mapping.Right, leftFile.NumElements - rightFile.NumElements);
            }

            return new DiffDrawingInfo(mapping, regions, insideLineRegions);
        }

        static readonly ILog mLog = LogManager.GetLogger("Mergetool");
    }
}
