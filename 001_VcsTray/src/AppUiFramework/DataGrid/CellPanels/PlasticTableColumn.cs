/*
 * Describes a table column as fixed values set once by a constructor. The three-argument
 * constructor aligns cells left and uses one render for both cells and header. PlasticTree turns
 * the NameWithChildren render into the column that opens child rows. The Type enum picks how a
 * column's values are compared.
 */
using System.Collections.Generic;

namespace AppUiFramework.DataGrid.CellPanels
{
    /// <summary>
    /// A column of a GUI table: its header, which also names it, its width, how its cells are
    /// drawn and how they are aligned.
    /// </summary>
    public class PlasticTableColumn
    {
        public enum Render
        {
            Normal,
            Text,
            ImageText,
            ImageAndText,
            NameWithChildren,
            ReviewerState
        }

        public enum Type
        {
            String,
            Int,
            Id,
            Date,
            Object
        }

        public enum Alignment
        {
            Left,
            Center
        }

        public readonly string Name;
        public readonly int Width;
        public readonly Alignment CellAlignment;
        public readonly Render CellRender;
        public readonly Render HeaderRender;

        public PlasticTableColumn(string name, int width, Render render)
            : this(name, width, Alignment.Left, render, render)
        {
        }

        public PlasticTableColumn(
            string name, int width, Alignment alignment, Render cellRender, Render headerRender)
        {
            Name = name;
            Width = width;
            CellAlignment = alignment;
            CellRender = cellRender;
            HeaderRender = headerRender;
        }

        /// <summary>
        /// The names keep the order of the array; an empty array gives an empty list.
        /// </summary>
        public static List<string> GetColumnNames(PlasticTableColumn[] columns)
        {
            List<string> result = new List<string>(columns.Length);

            foreach (PlasticTableColumn column in columns)
                result.Add(column.Name);

            return result;
        }
    }
}
