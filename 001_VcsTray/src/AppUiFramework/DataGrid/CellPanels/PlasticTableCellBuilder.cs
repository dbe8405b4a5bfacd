// The query views restyle realized cells in place when the highlighted row changes; this is the
// style-to-text mapping they use.
using Avalonia.Media;

using AppUiFramework.Theme;

namespace AppUiFramework.DataGrid.CellPanels
{
    public static class PlasticTableCellBuilder
    {
        public static IBrush GetTextBlockForeground(PlasticTableCell.StyleType style)
        {
            if (style == PlasticTableCell.StyleType.Faded ||
                style == PlasticTableCell.StyleType.Secondary)
                return ThemeBrushes.GetBrush(ThemeBrushes.Name.GrayLight);

            return ThemeBrushes.GetBrush(ThemeBrushes.Name.TextForeGround);
        }

        public static FontWeight GetTextBlockFontWeight(PlasticTableCell.StyleType style)
        {
            if (style == PlasticTableCell.StyleType.Bold)
                return FontWeight.Bold;

            return FontWeight.Normal;
        }
    }
}
