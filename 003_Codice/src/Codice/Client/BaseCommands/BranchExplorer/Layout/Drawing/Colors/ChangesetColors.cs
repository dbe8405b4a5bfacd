/*
 * Picks the color of a changeset node. The full GetColor applies a fixed precedence: drawing
 * style, selection, focus, highlight, an explicit fill color, then the merge-contributor role,
 * then the configured color mode, and finally the main color. The contributor checks are shared
 * with GetContributorColor. The three contributor colors are built on first use and cached in
 * static fields for all later calls.
 */
namespace Codice.Client.BaseCommands.BranchExplorer.Layout.Drawing.Colors
{
    public static class ChangesetColors
    {
        public static ArgbColor GetColor(
            DrawingStyle style,
            bool isSelected,
            bool isSingleSelected,
            bool isFocusedHighlight,
            bool isHighlighted,
            ContributorRole contributor,
            ChangesetColorMode csColorMode,
            ArgbColor csColor,
            ArgbColor csUserColor,
            ArgbColor csFillColor,
            bool hasDarkBackground)
        {
            // Both non-normal styles draw every changeset in plain Gainsboro, ignoring all other
            // arguments.
            if (style == DrawingStyle.Edition || style == DrawingStyle.Relayout)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.Gainsboro, hasDarkBackground);

            if (isSelected)
            {
                if (!isSingleSelected)
                    return BrExDrawColors.GetColor(BrExDrawColors.Name.MultipleSelectedObjects, hasDarkBackground);

                return BrExDrawColors.GetColor(BrExDrawColors.Name.SingleSelectedObject, hasDarkBackground);
            }

            // Focused highlight is tested before plain highlight, so when both flags are set the
            // focused color wins.
            if (isFocusedHighlight)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.FocusedAndHighlighted, hasDarkBackground);

            if (isHighlighted)
                return BrExDrawColors.GetColor(BrExDrawColors.Name.Highlighted, hasDarkBackground);

            // A non-null fill color overrides both the contributor role and the color mode.
            if (csFillColor != null)
                return csFillColor;

            return GetColor(contributor, csColorMode, csColor, csUserColor, hasDarkBackground);
        }

        public static ArgbColor GetContributorColor(
            ContributorRole contributor,
            bool hasDarkBackground)
        {
            // ContributorRole is tested as bit flags in the order Base, Source, Destination, so a
            // combined role takes the first match. For example, Base|Source yields the base color
            // (200,255,255,148).
            if ((contributor & ContributorRole.Base) == ContributorRole.Base)
                return GetBaseContributorCaptionColor();

            if ((contributor & ContributorRole.Source) == ContributorRole.Source)
                return GetSrcContributorCaptionColor();

            if ((contributor & ContributorRole.Destination) == ContributorRole.Destination)
                return GetDstContributorCaptionColor();

            return BrExDrawColors.GetColor(BrExDrawColors.Name.MainColor, hasDarkBackground);
        }

        /// <summary>
        /// Unlike GetContributorColor, a changeset with no contributor role is colored by
        /// csColorMode. If the color chosen by the mode is null, it falls back to the main color.
        /// </summary>
        public static ArgbColor GetColor(
            ContributorRole contributor,
            ChangesetColorMode csColorMode,
            ArgbColor csColor,
            ArgbColor csUserColor,
            bool hasDarkBackground)
        {
            if ((contributor & ContributorRole.Base) == ContributorRole.Base)
                return GetBaseContributorCaptionColor();

            if ((contributor & ContributorRole.Source) == ContributorRole.Source)
                return GetSrcContributorCaptionColor();

            if ((contributor & ContributorRole.Destination) == ContributorRole.Destination)
                return GetDstContributorCaptionColor();

            ArgbColor result = GetChangesetColor(csColorMode, csColor, csUserColor, hasDarkBackground);
            if (result != null)
                return result;

            return BrExDrawColors.GetColor(BrExDrawColors.Name.MainColor, hasDarkBackground);
        }

        static ArgbColor GetChangesetColor(
            ChangesetColorMode csColorMode,
            ArgbColor csColor,
            ArgbColor csUserColor,
            bool hasDarkBackground)
        {
            // ByReplicationSource and ByUser return the caller's color as is, which can be null;
            // GetColor handles that case. Any other mode gives the main color.
            switch (csColorMode)
            {
                case ChangesetColorMode.ByReplicationSource:
                    return csColor;
                case ChangesetColorMode.ByUser:
                    return csUserColor;
                default:
                    return BrExDrawColors.GetColor(BrExDrawColors.Name.MainColor, hasDarkBackground);
            }
        }

        /// <summary>
        /// Created once with alpha 200 and reused on every later call. The source and destination
        /// getters follow the same pattern.
        /// </summary>
        static ArgbColor GetBaseContributorCaptionColor()
        {
            if (mBaseContributorCaptionColor == null)
                mBaseContributorCaptionColor =
                    new ArgbColor(
                        CONTRIBUTOR_CAPTION_ALPHA,
                        CONTRIBUTOR_BASE_CAPTION_RED,
                        CONTRIBUTOR_BASE_CAPTION_GREEN,
                        CONTRIBUTOR_BASE_CAPTION_BLUE);
            return mBaseContributorCaptionColor;
        }

        static ArgbColor GetSrcContributorCaptionColor()
        {
            if (mSrcContributorCaptionColor == null)
                mSrcContributorCaptionColor =
                    new ArgbColor(
                        CONTRIBUTOR_CAPTION_ALPHA,
                        CONTRIBUTOR_SRC_CAPTION_RED,
                        CONTRIBUTOR_SRC_CAPTION_GREEN,
                        CONTRIBUTOR_SRC_CAPTION_BLUE);
            return mSrcContributorCaptionColor;
        }

        static ArgbColor GetDstContributorCaptionColor()
        {
            if (mDstContributorCaptionColor == null)
                mDstContributorCaptionColor =
                    new ArgbColor(
                        CONTRIBUTOR_CAPTION_ALPHA,
                        CONTRIBUTOR_DST_CAPTION_RED,
                        CONTRIBUTOR_DST_CAPTION_GREEN,
                        CONTRIBUTOR_DST_CAPTION_BLUE);
            return mDstContributorCaptionColor;
        }

        /// <summary>
        /// Lazily filled caches that stay null until the matching getter runs.
        /// </summary>
        static ArgbColor mBaseContributorCaptionColor;
        static ArgbColor mSrcContributorCaptionColor;
        static ArgbColor mDstContributorCaptionColor;

        /// <summary>
        /// All three contributor colors share alpha 200; only their RGB differs.
        /// </summary>
        const int CONTRIBUTOR_CAPTION_ALPHA = 200;
        const int CONTRIBUTOR_BASE_CAPTION_RED = 255;
        const int CONTRIBUTOR_BASE_CAPTION_GREEN = 255;
        const int CONTRIBUTOR_BASE_CAPTION_BLUE = 148;

        const int CONTRIBUTOR_SRC_CAPTION_RED = 180;
        const int CONTRIBUTOR_SRC_CAPTION_GREEN = 205;
        const int CONTRIBUTOR_SRC_CAPTION_BLUE = 230;

        const int CONTRIBUTOR_DST_CAPTION_RED = 195;
        const int CONTRIBUTOR_DST_CAPTION_GREEN = 250;
        const int CONTRIBUTOR_DST_CAPTION_BLUE = 145;
    }
}
