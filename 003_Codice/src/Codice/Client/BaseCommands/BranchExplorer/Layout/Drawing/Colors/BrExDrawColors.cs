/*
 * Maps each named drawing role of the branch explorer to a fixed ARGB color held in a static
 * field. The per-element color classes call GetColor with a role and a dark-background flag and
 * get back a shared instance. Only the three cherry-pick roles have a dark-background variant;
 * every other role ignores the flag. Some colors are built from others, so the static fields
 * depend on their textual order.
 */
namespace Codice.Client.BaseCommands.BranchExplorer.Layout.Drawing.Colors
{
    public static class BrExDrawColors
    {
        /// <summary>
        /// These are the roles GetColor resolves. A new member needs a matching case below, or
        /// GetColor returns null for it.
        /// </summary>
        public enum Name
        {
            MainColor,
            ChangesetBack,
            Label,
            LabelSelected,
            ParentLinkDisabled,
            MergeLink,
            MergeLinkSelected,
            CherryPickLink,
            IntervalCherryPickLink,
            CherryPickLinkSelected,
            SubtractiveLink,
            IntervalSubtractiveLink,
            SubtractiveLinkSelected,
            SingleSelectedObject,
            MultipleSelectedObjects,
            Highlighted,
            FocusedAndHighlighted,
            EditionC1,
            EditionC2,
            EditionC3,
            Gainsboro,
            RelayoutBranch,
            RelayoutBranchBack,
            PreallocatedBranch,
            RelayoutParentLinkDisabled,
            LabelHoveredCaptionBack,
            CaptionBack,
            LabelCaption,
            LabelCaptionSelected,
            DateHeader
        }

        /// <summary>
        /// Every current member of Name has a case, so null comes back only for a value outside the
        /// enum, such as a cast integer. The same instance is returned on every call. A caller that
        /// needs a different alpha builds a new ArgbColor from the channels, as BranchColors does.
        /// </summary>
        public static ArgbColor GetColor(Name colorName, bool hasDarkBackground)
        {
            switch (colorName)
            {
                case Name.MainColor: return MAIN_COLOR;
                case Name.ChangesetBack: return CHANGESET_BACK;
                case Name.Label: return LABEL;
                case Name.LabelSelected: return LABEL_SELECTED;
                case Name.ParentLinkDisabled: return PARENT_LINK_DISABLED;
                case Name.MergeLink: return MERGE_LINK;
                case Name.MergeLinkSelected: return MERGE_LINK_SELECTED;
                // On dark backgrounds cherry-pick links switch to higher channel values and alpha.
                // For example, (60,75,0,130) becomes (175,145,0,255).
                case Name.CherryPickLink: return hasDarkBackground ? CHERRY_PICK_LINK_DARK : CHERRY_PICK_LINK;
                case Name.IntervalCherryPickLink: return hasDarkBackground ? INTERVAL_CHERRY_PICK_LINK_DARK : INTERVAL_CHERRY_PICK_LINK;
                case Name.CherryPickLinkSelected: return hasDarkBackground ? CHERRY_PICK_LINK_SELECTED_DARK : CHERRY_PICK_LINK_SELECTED;
                case Name.SubtractiveLink: return SUBTRACTIVE_LINK;
                case Name.IntervalSubtractiveLink: return INTERVAL_SUBTRACTIVE_LINK;
                case Name.SubtractiveLinkSelected: return SUBTRACTIVE_LINK_SELECTED;
                case Name.SingleSelectedObject: return SINGLE_SELECTED_OBJECT;
                case Name.MultipleSelectedObjects: return MULTIPLE_SELECTED_OBJECTS;
                case Name.Highlighted: return HIGHLIGHTED;
                case Name.FocusedAndHighlighted: return FOCUSED_AND_HIGHLIGHTED;
                case Name.EditionC1: return EDITION_C1;
                case Name.EditionC2: return EDITION_C2;
                case Name.EditionC3: return EDITION_C3;
                case Name.Gainsboro: return GAINSBORO;
                case Name.RelayoutBranch: return RELAYOUT_BRANCH;
                case Name.RelayoutBranchBack: return RELAYOUT_BRANCH_BACK;
                case Name.PreallocatedBranch: return PREALLOCATED_BRANCH;
                case Name.RelayoutParentLinkDisabled: return RELAYOUT_PARENT_LINK_DISABLED;
                case Name.LabelHoveredCaptionBack: return LABEL_HOVERED_CAPTION_BACK;
                case Name.CaptionBack: return CAPTION_BACK;
                case Name.LabelCaption: return LABEL_CAPTION;
                case Name.LabelCaptionSelected: return LABEL_CAPTION_SELECTED;
                case Name.DateHeader: return DATE_HEADER;
                default: return null;
            }
        }

        /// <summary>
        /// Static initializers run in declaration order, so MAIN_COLOR must stay above
        /// PARENT_LINK_DISABLED, which reads its channels. If it were moved below, it would still
        /// be null at that point and type initialization would fail.
        /// </summary>
        static ArgbColor MAIN_COLOR = new ArgbColor(48, 131, 168);

        static ArgbColor CHANGESET_BACK = new ArgbColor(255, 255, 255);
        static ArgbColor LABEL = new ArgbColor(74, 199, 177);
        static ArgbColor LABEL_SELECTED = new ArgbColor(0, 176, 80);

        /// <summary>
        /// Uses the same RGB as MAIN_COLOR with alpha 170, giving (170,48,131,168).
        /// ALPHA_DISABLED_COLOR is a const, so its position further down does not matter.
        /// </summary>
        static ArgbColor PARENT_LINK_DISABLED = new ArgbColor(
            ALPHA_DISABLED_COLOR,
            MAIN_COLOR.R,
            MAIN_COLOR.G,
            MAIN_COLOR.B);

        static ArgbColor MERGE_LINK = new ArgbColor(105, 209, 152);
        static ArgbColor MERGE_LINK_SELECTED = new ArgbColor(0, 176, 80);
        /// <summary>
        /// Four-argument colors carry their own alpha. The selected variants raise it over the same
        /// RGB: cherry-pick goes from 60 to 120 and subtractive from 80 to 140.
        /// </summary>
        static ArgbColor CHERRY_PICK_LINK = new ArgbColor(60, 75, 0, 130);
        static ArgbColor INTERVAL_CHERRY_PICK_LINK = new ArgbColor(60, 75, 0, 130);
        static ArgbColor CHERRY_PICK_LINK_SELECTED = new ArgbColor(120, 75, 0, 130);
        static ArgbColor CHERRY_PICK_LINK_DARK = new ArgbColor(175, 145, 0, 255);
        static ArgbColor INTERVAL_CHERRY_PICK_LINK_DARK = new ArgbColor(175, 145, 0, 255);
        static ArgbColor CHERRY_PICK_LINK_SELECTED_DARK = new ArgbColor(255, 145, 0, 255);
        static ArgbColor SUBTRACTIVE_LINK = new ArgbColor(80, 255, 0, 0);
        static ArgbColor INTERVAL_SUBTRACTIVE_LINK = new ArgbColor(60, 255, 0, 0);
        static ArgbColor SUBTRACTIVE_LINK_SELECTED = new ArgbColor(140, 255, 0, 0);

        static ArgbColor SINGLE_SELECTED_OBJECT = new ArgbColor(0, 176, 80);
        static ArgbColor MULTIPLE_SELECTED_OBJECTS = new ArgbColor(192, 74, 157);
        static ArgbColor HIGHLIGHTED = new ArgbColor(243, 222, 7);
        static ArgbColor FOCUSED_AND_HIGHLIGHTED = new ArgbColor(243, 150, 7);

        /// <summary>
        /// Black at alpha 60, 30 and 10, so these only add a translucent darkening layer.
        /// </summary>
        static ArgbColor EDITION_C1 = new ArgbColor(60, 0, 0, 0);
        static ArgbColor EDITION_C2 = new ArgbColor(30, 0, 0, 0);
        static ArgbColor EDITION_C3 = new ArgbColor(10, 0, 0, 0);

        static ArgbColor GAINSBORO = new ArgbColor(224, 224, 224);
        static ArgbColor RELAYOUT_BRANCH = new ArgbColor(169, 169, 169);
        /// <summary>
        /// Built from RELAYOUT_BRANCH's channels, so it must stay after it; the result is
        /// (200,169,169,169).
        /// </summary>
        static ArgbColor RELAYOUT_BRANCH_BACK = new ArgbColor(200, RELAYOUT_BRANCH.R, RELAYOUT_BRANCH.G, RELAYOUT_BRANCH.B);
        static ArgbColor PREALLOCATED_BRANCH = new ArgbColor(244, 225, 147);
        static ArgbColor RELAYOUT_PARENT_LINK_DISABLED = new ArgbColor(216, 216, 216);

        static ArgbColor LABEL_HOVERED_CAPTION_BACK = new ArgbColor(255, 255, 255);
        static ArgbColor CAPTION_BACK = new ArgbColor(200, 235, 235, 235);
        static ArgbColor LABEL_CAPTION = new ArgbColor(200, 200, 200);
        static ArgbColor LABEL_CAPTION_SELECTED = new ArgbColor(105, 105, 105); // Gray, Dim
        static ArgbColor DATE_HEADER = new ArgbColor(211, 211, 211);

        const int ALPHA_DISABLED_COLOR = 170;
    }
}
