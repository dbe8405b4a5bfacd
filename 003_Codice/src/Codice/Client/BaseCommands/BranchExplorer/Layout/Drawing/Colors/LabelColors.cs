/*
 * Chooses a label's color by precedence: drawing style, selection, focused highlight, highlight, a
 * custom label color, then the default label color. The first matching case wins and later flags
 * are ignored.
 */
namespace Codice.Client.BaseCommands.BranchExplorer.Layout.Drawing.Colors
{
    public static class LabelColors
    {
        public static ArgbColor GetColor(
            DrawingStyle style,
            bool isSelected,
            bool isFocusedHighlight,
            bool isHighlighted,
            bool hasDarkBackground,
            ArgbColor labelColor)
        {
            if (style == DrawingStyle.Edition)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.EditionC2, hasDarkBackground);

            if (style == DrawingStyle.Relayout)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.Gainsboro, hasDarkBackground);

            // Labels have a single selected color, with no multiple-selection variant as branches
            // and changesets have.
            if (isSelected)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.LabelSelected, hasDarkBackground);

            if (isFocusedHighlight)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.FocusedAndHighlighted, hasDarkBackground);

            if (isHighlighted)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.Highlighted, hasDarkBackground);

            if (labelColor != null)
                return labelColor;

            return BrExDrawColors.GetColor(BrExDrawColors.Name.Label, hasDarkBackground);
        }
    }
}
