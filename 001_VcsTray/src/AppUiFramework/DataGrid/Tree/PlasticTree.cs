/*
 * Wraps a HierarchicalTreeDataGridSource, built in the constructor together with one column per
 * PlasticTableColumn and an optional first sort, inside the TreeDataGrid exposed as Tree. Fill and
 * Filter each store their input and call ShowRoots. ShowRoots replaces the source's Items with the
 * roots that pass the filter. Child rows are not stored; the grid asks GetShownChildren for them
 * each time. A row is shown when it matches the filter or when any row below it is shown.
 * SelectNodes walks the shown rows by index path. Dispose detaches the source from the grid before
 * disposing it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;

using AppUiFramework.DataGrid.CellPanels;

using PlasticGui;

namespace AppUiFramework.DataGrid.Tree
{
    /// <summary>
    /// A TreeDataGrid over PlasticTreeNode rows: the column marked NameWithChildren opens the
    /// children of a row, every cell is drawn by the render function, and the filter keeps the
    /// rows whose search value matches, with the rows above them.
    /// </summary>
    public class PlasticTree<T> : IFilterableTree, IDisposable where T : PlasticTreeNode
    {
        public readonly TreeDataGrid Tree;

        public PlasticTree(
            PlasticTableColumn[] columns,
            Func<string, T, PlasticTableCell> cellRenderFunction,
            Func<T, string> searchValueFunction,
            ContextMenu contextMenu,
            EventHandler<KeyEventArgs> keyDownHandler,
            Action<T> nodeExpandedAction,
            IEqualityComparer<T> equalityComparer,
            Dictionary<string, IComparer<T>> columnComparers,
            SelectionType selectionType,
            string sortColumnName,
            bool isSortAscending,
            string name,
            Thickness margin)
        {
            mCellRenderFunction = cellRenderFunction;
            mSearchValueFunction = searchValueFunction;
            mEqualityComparer = equalityComparer;

            // The source starts over the empty initial list; later fills replace its Items, not
            // this list.
            mSource = new HierarchicalTreeDataGridSource<T>(mRoots);
            mSource.RowSelection.SingleSelect = selectionType == SelectionType.Single;

            IColumn<T> sortColumn = null;
            foreach (PlasticTableColumn column in columns)
            {
                IColumn<T> treeColumn = BuildColumn(column, columnComparers);
                mSource.Columns.Add(treeColumn);

                // The sort column is found by name. If no column has that name, no first sort is
                // applied.
                if (column.Name == sortColumnName)
                    sortColumn = treeColumn;
            }

            if (nodeExpandedAction != null)
                mSource.RowExpanded += (sender, args) => nodeExpandedAction(args.Row.Model);

            if (sortColumn != null)
                ((ITreeDataGridSource)mSource).SortBy(sortColumn,
                    isSortAscending ? ListSortDirection.Ascending : ListSortDirection.Descending);

            Tree = new TreeDataGrid();
            Tree.Name = name;
            Tree.Margin = margin;
            Tree.ContextMenu = contextMenu;
            Tree.Source = mSource;

            if (keyDownHandler != null)
                Tree.KeyDown += keyDownHandler;
        }

        public void Dispose()
        {
            // The grid is detached first so it no longer holds the source being disposed.
            Tree.Source = null;
            mSource.Dispose();
        }

        public void Fill(List<T> roots)
        {
            // The current filter is kept, so new data appears already filtered.
            mRoots = roots;
            ShowRoots();
        }

        public void Filter(Filter filter)
        {
            // A null filter shows every row.
            mFilter = filter;
            ShowRoots();
        }

        public List<PlasticTreeNode> GetAllSelection()
        {
            return mSource.RowSelection.SelectedItems.Cast<PlasticTreeNode>().ToList();
        }

        public bool HasSelectedRows()
        {
            return mSource.RowSelection.Count > 0;
        }

        /// <summary>
        /// Selects the shown rows that equal any of the given nodes, and opens the rows above them.
        /// </summary>
        public void SelectNodes(List<PlasticTreeNode> nodes)
        {
            // The selection is cleared first, so afterwards only the given nodes are selected.
            mSource.RowSelection.Clear();
            SelectNodes(nodes, mSource.Items, default(IndexPath));
        }

        void SelectNodes(List<PlasticTreeNode> nodes, IEnumerable<T> shownNodes, IndexPath parent)
        {
            int index = 0;
            foreach (T node in shownNodes)
            {
                // Paths grow one level per call; for example, the third child of the first root is
                // [0, 2].
                IndexPath path = parent.Append(index++);

                // Nodes are compared with the equality comparer, so a node from an earlier fill
                // can match an equal shown row. Nodes that are not T never match.
                if (nodes.Any((n) => n is T && mEqualityComparer.Equals((T)n, node)))
                {
                    // A root has the default path as its parent and needs nothing opened. A deeper
                    // match opens its parent row.
                    if (parent != default(IndexPath))
                        mSource.Expand(parent);

                    mSource.RowSelection.Select(path);
                }

                // The walk goes into every shown row, matched or not, so matches at any depth are
                // found.
                SelectNodes(nodes, GetShownChildren(node), path);
            }
        }

        void ShowRoots()
        {
            // Replacing Items makes the grid rebuild its rows from the filtered roots.
            mSource.Items = mRoots.Where(IsShown).ToList();
        }

        IColumn<T> BuildColumn(
            PlasticTableColumn column,
            Dictionary<string, IComparer<T>> columnComparers)
        {
            TemplateColumnOptions<T> options = new TemplateColumnOptions<T>();

            IComparer<T> comparer;
            if (columnComparers != null && columnComparers.TryGetValue(column.Name, out comparer))
            {
                // Descending order swaps the arguments: if ascending puts 1 before 2, descending
                // puts 2 before 1.
                options.CompareAscending = (x, y) => comparer.Compare(x, y);
                options.CompareDescending = (x, y) => comparer.Compare(y, x);
            }

            TemplateColumn<T> result = new TemplateColumn<T>(
                column.Name,
                new FuncDataTemplate<T>((node, nameScope) => BuildCell(column, node)),
                null,
                new GridLength(column.Width),
                options);

            // Only the NameWithChildren column becomes an expander column. It gets child rows
            // through the filter, and shows the toggle only when some child is shown.
            if (column.CellRender != PlasticTableColumn.Render.NameWithChildren)
                return result;

            return new HierarchicalExpanderColumn<T>(
                result, GetShownChildren, (node) => HasShownChildren(node));
        }

        Control BuildCell(PlasticTableColumn column, T node)
        {
            // An empty row gets no control.
            if (node == null)
                return null;

            PlasticTableCell cell = mCellRenderFunction(column.Name, node);

            StackPanel result = new StackPanel();
            result.Orientation = Orientation.Horizontal;
            result.Spacing = CELL_SPACING;

            // When the cell has an image, it is placed before the text.
            if (cell.Image != null)
                result.Children.Add(ControlBuilder.Buttons.CreateSmallButtonImage(cell.Image));

            TextBlock text = ControlBuilder.TextBlocks.CreateTextBlock(cell.Text);
            text.VerticalAlignment = VerticalAlignment.Center;
            text.Foreground = PlasticTableCellBuilder.GetTextBlockForeground(cell.Style);
            text.FontWeight = PlasticTableCellBuilder.GetTextBlockFontWeight(cell.Style);
            result.Children.Add(text);

            return result;
        }

        IEnumerable<T> GetShownChildren(T node)
        {
            // The list is built afresh on every call, so a new filter reaches child rows the next
            // time the grid asks for them.
            return node.Children.Cast<T>().Where(IsShown).ToList();
        }

        bool HasShownChildren(T node)
        {
            return GetShownChildren(node).Any();
        }

        bool IsShown(T node)
        {
            // A row that does not match stays when something below it is shown. For example, with
            // the filter "foo", root "a" with child "foo.txt" keeps both rows.
            if (mFilter == null || mFilter.IsMatch(mSearchValueFunction(node)))
                return true;

            return HasShownChildren(node);
        }

        /// <summary>
        /// The list starts empty, so ShowRoots works before the first Fill.
        /// </summary>
        List<T> mRoots = new List<T>();
        Filter mFilter;

        readonly HierarchicalTreeDataGridSource<T> mSource;
        readonly Func<string, T, PlasticTableCell> mCellRenderFunction;
        readonly Func<T, string> mSearchValueFunction;
        readonly IEqualityComparer<T> mEqualityComparer;

        const double CELL_SPACING = 4;
    }
}
