using System;
using System.Collections.Generic;

namespace AppUiFramework.DataGrid.CellPanels
{
    /// <summary>
    /// Keeps the rows of a table whose text, in any of the given columns, holds the filter text
    /// (regardless of case). An empty filter keeps every row.
    /// </summary>
    public class TableFilter<T>
    {
        public TableFilter(List<string> columnNames, Func<string, T, string> getColumnText)
        {
            mColumnNames = columnNames;
            mGetColumnText = getColumnText;
        }

        public IList<T> Filter(string filterText, IList<T> rows)
        {
            if (string.IsNullOrEmpty(filterText))
                return rows;

            List<T> result = new List<T>();

            foreach (T row in rows)
            {
                if (IsMatch(filterText, row))
                    result.Add(row);
            }

            return result;
        }

        bool IsMatch(string filterText, T row)
        {
            foreach (string columnName in mColumnNames)
            {
                string text = mGetColumnText(columnName, row);

                if (text != null &&
                    text.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        readonly List<string> mColumnNames;
        readonly Func<string, T, string> mGetColumnText;
    }
}
