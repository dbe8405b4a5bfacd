// The query views read the object shown at a row of a TreeDataGrid.
using Avalonia.Controls;

namespace AppUiFramework.DataGrid
{
    public static class TreeDataGridExtensions
    {
        public static T GetNodeAtRow<T>(this TreeDataGrid tree, int rowIndex)
        {
            return (T)tree.Rows[rowIndex].Model;
        }
    }
}
