using Avalonia.Controls;

namespace AppUiFramework.Controls
{
    public static class PanelPacker
    {
        /// <summary>
        /// Adds the components to the panel, one under the other with the default spacing.
        /// </summary>
        public static void AddComponents(Panel panel, params Control[] components)
        {
            for (int i = 0; i < components.Length; i++)
            {
                if (i > 0)
                    components[i].Margin = ControlBuilder.Margin.DefaultTop;

                panel.Children.Add(components[i]);
            }
        }
    }
}
