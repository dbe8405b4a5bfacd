using Avalonia.Controls;

namespace AppUiFramework
{
    public static class DockPanelExtensions
    {
        /// <summary>
        /// Docks each side's controls (a Control or a Control[]; null for none) and fills the
        /// rest with center.
        /// </summary>
        public static void AddChildren(
            this DockPanel panel,
            object top, object left, object center, object right, object bottom)
        {
            Add(panel, top, Dock.Top);
            Add(panel, bottom, Dock.Bottom);
            Add(panel, left, Dock.Left);
            Add(panel, right, Dock.Right);

            panel.LastChildFill = center != null;
            if (center != null)
                panel.Children.Add((Control)center);
        }

        /// <summary>
        /// As above; the order names how the parts are stacked when they overlap (for example a
        /// top panel whose shadow falls on the center): CenterVerticalsHorizonals draws the center
        /// lowest, the top and bottom parts over it and the left and right parts uppermost.
        /// Layout is the same in every order: top and bottom take the whole width.
        /// </summary>
        public static void AddChildren(
            this DockPanel panel,
            object top, object left, object center, object right, object bottom,
            DockPanelChildrenOrder order)
        {
            AddChildren(panel, top, left, center, right, bottom);

            if (order != DockPanelChildrenOrder.CenterVerticalsHorizonals)
                return;

            SetZIndex(center, 0);
            SetZIndex(top, 1);
            SetZIndex(bottom, 1);
            SetZIndex(left, 2);
            SetZIndex(right, 2);
        }

        /// <summary>
        /// A header row: an optional top and the given controls docked left, nothing in the center.
        /// </summary>
        public static void AddChildren<T>(
            this DockPanel panel, object top, T[] left) where T : Control
        {
            AddChildren(panel, top, left, null, null, null);
        }

        static void SetZIndex(object controls, int zIndex)
        {
            if (controls == null)
                return;

            Control[] array = controls as Control[];
            if (array == null)
                array = new Control[] { (Control)controls };

            foreach (Control control in array)
                control.ZIndex = zIndex;
        }

        static void Add(DockPanel panel, object controls, Dock dock)
        {
            if (controls == null)
                return;

            Control[] array = controls as Control[];
            if (array == null)
                array = new Control[] { (Control)controls };

            foreach (Control control in array)
            {
                if (control == null)
                    continue;

                DockPanel.SetDock(control, dock);
                panel.Children.Add(control);
            }
        }
    }

    public enum DockPanelChildrenOrder
    {
        // Children in the order they are added: verticals, horizontals, center last.
        Default,
        CenterVerticalsHorizonals
    }
}
