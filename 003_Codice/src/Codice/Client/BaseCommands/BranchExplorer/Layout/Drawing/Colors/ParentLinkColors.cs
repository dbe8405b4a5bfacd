/*
 * Picks the color of a parent link in the branch explorer from the drawing style, endpoint
 * visibility and background.
 */
namespace Codice.Client.BaseCommands.BranchExplorer.Layout.Drawing.Colors
{
    public static class ParentLinkColors
    {
        public static ArgbColor GetColor(bool hasDarkBackground)
        {
            return BrExDrawColors.GetColor(
                BrExDrawColors.Name.MainColor, hasDarkBackground);
        }

        /// <summary>
        /// Checks in order: edition style, relayout style, then a hidden source or destination.
        /// Only a normal link with both ends visible gets the main color, which is also what the
        /// style-less overload returns.
        /// </summary>
        public static ArgbColor GetColor(
            DrawingStyle style,
            bool sourceAndDestinationVisible,
            bool hasDarkBackground)
        {
            if (style == DrawingStyle.Edition)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.EditionC2, hasDarkBackground);

            if (style == DrawingStyle.Relayout)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.RelayoutParentLinkDisabled, hasDarkBackground);

            if (!sourceAndDestinationVisible)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.ParentLinkDisabled, hasDarkBackground);
            return BrExDrawColors.GetColor(BrExDrawColors.Name.MainColor, hasDarkBackground);
        }
    }
}
