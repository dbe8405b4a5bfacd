using System;
using System.Collections.Generic;

namespace PlasticGui
{
    /// <summary>
    /// A filter typed by the user over the rows of a view: a row matches when the text of any
    /// of the given columns holds the filter text, regardless of case.
    /// </summary>
    public class Filter
    {
        public interface IFilterableRow
        {
            string GetColumnText(string columnName);
        }

        public Filter(string filterText)
        {
            mFilterText = filterText;
        }

        public bool IsMatch(IFilterableRow row, List<string> columnNames)
        {
            if (string.IsNullOrEmpty(mFilterText))
                return true;

            foreach (string columnName in columnNames)
            {
                if (IsMatch(row.GetColumnText(columnName)))
                    return true;
            }

            return false;
        }

        public bool IsMatch(string text)
        {
            if (string.IsNullOrEmpty(mFilterText))
                return true;

            return text != null &&
                text.IndexOf(mFilterText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        readonly string mFilterText;
    }
}
