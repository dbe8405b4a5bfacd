/*
 * Builds the panels that forms and dialogs are put together from. CreateEntriesHPanel makes one
 * label-and-input row on a DockPanel, and CreateEntryHPanel makes an indented row with no label.
 * The stack builders put controls in a row or a column, and the two button-bar builders are
 * horizontal stacks pinned to one side. All gaps between controls come from SPACING, except in
 * CreateHPanel, which is given its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace AppUiFramework
{
    /// <summary>
    /// Lays out the entries of forms and dialogs: label and input rows, stacks and button bars.
    /// </summary>
    public static class EntriesPacker
    {
        /// <summary>
        /// The label takes labelWidth; the entry fills what the controls on its right leave.
        /// </summary>
        public static Panel CreateEntriesHPanel(
            double labelWidth, Control label, Control entry, params Control[] rightControls)
        {
            DockPanel result = new DockPanel();
            result.LastChildFill = true;

            // A fixed label width makes the entries of rows built with the same labelWidth start
            // at the same x, so stacked rows line up.
            label.Width = labelWidth;
            label.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(label, Dock.Left);
            result.Children.Add(label);

            // Right-docked children are placed from the right edge inward in the order they are
            // added, so adding them in reverse keeps the array's order on screen: for [A, B], B
            // takes the right edge and A sits to its left, giving label, entry, A, B.
            for (int i = rightControls.Length - 1; i >= 0; i--)
            {
                // The left margin keeps each right control SPACING away from the entry or from the
                // control before it.
                rightControls[i].Margin = new Thickness(SPACING, 0, 0, 0);
                DockPanel.SetDock(rightControls[i], Dock.Right);
                result.Children.Add(rightControls[i]);
            }

            // Added last so that LastChildFill gives the entry all the width left between the
            // label and the right controls.
            result.Children.Add(entry);
            return result;
        }

        public static Panel CreateEntryHPanel(double leftMargin, Control entry)
        {
            DockPanel result = new DockPanel();
            // Passing the labelWidth used for CreateEntriesHPanel rows lines this entry up with
            // theirs; as the only child it fills the rest of the row.
            entry.Margin = new Thickness(leftMargin, 0, 0, 0);
            result.Children.Add(entry);
            return result;
        }

        public static Panel CreateHPanel(double spacing, params Control[] controls)
        {
            StackPanel result = new StackPanel();
            result.Orientation = Orientation.Horizontal;
            result.Spacing = spacing;
            result.Children.AddRange(controls);
            return result;
        }

        public static Panel CreateVPanel(params Control[] controls)
        {
            StackPanel result = new StackPanel();
            result.Orientation = Orientation.Vertical;
            result.Spacing = SPACING;
            result.Children.AddRange(controls);
            return result;
        }

        public static Panel CreateLeftAlignedButtonsPanel(params Control[] buttons)
        {
            Panel result = CreateHPanel(SPACING, buttons);
            // Left alignment makes the stack only as wide as its buttons instead of stretching
            // across its parent.
            result.HorizontalAlignment = HorizontalAlignment.Left;
            return result;
        }

        public static Panel CreateRightAlignedButtonsPanel(params Control[] buttons)
        {
            Panel result = CreateHPanel(SPACING, buttons);
            result.HorizontalAlignment = HorizontalAlignment.Right;
            return result;
        }

        const double SPACING = 5;
    }
}
