using Avalonia.Media;

namespace AppUiFramework.DataGrid.CellPanels
{
    /// <summary>
    /// What a table cell shows: its text, an optional image, and the style of the text.
    /// </summary>
    public class PlasticTableCell
    {
        public enum StyleType
        {
            Default,
            Normal,
            Bold,
            Secondary,
            Faded
        }

        public readonly string Text;
        public readonly IImage Image;
        public readonly StyleType Style;

        public PlasticTableCell(string text, StyleType style)
            : this(text, null, style)
        {
        }

        public PlasticTableCell(string text, IImage image, StyleType style)
        {
            Text = text;
            Image = image;
            Style = style;
        }
    }
}
