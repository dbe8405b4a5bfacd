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

        static void Add(DockPanel panel, object controls, Dock dock)
        {
            if (controls == null)
                return;

            Control[] array = controls as Control[];
            if (array == null)
                array = new Control[] { (Control)controls };

            foreach (Control control in array)
            {
                DockPanel.SetDock(control, dock);
                panel.Children.Add(control);
            }
        }
    }
}
