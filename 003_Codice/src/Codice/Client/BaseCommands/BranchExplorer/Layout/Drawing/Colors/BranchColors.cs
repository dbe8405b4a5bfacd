/*
 * Chooses the fill and outline colors of a branch from its drawing style and its selection and
 * highlight state. The fill comes from two parallel decisions: GetBaseBackgroundColor picks the
 * RGB and GetBackgroundAlpha picks the alpha. Both follow the same precedence (selected, then
 * focused or highlighted, then custom branch color, then main color) and must be kept in step.
 * Edition and Relayout styles bypass both and return a palette color unchanged.
 */
using System;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout.Drawing.Colors
{
    public static class BranchColors
    {
        public static ArgbColor GetBackgroundColor(
            DrawingStyle style,
            Guid branchId,
            bool isSelected,
            bool isSingleSelected,
            bool isFocusedHighlight,
            bool isHighlighted,
            bool hasDarkBackground,
            ArgbColor branchColor)
        {
            // The style checks come first, so selection and highlight have no effect in these
            // styles. The palette color keeps its own alpha.
            if (style == DrawingStyle.Edition)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.EditionC2, hasDarkBackground);

            if (style == DrawingStyle.Relayout)
            {
                // A branch with a preallocated index in the persistent layout gets the
                // preallocated fill; -1 means it has none.
                bool isPreallocatedBranch = PersistentBranchLayout.Get().GetPreallocatedIndex(branchId) != BRANCH_NOT_FOUND_INDEX;
                BrExDrawColors.Name colorName = isPreallocatedBranch ? BrExDrawColors.Name.PreallocatedBranch : BrExDrawColors.Name.RelayoutBranchBack;
                return BrExDrawColors.GetColor(colorName, hasDarkBackground);
            }

            ArgbColor color = GetBaseBackgroundColor(isSelected, isSingleSelected,
                isFocusedHighlight, isHighlighted, hasDarkBackground, branchColor);
            // This alpha replaces the chosen color's own alpha, so a custom branchColor is always
            // drawn at 160. For example, a single selection gives (0,176,80) at alpha 100, i.e.
            // (100,0,176,80). With no state and no branch color the result is (30,48,131,168).
            int alpha = GetBackgroundAlpha(isSelected, isFocusedHighlight, isHighlighted, branchColor);

            return new ArgbColor(alpha, color.R, color.G, color.B);
        }

        public static ArgbColor GetLineColor(
            DrawingStyle style,
            bool isSelected,
            bool isSingleSelected,
            bool hasDarkBackground)
        {
            if (style == DrawingStyle.Edition)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.EditionC1, hasDarkBackground);

            if (style == DrawingStyle.Relayout)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.RelayoutBranch, hasDarkBackground);

            // The outline ignores the highlight flags and custom branch colors. isSingleSelected
            // matters only when isSelected is true.
            if (isSelected)
            {
                if (!isSingleSelected)
                    return BrExDrawColors.GetColor(BrExDrawColors.Name.MultipleSelectedObjects, hasDarkBackground);

                return BrExDrawColors.GetColor(BrExDrawColors.Name.SingleSelectedObject, hasDarkBackground);
            }

            return BrExDrawColors.GetColor(BrExDrawColors.Name.MainColor, hasDarkBackground);
        }

        static ArgbColor GetBaseBackgroundColor(
            bool isSelected,
            bool isSingleSelected,
            bool isFocusedHighlight,
            bool isHighlighted,
            bool hasDarkBackground,
            ArgbColor branchColor)
        {
            if (isSelected)
            {
                if (!isSingleSelected)
                    return BrExDrawColors.GetColor(BrExDrawColors.Name.MultipleSelectedObjects, hasDarkBackground);

                return BrExDrawColors.GetColor(BrExDrawColors.Name.SingleSelectedObject, hasDarkBackground);
            }

            if (isFocusedHighlight)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.FocusedAndHighlighted, hasDarkBackground);

            if (isHighlighted)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.Highlighted, hasDarkBackground);

            if (branchColor != null)
                return branchColor;

            return BrExDrawColors.GetColor(BrExDrawColors.Name.MainColor, hasDarkBackground);
        }

        static int GetBackgroundAlpha(
            bool isSelected,
            bool isFocusedHighlight,
            bool isHighlighted,
            ArgbColor branchColor)
        {
            if (isSelected)
                return SELECTED_BACKGROUND_ALPHA;

            // Both kinds of highlight are drawn fully opaque at 255, above selection's 100.
            if (isFocusedHighlight || isHighlighted)
                return HIGHLIGHTED_BACKGROUND_ALPHA;

            if (branchColor != null)
                return BRANCH_COLOR_BACKGROUND_ALPHA;

            return BACKGROUND_ALPHA;
        }

        const int BRANCH_NOT_FOUND_INDEX = -1;
        const int BACKGROUND_ALPHA = 30;
        const int BRANCH_COLOR_BACKGROUND_ALPHA = 160;
        const int HIGHLIGHTED_BACKGROUND_ALPHA = 255;
        const int SELECTED_BACKGROUND_ALPHA = 100;
    }
}
