/*
 * Computes highlight regions for a moved item whose old and new paths appear on one line as old
 * path, separator, new path. The two paths are diffed word by word with FileDiff. Every column
 * belonging to the new path is shifted by the old path's length plus the separator's length.
 * CalculateDiffsForMoved returns one base region per path followed by narrower inside-diff regions
 * with inclusive end columns. CalculateContiguousDiffsForMoved sorts those regions and flattens
 * them into non-overlapping runs with exclusive ends, filling the gaps with uncolored regions.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public static class DiffsForMovedCalculator
    {
        public static List<ColorInsideLineTextRegion> CalculateDiffsForMoved(
            string oldPath,
            string newPath,
            string separator)
        {
            // The base and source colors give the old and new side colors, and the inside colors
            // derived from them mark the words that changed.
            ArgbColor leftColor = ColorConfiguration.Value.GetDiffColor(ColorConfiguration.Value.BaseColor);
            ArgbColor rightColor = ColorConfiguration.Value.GetDiffColor(ColorConfiguration.Value.SourceColor);
            ArgbColor leftInsideColor = ColorConfiguration.Value.GetInsideDiffColor(leftColor);
            ArgbColor rightInsideColor = ColorConfiguration.Value.GetInsideDiffColor(rightColor);
            // Each path is wrapped whole as a comparable; the resulting diff items carry Word data
            // whose positions are columns within that path.
            LineComparable lineComparableLeft = new LineComparable(
                oldPath,
                ComparisonMethodTypes.NotIgnore,
                false);
            LineComparable lineComparableRight = new LineComparable(
                newPath,
                ComparisonMethodTypes.NotIgnore,
                false);
            DiffCollection differences = FileDiff.CalculateDifferences(
                lineComparableLeft,
                lineComparableRight);

            List<ColorInsideLineTextRegion> regions = new List<ColorInsideLineTextRegion>();
            // The whole old path gets the side color, from column 0 to its last column (Length -
            // 1, inclusive).
            regions.Add(new ColorInsideLineTextRegion(
                leftColor,
                0,
                oldPath.Length - 1));
            // The new path starts right after the separator. With a 5-character old path and a
            // 4-character separator, new column 0 becomes column 9.
            regions.Add(new ColorInsideLineTextRegion(
                rightColor,
                GetNewDataIndex(0, oldPath, separator),
                GetNewDataIndex(newPath.Length - 1, oldPath, separator)));

            // Without differences, only the two base regions are returned.
            if (differences == null)
                return regions;

            for (int i = 0; i < differences.Count; i++)
            {
                ItemDiff diff = differences[i];
                // Added words exist only in the new path, Removed words only in the old path, and
                // Replaced words are marked on both sides. New-side positions are shifted the same
                // way as the base region.
                if (diff.DiffType == DifferenceType.Added)
                {
                    Word newWord = (Word)diff.NewData;
                    regions.Add(new ColorInsideLineTextRegion(
                        rightInsideColor,
                        GetNewDataIndex(newWord.InitialPosition, oldPath, separator),
                        GetNewDataIndex(newWord.EndPosition, oldPath, separator)));
                }
                if (diff.DiffType == DifferenceType.Replaced)
                {
                    Word oldWord = (Word)diff.OldData;
                    Word newWord = (Word)diff.NewData;
                    regions.Add(new ColorInsideLineTextRegion(
                        leftInsideColor,
                        oldWord.InitialPosition,
                        oldWord.EndPosition));
                    regions.Add(new ColorInsideLineTextRegion(
                        rightInsideColor,
                        GetNewDataIndex(newWord.InitialPosition, oldPath, separator),
                        GetNewDataIndex(newWord.EndPosition, oldPath, separator)));
                }
                if (diff.DiffType == DifferenceType.Removed)
                {
                    Word oldWord = (Word)diff.OldData;
                    regions.Add(new ColorInsideLineTextRegion(
                        leftInsideColor,
                        oldWord.InitialPosition,
                        oldWord.EndPosition));
                }
            }
            return regions;
        }

        /// <summary>
        /// Produces the same regions as CalculateDiffsForMoved, flattened by GetContiguousRegions
        /// into ordered runs that do not overlap.
        /// </summary>
        public static List<ColorInsideLineTextRegion> CalculateContiguousDiffsForMoved(
            string oldPath,
            string newPath,
            string separator)
        {
            List<ColorInsideLineTextRegion> regions = CalculateDiffsForMoved(oldPath, newPath, separator);
            return GetContiguousRegions(regions);
        }

        static List<ColorInsideLineTextRegion> GetContiguousRegions(
            List<ColorInsideLineTextRegion> regions)
        {
            // Sorts by start column. For equal starts the longer region comes first, so an
            // enclosing base region is handled before the regions nested inside it.
            regions.Sort(new Comparison<ColorInsideLineTextRegion>(
                (x, y) => (x.InitialColumn == y.InitialColumn) ?
                    y.EndColumn.CompareTo(x.EndColumn) :
                    x.InitialColumn.CompareTo(y.InitialColumn)));
            List<ColorInsideLineTextRegion> contiguousRegions = new List<ColorInsideLineTextRegion>();
            // count is the exclusive end of the columns covered so far.
            int count = 0;

            // Each region's EndColumn is changed in place, so the regions in the list passed in
            // also end up with exclusive ends.
            foreach (ColorInsideLineTextRegion region in regions)
            {
                // the region that we're managing has an EndColumn, not last index of it, so we need to increment one to make the calcs
                region.EndColumn++;

                // New Region that 'starts' where the last one ended
                if (region.InitialColumn == count)
                {
                    contiguousRegions.Add(region);
                    count = region.EndColumn;
                    continue;
                }

                // Add a region without color if there's a non-marked region between two marked regions
                if (region.InitialColumn > count)
                {
                    contiguousRegions.Add(new ColorInsideLineTextRegion(
                        null,
                        count,
                        region.InitialColumn));

                    contiguousRegions.Add(region);
                    count = region.EndColumn;
                    continue;
                }

                // A region starting inside the covered span is nested in the last output region.
                // If both start at the same column, it replaces that region; otherwise the last
                // region is cut to end where this one starts. Afterwards the rest of the old span,
                // from this region's end to count, is added back in the old color. Example:
                // covered 0..10 in the base color plus a nested 3..5 gives 0..3 base, 3..5 inside
                // and 5..10 base.
                if (region.InitialColumn < count)
                {
                    int regionIndex = contiguousRegions.Count - 1;
                    ArgbColor firstColor = contiguousRegions[regionIndex].Color;
                    if (contiguousRegions[regionIndex].InitialColumn == region.InitialColumn)
                    {
                        contiguousRegions[regionIndex] = region;
                    }
                    else
                    {
                        contiguousRegions[regionIndex].EndColumn = region.InitialColumn;
                        contiguousRegions.Add(region);
                    }
                    // When the nested region ends exactly at count, nothing is left to add back,
                    // and count stays unchanged in either case.
                    if (region.EndColumn == count)
                    {
                        continue;
                    }
                    contiguousRegions.Add(new ColorInsideLineTextRegion(
                        firstColor,
                        region.EndColumn,
                        count));
                }
            }
            return contiguousRegions;
        }

        /// <summary>
        /// Maps a column of the new path to its column in the combined text of old path, separator
        /// and new path.
        /// </summary>
        static int GetNewDataIndex(
            int index,
            string oldPath,
            string separator)
        {
            return oldPath.Length + separator.Length + index;
        }
    }
}
