/*
 * Maps a merge link's MergeType and selection state to a palette role, then resolves it through
 * BrExDrawColors. Regular links use GetColor. Interval links use GetIntervalColor, which has its
 * own roles and no selected variant.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout.Drawing.Colors
{
    public static class MergeLinkColors
    {
        public static ArgbColor GetColor(
            MergeType mergeType,
            bool isSelected,
            bool hasDarkBackground) 
        {
            return BrExDrawColors.GetColor(GetColorName(mergeType, isSelected), hasDarkBackground);
        }

        public static ArgbColor GetIntervalColor(
            MergeType mergeType,
            bool hasDarkBackground)
        {
            return BrExDrawColors.GetColor(GetIntervalColorName(mergeType), hasDarkBackground);
        }

        static BrExDrawColors.Name GetColorName(MergeType mergeType, bool isSelected)
        {
            // Interval cherry-picks count as cherry-picks here, so GetColor never returns the
            // interval roles. For example, an unselected IntervalCherrypick gives CherryPickLink.
            if (IsCherrypick(mergeType))
            {
                return isSelected ?
                    BrExDrawColors.Name.CherryPickLinkSelected :
                    BrExDrawColors.Name.CherryPickLink;
            }

            if (IsSubtractiveMerge(mergeType))
            {
                return isSelected ?
                    BrExDrawColors.Name.SubtractiveLinkSelected :
                    BrExDrawColors.Name.SubtractiveLink;
            }

            // Any type that is neither a cherry-pick nor subtractive is drawn as a normal merge
            // link.
            return isSelected ?
                   BrExDrawColors.Name.MergeLinkSelected :
                   BrExDrawColors.Name.MergeLink;
        }

        static BrExDrawColors.Name GetIntervalColorName(MergeType mergeType)
        {
            // Only the two interval types have interval roles. Every other type, including a plain
            // Cherrypicking, falls back to the ordinary merge link color.
            if (mergeType == MergeType.IntervalCherrypick)
                return BrExDrawColors.Name.IntervalCherryPickLink;

            if (mergeType == MergeType.IntervalCherrypickSubtractive)
                return BrExDrawColors.Name.IntervalSubtractiveLink;

            return BrExDrawColors.Name.MergeLink;
        }

        static bool IsCherrypick(MergeType mergeType)
        {
            return mergeType == MergeType.Cherrypicking
                || mergeType == MergeType.IntervalCherrypick;
        }

        static bool IsSubtractiveMerge(MergeType mergeType)
        {
            return mergeType == MergeType.CherrypickSubtractive
                || mergeType == MergeType.IntervalCherrypickSubtractive;
        }
    }
}
