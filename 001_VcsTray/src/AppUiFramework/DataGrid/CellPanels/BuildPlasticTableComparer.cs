using System;
using System.Collections.Generic;

namespace AppUiFramework.DataGrid.CellPanels
{
    /// <summary>
    /// Sorts the rows of a table by the value a column shows, compared as the column's type says:
    /// text without regard to case, numbers and dates by value, other objects by their own order
    /// or else by their text.
    /// </summary>
    public static class BuildPlasticTableComparer<T>
    {
        public static IComparer<T> Build(PlasticTableColumn.Type type, Func<T, object> getValue)
        {
            return Comparer<T>.Create((x, y) => Compare(type, getValue(x), getValue(y)));
        }

        static int Compare(PlasticTableColumn.Type type, object x, object y)
        {
            if (x == null || y == null)
                return x == null ? (y == null ? 0 : -1) : 1;

            switch (type)
            {
                case PlasticTableColumn.Type.String:
                    return string.Compare(
                        x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase);
                case PlasticTableColumn.Type.Int:
                case PlasticTableColumn.Type.Id:
                    return Convert.ToInt64(x).CompareTo(Convert.ToInt64(y));
                case PlasticTableColumn.Type.Date:
                    return Convert.ToDateTime(x).CompareTo(Convert.ToDateTime(y));
                default:
                    IComparable comparable = x as IComparable;
                    if (comparable != null && x.GetType() == y.GetType())
                        return comparable.CompareTo(y);

                    return string.Compare(
                        x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
