/*
 * Creates menu items labelled by a header string and gathers them, in the order given, into a
 * context menu; neither method attaches any click handler.
 */
using Avalonia.Controls;

namespace AppUiFramework.Menu
{
    public static class MenuBuilder
    {
        public static MenuItem BuildMenuItem(string header)
        {
            MenuItem result = new MenuItem();
            result.Header = header;
            return result;
        }

        public static ContextMenu BuildMenu(params MenuItem[] items)
        {
            ContextMenu result = new ContextMenu();
            foreach (MenuItem item in items)
                result.Items.Add(item);
            return result;
        }
    }
}
