using System.Linq;

using Avalonia.Controls;

namespace AppUiFramework.Controls
{
    public static class UniformControlWidth
    {
        /// <summary>
        /// Gives every control the width the widest of them asks for.
        /// </summary>
        public static void MakeUniformWidths(params Control[] controls)
        {
            foreach (Control control in controls)
                control.Measure(Avalonia.Size.Infinity);

            double width = controls.Max(control => control.DesiredSize.Width);

            foreach (Control control in controls)
                control.MinWidth = width;
        }
    }
}
