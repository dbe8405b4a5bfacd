namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Check if a region is visible in text range.
    /// </summary>
    public static class TextRegionChecker
    {
        /// <summary>
        /// Check if the specified TextRegion is visible
        /// </summary>
        public static bool IsRegionVisible(TextRegion textRegion, int visibleLinesCount, int firstVisibleLine, int lastVisibleLine)
        {
            // there is no need to process any further stuff if there are no visible lines
            if (visibleLinesCount == 0)
                return false;

            return IsRegionVisible(textRegion, firstVisibleLine, lastVisibleLine);
        }

        /// <summary>
        /// Check if the specified TextRegion is visible
        /// </summary>
        public static bool IsRegionVisible(TextRegion region, int firstVisibleLine, int lastVisibleLine)
        {
            // A region that starts above the view and ends on or above the first visible line is
            // hidden. Region 2..5 with first visible 5 is hidden, but 2..6 is shown.
            if (region.InitialLine < firstVisibleLine && region.EndLine <= firstVisibleLine)
                return false;

            // A region wholly below the last visible line is hidden. Ending exactly on the last
            // line fails this test, so it stays visible.
            if (region.InitialLine > lastVisibleLine && region.EndLine > lastVisibleLine)
                return false;

            // Any region that overlaps the range, or spans the whole view, ends up here.
            return true;
        }

        /// <summary>
        /// Check if the specified line is visible.
        /// </summary>
        /// <param name="line">Line to check.</param>
        /// <param name="firstVisibleLine">First visible line index.</param>
        /// <param name="lastVisibleLine">Last visible line index.</param>
        /// <returns>True if is visible, otherwise false.</returns>
        public static bool IsLineVisible(int line, int firstVisibleLine, int lastVisibleLine)
        {
            // Both bounds are inclusive: with range 10..20, lines 10 and 20 are visible.
            if (line < firstVisibleLine)
                return false;

            if (line > lastVisibleLine)
                return false;

            return true;
        }

        /// <summary>
        /// Check if any of the regions is visible
        /// </summary>
        /// <remarks>
        /// This is written based on all possible cases. If you change it, please make sure your
        /// changes make sense with all possibility combinations.
        /// </remarks>
        public static bool IsDifferenceRegionVisible(TextRegion leftRegion, TextRegion rightRegion, int leftFirstVisibleLine, int leftLastVisibleLine, int rightFirstVisibleLine, int rightLastVisibleLine)
        {
            // A region starting at line 0 is shown whenever the view is at the top, even when its
            // end test would fail, such as an empty region at the start.
            if (leftRegion.InitialLine == 0 && leftFirstVisibleLine == 0)
                return true;

            if (rightRegion.InitialLine == 0 && rightFirstVisibleLine == 0)
                return true;

            // The next four checks accept a region when either side has its start or end inside
            // that side's inclusive visible range.
            if (leftRegion.InitialLine >= leftFirstVisibleLine && leftRegion.InitialLine <= leftLastVisibleLine)
                return true;

            if (rightRegion.InitialLine >= rightFirstVisibleLine && rightRegion.InitialLine <= rightLastVisibleLine)
                return true;

            if (leftRegion.EndLine >= leftFirstVisibleLine && leftRegion.EndLine <= leftLastVisibleLine)
                return true;

            if (rightRegion.EndLine >= rightFirstVisibleLine && rightRegion.EndLine <= rightLastVisibleLine)
                return true;

            // The left region covers the first visible line from above.
            if (leftRegion.InitialLine <= leftFirstVisibleLine && leftRegion.EndLine >= leftFirstVisibleLine)
                return true;

            // Unlike the left check, this tests the end against the last visible line, so it
            // accepts only a right region that spans the whole right view.
            if (rightRegion.InitialLine <= rightFirstVisibleLine && rightRegion.EndLine >= rightLastVisibleLine)
                return true;

            // The two regions lie on opposite sides of the view, one above and one below, so the
            // connector between them crosses the screen.
            if ((leftRegion.EndLine <= leftFirstVisibleLine && rightRegion.InitialLine >= rightLastVisibleLine) || (leftRegion.InitialLine >= leftLastVisibleLine && rightRegion.EndLine <= rightFirstVisibleLine))
                return true;

            return false;
        }
    }
}
