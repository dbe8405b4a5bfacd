/*
 * Turns the colored line regions of both sides of a diff into summary draws, each a top line, a
 * bottom line and a color. All draws go into one list, with every left draw before every right
 * draw. Each side's region lines are translated through a VirtualMappingIndex built from that
 * side's mapping list.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Covers TopLine up to BottomLine, where BottomLine is one past the last translated line.
    /// </summary>
    public class DiffSummaryDraw
    {
        public int TopLine;
        public int BottomLine;
        public ArgbColor Color;

        public DiffSummaryDraw(int top, int bottom, ArgbColor color)
        {
            TopLine = top;
            BottomLine = bottom;
            Color = color;
        }
    }

    public static class DiffSummaryDrawBuilder
    {
        public static List<DiffSummaryDraw> BuildSummaryDraws(
            List<ColorTextRegion> leftRegions,
            List<int> leftMapping,
            List<ColorTextRegion> rightRegions,
            List<int> rightMapping)
        {
            List<DiffSummaryDraw> summaryDraws = new List<DiffSummaryDraw>();

            summaryDraws.AddRange(BuildForDiffRegions(
                leftRegions, new VirtualMappingIndex(leftMapping)));
            summaryDraws.AddRange(BuildForDiffRegions(
                rightRegions, new VirtualMappingIndex(rightMapping)));

            return summaryDraws;
        }

        static List<DiffSummaryDraw> BuildForDiffRegions(
            List<ColorTextRegion> regions,
            VirtualMappingIndex index)
        {
            List<DiffSummaryDraw> summaryDraws = new List<DiffSummaryDraw>();

            foreach (ColorTextRegion region in regions)
            {
                // A region whose start equals its end covers no lines and produces no draw, for
                // example the left side of a block that only adds lines.
                if (region.InitialLine == region.EndLine)
                    continue;

                int top = index.GetLineIndex(region.InitialLine);
                int bottom = index.GetLineIndex(region.EndLine - 1) + 1;

                DiffSummaryDraw summaryDraw = new DiffSummaryDraw(
                    top, bottom, region.Color);
                // A draw with a negative bound is dropped instead of added.
                if (summaryDraw.TopLine < 0 || summaryDraw.BottomLine < 0)
                    continue;

                summaryDraws.Add(summaryDraw);
            }
            return summaryDraws;
        }
    }
}
