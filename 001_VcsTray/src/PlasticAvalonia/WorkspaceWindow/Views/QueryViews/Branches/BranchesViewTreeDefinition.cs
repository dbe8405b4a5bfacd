/*
 * Column titles double as keys. The columns built here, the column name given to the cell function
 * and the keys of the comparer dictionary all come from the same localized strings, so a renamed
 * title has to match in each of them. The cell and search functions read the view mode through
 * delegates at each call, so they follow mode changes without being rebuilt. In tree mode, shown
 * names are cut to their last path part.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using AppUiFramework.DataGrid.CellPanels;

using PlasticGui;
using PlasticGui.WorkspaceWindow.QueryViews;
using PlasticGui.WorkspaceWindow.QueryViews.Branches;

namespace PlasticAvalonia.WorkspaceWindow.Views.QueryViews.Branches
{
    /// <summary>
    /// The columns of the branches tree, how their cells are drawn, searched and sorted.
    /// </summary>
    internal static class BranchesViewTreeDefinition
    {
        internal static PlasticTableColumn[] BuildColumns(bool showRepositoryColumn)
        {
            // The order of this list is the display order: name, date, creator and comment, then
            // the repository when asked for.
            List<PlasticTableColumn> result = new List<PlasticTableColumn>
            {
                new PlasticTableColumn(
                    PlasticLocalization.GetString(PlasticLocalization.Name.NameTitle),
                    NAME_WIDTH,
                    PlasticTableColumn.Render.NameWithChildren),
                new PlasticTableColumn(
                    PlasticLocalization.GetString(PlasticLocalization.Name.DateChangesetColumn),
                    CREATION_DATE_WIDTH,
                    PlasticTableColumn.Render.Normal),
                new PlasticTableColumn(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CreatedByChangesetColumn),
                    CREATED_BY_WIDTH,
                    PlasticTableColumn.Render.Normal),
                new PlasticTableColumn(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CommentChangesetColumn),
                    COMMENT_WIDTH,
                    PlasticTableColumn.Render.Normal)
            };

            // The repository comparer is always registered, even when this column is left out.
            if (showRepositoryColumn)
            {
                result.Add(new PlasticTableColumn(
                    PlasticLocalization.GetString(PlasticLocalization.Name.Repository),
                    REPOSITORY_WIDTH,
                    PlasticTableColumn.Render.Normal));
            }

            return result.ToArray();
        }

        /// <summary>
        /// The working branch is drawn bold; besides it, only the name column is drawn plain and
        /// the others faded. As a tree, the name column shows the last part of the name, unless
        /// showsFullBranchName says otherwise.
        /// </summary>
        internal static Func<string, BranchTreeNode, PlasticTableCell> BuildCellRenderFunction(
            Func<BranchInfo> getWorkingBranch,
            Func<FillBranchesView.ViewMode> getViewMode,
            Func<bool> showsFullBranchName)
        {
            return (columnName, node) =>
            {
                // The name column is recognised by its localized title. Every other title goes to
                // RepObjectInfoView.GetColumnText.
                bool isNameColumn = columnName == GetNameColumn();

                string text = isNameColumn ?
                    GetShownName(node, getViewMode(), showsFullBranchName()) :
                    RepObjectInfoView.GetColumnText(node.RepSpec, node.BranchInfo, columnName);

                return new PlasticTableCell(
                    text, GetStyle(isNameColumn, getWorkingBranch(), node.BranchInfo));
            };
        }

        internal static Func<BranchTreeNode, string> BuildSearchValueFunction(
            Func<FillBranchesView.ViewMode> getViewMode)
        {
            // Search always uses the short name in tree mode, whatever the full-name setting says.
            // For example, "/main/task" is searched as "task" even when the full name is shown.
            return (node) => GetShownName(node, getViewMode(), false);
        }

        internal static Dictionary<string, IComparer<BranchTreeNode>> BuildColumnComparers()
        {
            Dictionary<string, IComparer<BranchTreeNode>> result =
                new Dictionary<string, IComparer<BranchTreeNode>>();

            // Sorting by name uses the full branch name, not the shortened text shown in tree
            // mode.
            result.Add(
                GetNameColumn(),
                BuildPlasticTableComparer<BranchTreeNode>.Build(
                    PlasticTableColumn.Type.String,
                    (node) => node.BranchInfo.Name));

            result.Add(
                PlasticLocalization.GetString(PlasticLocalization.Name.DateChangesetColumn),
                BuildPlasticTableComparer<BranchTreeNode>.Build(
                    PlasticTableColumn.Type.Date,
                    (node) => node.BranchInfo.LocalTimeStamp));

            result.Add(
                PlasticLocalization.GetString(PlasticLocalization.Name.CreatedByChangesetColumn),
                BuildPlasticTableComparer<BranchTreeNode>.Build(
                    PlasticTableColumn.Type.String,
                    (node) => Plastic.API.GetUserName(node.RepSpec.Server, node.BranchInfo.Owner)));

            result.Add(
                PlasticLocalization.GetString(PlasticLocalization.Name.CommentChangesetColumn),
                BuildPlasticTableComparer<BranchTreeNode>.Build(
                    PlasticTableColumn.Type.String,
                    (node) => node.BranchInfo.Comment));

            result.Add(
                PlasticLocalization.GetString(PlasticLocalization.Name.Repository),
                BuildPlasticTableComparer<BranchTreeNode>.Build(
                    PlasticTableColumn.Type.String,
                    (node) => node.RepSpec));

            return result;
        }

        /// <summary>
        /// Two nodes are the same branch when their branches are the same object of the same
        /// repository.
        /// </summary>
        internal class EqualityComparer : IEqualityComparer<BranchTreeNode>
        {
            bool IEqualityComparer<BranchTreeNode>.Equals(BranchTreeNode x, BranchTreeNode y)
            {
                // Only BranchInfo is compared; RepSpec is not looked at here. GetHashCode uses the
                // same field, so equal nodes hash alike.
                return x.BranchInfo.Equals(y.BranchInfo);
            }

            int IEqualityComparer<BranchTreeNode>.GetHashCode(BranchTreeNode node)
            {
                return node.BranchInfo.GetHashCode();
            }
        }

        static string GetShownName(
            BranchTreeNode node, FillBranchesView.ViewMode viewMode, bool showsFullBranchName)
        {
            string name = node.BranchInfo.Name;

            if (viewMode != FillBranchesView.ViewMode.Tree || showsFullBranchName)
                return name;

            // LastIndexOf gives -1 when there is no slash, so adding 1 keeps the whole name. For
            // example, "/main/task" gives "task", and "main" stays "main".
            return name.Substring(name.LastIndexOf('/') + 1);
        }

        static PlasticTableCell.StyleType GetStyle(
            bool isNameColumn, BranchInfo workingBranch, BranchInfo branch)
        {
            // The working-branch check comes first. When IsHighlighted is true for this branch,
            // every column of its row is bold, including the name.
            if (RepObjectInfoView.IsHighlighted(workingBranch, branch))
                return PlasticTableCell.StyleType.Bold;

            return isNameColumn ?
                PlasticTableCell.StyleType.Normal :
                PlasticTableCell.StyleType.Faded;
        }

        static string GetNameColumn()
        {
            // The title is looked up on each call rather than cached, so it always matches what
            // the localization returns at that moment.
            return PlasticLocalization.GetString(PlasticLocalization.Name.NameTitle);
        }

        const int NAME_WIDTH = 250;
        const int CREATION_DATE_WIDTH = 155;
        const int CREATED_BY_WIDTH = 150;
        const int COMMENT_WIDTH = 225;
        const int REPOSITORY_WIDTH = 175;
    }
}
