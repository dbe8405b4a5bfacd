/*
 * Supplies the column layout, sort comparers, cell rendering, search and filter functions for the
 * query-result tables: changesets, labels, code reviews, attributes, shelves and deleted items. A
 * view first calls BuildColumns for its ViewType, which also stores that table's column names in
 * the shared mColumnNames field. BuildFilterFunction and UpdateFontWeightsForRealizedElements read
 * that stored list, so they only line up with the table whose columns were built last. Cell text,
 * search and filter all go through GetColumnText, and initial rendering and later restyling both
 * choose bold, normal or faded through GetStyle, so the two stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.VisualTree;

using Codice.CM.Common;

using AppUiFramework;
using AppUiFramework.DataGrid;
using AppUiFramework.DataGrid.CellPanels;
using AppUiFramework.Theme;

using PlasticGui;
using PlasticGui.WorkspaceWindow;
using PlasticGui.WorkspaceWindow.QueryViews;

namespace PlasticAvalonia.WorkspaceWindow.Views.QueryViews
{
    /// <summary>
    /// Each nested view class pairs a BuildColumns array with a BuildColumnComparers dictionary
    /// whose keys are the same localized header strings. A header that is renamed in one place but
    /// not the other leaves that column without a comparer.
    /// </summary>
    internal static class QueryViewTableDefinition
    {
        internal const string BRANCHES_EXPLORER_NAME = "BranchesExplorerTable";
        internal const string CHANGESETS_NAME = "ChangesetsTable";
        internal const string CHANGESETS_EXPLORER_NAME = "ChangesetsExplorerTable";
        internal const string LABELS_NAME = "LabelsTable";
        internal const string CODE_REVIEWS_NAME = "CodeReviewsTable";
        internal const string ATTRIBUTES_NAME = "AttributesTable";
        internal const string SHELVES_NAME = "ShelvesTable";
        internal const string DELETED_NAME = "DeletedItemsTable";
        /// <summary>
        /// Must match the position of the changeset number column, which is the first entry of
        /// Changesets.BuildColumns; reordering those columns means updating this value.
        /// </summary>
        internal const int CHANGESETS_CHANGESET_NUMBER_COLUMN_INDEX = 0;

        /// <summary>
        /// Returns the column definitions for the given view and, as a side effect, replaces the
        /// shared column-name list used later by filtering and restyling.
        /// </summary>
        internal static PlasticTableColumn[] BuildColumns(ViewType viewType)
        {
            PlasticTableColumn[] result = null;

            // View types not listed here leave result as null, and that null is still passed on to
            // GetColumnNames.
            switch(viewType)
            {
                case ViewType.Changesets:
                    result = Changesets.BuildColumns();
                    break;
                case ViewType.Labels:
                    result = Labels.BuildColumns();
                    break;
                case ViewType.CodeReviews:
                    result = CodeReviews.BuildColumns();
                    break;
                case ViewType.Attributes:
                    result = Attributes.BuildColumns();
                    break;
                case ViewType.Shelves:
                    result = Shelves.BuildColumns();
                    break;
                case ViewType.DeletedItems:
                    result = DeletedItems.BuildColumns();
                    break;
            }

            // This assignment is the only write to mColumnNames in this class. Call BuildColumns
            // before BuildFilterFunction or UpdateFontWeightsForRealizedElements, or those will
            // read an unset or stale list.
            mColumnNames = PlasticTableColumn.GetColumnNames(result);

            return result;
        }

        /// <summary>
        /// Returns a map from localized column header to the comparer for that column. View types
        /// outside the switch get null rather than an empty dictionary.
        /// </summary>
        internal static Dictionary<string, IComparer<object>> BuildColumnComparers(
            ViewType viewType,
            IGetRepositorySpec getRepositorySpec)
        {
            Dictionary<string, IComparer<object>> result = null;

            switch (viewType)
            {
                case ViewType.Changesets:
                    result = Changesets.BuildColumnComparers(getRepositorySpec);
                    break;
                case ViewType.Labels:
                    result = Labels.BuildColumnComparers(getRepositorySpec);
                    break;
                case ViewType.CodeReviews:
                    result = CodeReviews.BuildColumnComparers(getRepositorySpec);
                    break;
                case ViewType.Attributes:
                    result = Attributes.BuildColumnComparers(getRepositorySpec);
                    break;
                case ViewType.Shelves:
                    result = Shelves.BuildColumnComparers(getRepositorySpec);
                    break;
                case ViewType.DeletedItems:
                    result = DeletedItems.BuildColumnComparers(getRepositorySpec);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Builds the callback that turns one (column name, row object) pair into cells. The
        /// repository spec and the highlight target are read each time the callback runs, not when
        /// it is built, so later changes to either show up on the next render.
        /// </summary>
        internal static Func<string, object, PlasticTableCell[]> BuildCellRenderFunction(
            IGetRepositorySpec getRepositorySpec,
            PlasticImages.Name primaryColumnIconName,
            string primaryColumnName,
            Func<object> getObjectInfoToHighlightFunc = null,
            Func<string, object, IImage> getColumnImageFunc = null)
        {
            return (columnName, objectInfo) =>
            {
                // The primary column is found by comparing header text, so primaryColumnName has
                // to equal the localized header exactly.
                bool isPrimaryColumn = columnName == primaryColumnName;

                // Text, icon and style come from three independent helpers. When no highlight
                // function is supplied, the ?.Invoke yields null, and GetStyle then falls back to
                // its primary-or-faded choice.
                PlasticTableCell renderedCell = new PlasticTableCell(
                    GetColumnText(
                        columnName,
                        objectInfo,
                        getRepositorySpec.Get()),
                    GetColumnImage(
                        columnName,
                        isPrimaryColumn,
                        objectInfo,
                        primaryColumnIconName,
                        getColumnImageFunc),
                    GetStyle(
                        isPrimaryColumn,
                        getObjectInfoToHighlightFunc?.Invoke(),
                        objectInfo));

                // Each column renders as exactly one cell.
                return new PlasticTableCell[] { renderedCell };
            };
        }

        /// <summary>
        /// Search only matches the primary column's text; the other columns are not searched.
        /// </summary>
        internal static Func<object, string> BuildSearchValueFunction(
            IGetRepositorySpec getRepositorySpec,
            string primaryColumnName)
        {
            return (objectInfo) =>
            {
                return GetColumnText(
                    primaryColumnName,
                    objectInfo,
                    getRepositorySpec.Get());
            };
        }

        /// <summary>
        /// Builds the row filter over every column of the last table built by BuildColumns, using
        /// the same text that is shown in the cells.
        /// </summary>
        internal static Func<string, IList<object>, IList<object>> BuildFilterFunction(
            IGetRepositorySpec getRepositorySpec)
        {
            // The current mColumnNames reference is handed to the filter here. A later
            // BuildColumns call assigns a new list to the field, and this filter keeps the list it
            // was given.
            TableFilter<object> filter = new TableFilter<object>(
                mColumnNames,
                GetColumnTextFunction(getRepositorySpec));

            return filter.Filter;
        }

        /// <summary>
        /// Restyles rows already on screen after the highlighted object changes, without rebuilding
        /// cells. It applies the same GetStyle decision used at render time, so a restyled row
        /// matches a freshly rendered one.
        /// </summary>
        internal static void UpdateFontWeightsForRealizedElements(
            TreeDataGrid tree,
            int primaryColumnIndex,
            object highlightedTag)
        {
            // Only realized row controls are visited. Rows scrolled out of view get their style
            // from the render function when they are realized again.
            foreach (Control control in tree.RowsPresenter.GetRealizedElements())
            {
                if (control == null)
                    continue;

                // Each realized element is taken to be a TreeDataGridRow, and its RowIndex is used
                // to fetch the row's data object.
                int rowIndex = ((TreeDataGridRow)control).RowIndex;
                object objectInfo = tree.GetNodeAtRow<object>(rowIndex);

                // The column count comes from the shared mColumnNames, so this loop follows the
                // last table built by BuildColumns.
                for (int i = 0; i < mColumnNames.Count; i++)
                {
                    // TryGetCell returns null for cells that have no control at the moment, and
                    // those cells are skipped.
                    Control cellControl = tree.TryGetCell(i, rowIndex);

                    if (cellControl == null)
                        continue;

                    // The primary column is matched here by index rather than by name as in the
                    // render function. primaryColumnIndex must therefore point to the same column
                    // as primaryColumnName.
                    PlasticTableCell.StyleType cellStyle = GetStyle(
                        i == primaryColumnIndex,
                        highlightedTag,
                        objectInfo);

                    // Restyling expects each cell control to contain a TextBlock. Its foreground
                    // and weight are taken from PlasticTableCellBuilder so that they match the
                    // cell builder's look for the chosen style.
                    TextBlock textBlock = cellControl.FindDescendantOfType<TextBlock>();

                    textBlock.Foreground = PlasticTableCellBuilder.GetTextBlockForeground(cellStyle);
                    textBlock.FontWeight = PlasticTableCellBuilder.GetTextBlockFontWeight(cellStyle);
                }
            }
        }

        /// <summary>
        /// Adapts GetColumnText to the (column, row) shape TableFilter needs, resolving the
        /// repository spec on each call.
        /// </summary>
        static Func<string, object, string> GetColumnTextFunction(
            IGetRepositorySpec getRepositorySpec)
        {
            return (columnName, objectInfo) =>
            {
                return GetColumnText(
                    columnName,
                    objectInfo,
                    getRepositorySpec.Get());
            };
        }

        /// <summary>
        /// Gives the repository text used by the Repository column comparers. Rows that are not
        /// ExtendedRepObjectInfo have no repository of their own and map to an empty string.
        /// </summary>
        static string GetRepSpec(object objectInfo)
        {
            ViewQueryResult.ExtendedRepObjectInfo extendedRepObjectInfo =
                objectInfo as ViewQueryResult.ExtendedRepObjectInfo;

            if (extendedRepObjectInfo != null)
                return extendedRepObjectInfo.RepSpec.ToString();

            return string.Empty;
        }

        /// <summary>
        /// Highlight takes precedence over column kind. For example, a highlighted row gives Bold
        /// in every column; a row that is not highlighted gives Normal in the primary column and
        /// Faded in all the others.
        /// </summary>
        static PlasticTableCell.StyleType GetStyle(
            bool isPrimaryColumn,
            object highlightedTag,
            object objectInfo)
        {
            if (RepObjectInfoView.IsHighlighted(highlightedTag, objectInfo))
                return PlasticTableCell.StyleType.Bold;

            if (isPrimaryColumn)
                return PlasticTableCell.StyleType.Normal;

            return PlasticTableCell.StyleType.Faded;
        }

        /// <summary>
        /// Resolves a cell's display text for a row object. Rows wrapped in ExtendedRepObjectInfo
        /// carry their own repository spec, which replaces the repSpec argument.
        /// </summary>
        internal static string GetColumnText(
            string columnName,
            object objectInfo,
            RepositorySpec repSpec)
        {
            ViewQueryResult.ExtendedRepObjectInfo extendedRepObjectInfo =
                objectInfo as ViewQueryResult.ExtendedRepObjectInfo;

            // For wrapped rows, the inner RepObjectInfo and its own RepSpec are used, so
            // multi-repository results show text relative to each row's repository.
            if (extendedRepObjectInfo != null)
            {
                return RepObjectInfoView.GetColumnText(
                    extendedRepObjectInfo.RepSpec,
                    extendedRepObjectInfo.RepObjectInfo,
                    columnName);
            }

            // Any other row is cast straight to RepObjectInfo; a non-null object of another type
            // throws InvalidCastException here.
            return RepObjectInfoView.GetColumnText(
                repSpec,
                (RepObjectInfo)objectInfo,
                columnName);
        }

        /// <summary>
        /// The primary column always gets the configured icon tinted with the theme text
        /// foreground. Other columns use the optional per-column callback, and with no callback
        /// they have no image.
        /// </summary>
        internal static IImage GetColumnImage(string columnName, bool isPrimaryColumn, object objectInfo, PlasticImages.Name primaryCoumnIconName, Func<string, object, IImage> getColumnImageFunc)
        {
            if(isPrimaryColumn)
                return PlasticImages.GetImage(primaryCoumnIconName, ThemeBrushes.Name.TextForeGround);

            if(getColumnImageFunc != null)
                return getColumnImageFunc(columnName, objectInfo);

            return null;
        }

        /// <summary>
        /// Changeset query table: number, date, author, comment, branch, repository and GUID, with
        /// the number as the tree column.
        /// </summary>
        static class Changesets
        {
            const int CHANGESET_NUMBER_WIDTH = 130;
            const int CREATION_DATE_WIDTH = 155;
            const int CREATED_BY_WIDTH = 204;
            const int COMMENT_WIDTH = 225;
            const int BRANCH_WIDTH = 168;
            const int REPOSITORY_WIDTH = 175;
            const int GUID_WIDTH = 260;

            /// <summary>
            /// The first entry is the changeset number column that
            /// CHANGESETS_CHANGESET_NUMBER_COLUMN_INDEX refers to, so it must stay at position 0.
            /// </summary>
            internal static PlasticTableColumn[] BuildColumns()
            {
                return new PlasticTableColumn[]
                {
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.ChangesetColumnName),
                        CHANGESET_NUMBER_WIDTH,
                        PlasticTableColumn.Render.NameWithChildren),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.DateChangesetColumn),
                        CREATION_DATE_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.CreatedByChangesetColumn),
                        CREATED_BY_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.CommentChangesetColumn),
                        COMMENT_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.BranchChangesetColumn),
                        BRANCH_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.Repository),
                        REPOSITORY_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.GuidChangesetColumn),
                        GUID_WIDTH,
                        PlasticTableColumn.Render.Normal),
                };
            }

            /// <summary>
            /// The comparer keys reuse the same localization names as BuildColumns, which keeps
            /// each header paired with its comparer.
            /// </summary>
            internal static Dictionary<string, IComparer<object>> BuildColumnComparers(
                IGetRepositorySpec getRepositorySpec)
            {
                Dictionary<string, IComparer<object>> result =
                    new Dictionary<string, IComparer<object>>();

                // The changeset column is compared as an Id, using the numeric ChangesetId and not
                // its displayed text.
                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.ChangesetColumnName),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.Id,
                        (r) => GetId(r)));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.DateChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.Date,
                        (r) => RepObjectInfoView.GetRepObjectInfo(r).LocalTimeStamp));

                // The author is compared by the user name that Plastic.API.GetUserName returns for
                // the owner on the current repository's server, not by the owner value stored in
                // the object.
                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CreatedByChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => Plastic.API.GetUserName(
                            getRepositorySpec.Get().Server,
                            RepObjectInfoView.GetRepObjectInfo(r).Owner)));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CommentChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => RepObjectInfoView.GetRepObjectInfo(r).Comment));

                // The branch is compared by the text form of BranchId, not by a branch name.
                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.BranchChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => GetBranch(r)));

                // Rows without their own repository all share the empty key from GetRepSpec.
                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.Repository),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => GetRepSpec(r)));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.GuidChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => RepObjectInfoView.GetRepObjectInfo(r).GUID));

                return result;
            }

            /// <summary>
            /// Assumes every row in this table unwraps to a ChangesetInfo; any other type makes the
            /// cast throw.
            /// </summary>
            static long GetId(object objectInfo)
            {
                return ((ChangesetInfo)RepObjectInfoView.GetRepObjectInfo(objectInfo)).ChangesetId;
            }


            static string GetBranch(object objectInfo)
            {
                return ((ChangesetInfo)RepObjectInfoView.GetRepObjectInfo(objectInfo)).BranchId.ToString();
            }
        }

        /// <summary>
        /// Label query table. Its name column reuses the changeset name header, and its changeset
        /// column uses the ChangesetFilterNameFormat header.
        /// </summary>
        static class Labels
        {
            const int NAME_WIDTH = 158;
            const int CREATION_DATE_WIDTH = 145;
            const int CHANGESET_NUMBER_WIDTH = 85;
            const int COMMENT_WIDTH = 280;
            const int CREATED_BY_WIDTH = 204;
            const int BRANCH_WIDTH = 140;
            const int REPOSITORY_WIDTH = 175;

            /// <summary>
            /// The header order here sets the on-screen column order; the comparer dictionary is
            /// keyed by header, so its insertion order does not matter.
            /// </summary>
            internal static PlasticTableColumn[] BuildColumns()
            {
                return new PlasticTableColumn[]
                {
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.ChangesetColumnName),
                        NAME_WIDTH,
                        PlasticTableColumn.Render.NameWithChildren),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.DateChangesetColumn),
                        CREATION_DATE_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.ChangesetFilterNameFormat),
                        CHANGESET_NUMBER_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.CommentChangesetColumn),
                        COMMENT_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.CreatedByChangesetColumn),
                        CREATED_BY_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                       PlasticLocalization.Name.BranchChangesetColumn),
                       BRANCH_WIDTH,
                       PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.Repository),
                        REPOSITORY_WIDTH,
                        PlasticTableColumn.Render.Normal),
                };
            }

            /// <summary>
            /// The label name is compared as text, the changeset as a number, and the author
            /// through the server user-name lookup, as in the changeset table.
            /// </summary>
            internal static Dictionary<string, IComparer<object>> BuildColumnComparers(
                IGetRepositorySpec getRepositorySpec)
            {
                Dictionary<string, IComparer<object>> result =
                    new Dictionary<string, IComparer<object>>();

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.ChangesetColumnName),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => GetName(r)));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.DateChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.Date,
                        (r) => RepObjectInfoView.GetRepObjectInfo(r).LocalTimeStamp));

                // The changeset column sorts by the marker's numeric Changeset value, under a
                // header that differs from the changeset table's own number column.
                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.ChangesetFilterNameFormat),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.Id,
                        (r) => GetChangeset(r)));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CommentChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => RepObjectInfoView.GetRepObjectInfo(r).Comment));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CreatedByChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => Plastic.API.GetUserName(
                             getRepositorySpec.Get().Server,
                             RepObjectInfoView.GetRepObjectInfo(r).Owner)));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.BranchChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => GetBranch(r)));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.Repository),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => GetRepSpec(r)));

                return result;
            }

            static string GetName(object objectInfo)
            {
                // The object is cast to MarkerExtendedInfo, so a label row has to be a
                // MarkerExtendedInfo.
                return ((MarkerExtendedInfo)RepObjectInfoView.GetRepObjectInfo(objectInfo)).Name;
            }

            /// <summary>
            /// Reads the changeset number that the label is applied to from the MarkerExtendedInfo.
            /// </summary>
            static long GetChangeset(object objectInfo)
            {
                return ((MarkerExtendedInfo)RepObjectInfoView.GetRepObjectInfo(objectInfo)).Changeset;
            }

            /// <summary>
            /// Label rows already carry a branch name, so unlike the changeset table no id-to-text
            /// conversion is needed.
            /// </summary>
            static string GetBranch(object objectInfo)
            {
                return ((MarkerExtendedInfo)RepObjectInfoView.GetRepObjectInfo(objectInfo)).BranchName;
            }
        }

        /// <summary>
        /// Code review query table: title, status, reviewers, comment count, creation date and
        /// author.
        /// </summary>
        static class CodeReviews
        {
            const int TITLE_WIDTH = 600;
            const int STATUS_WIDTH = 160;
            const int CREATED_BY_WIDTH = 260;
            const int CREATION_DATE_WIDTH = 190;
            const int REVIEWERS_WIDTH = 310;
            const int COMMENTS_WIDTH = 100;

            /// <summary>
            /// Status and comment-count columns are also declared with NameWithChildren rendering.
            /// The comment-count column uses the constructor that adds center alignment.
            /// </summary>
            internal static PlasticTableColumn[] BuildColumns()
            {
                return new PlasticTableColumn[]
                {
                    new PlasticTableColumn(PlasticLocalization.GetString(
                            PlasticLocalization.Name.CodeReviewTitle),
                        TITLE_WIDTH,
                        PlasticTableColumn.Render.NameWithChildren),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                            PlasticLocalization.Name.CodeReviewStatus),
                        STATUS_WIDTH,
                        PlasticTableColumn.Render.NameWithChildren),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                            PlasticLocalization.Name.CodeReviewReviewers),
                        REVIEWERS_WIDTH,
                        PlasticTableColumn.Render.ReviewerState),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                            PlasticLocalization.Name.CodeReviewComments),
                        COMMENTS_WIDTH,
                        PlasticTableColumn.Alignment.Center,
                        PlasticTableColumn.Render.NameWithChildren,
                        PlasticTableColumn.Render.NameWithChildren),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                            PlasticLocalization.Name.CodeReviewCreationDate),
                        CREATION_DATE_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                            PlasticLocalization.Name.CreatedByChangesetColumn),
                        CREATED_BY_WIDTH,
                        PlasticTableColumn.Render.Normal),
                };
            }

            /// <summary>
            /// Every key selector here except the author unwraps the row as ReviewInfo, so all rows
            /// in this table must be reviews.
            /// </summary>
            internal static Dictionary<string, IComparer<object>> BuildColumnComparers(
                IGetRepositorySpec getRepositorySpec)
            {
                Dictionary<string, IComparer<object>> result =
                    new Dictionary<string, IComparer<object>>();

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CodeReviewTitle),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => GetTitle(r)));

                // Status is ordered by its numeric StatusId, widened to long for the Id comparer,
                // not by the status text.
                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CodeReviewStatus),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.Id,
                        (r) => Convert.ToInt64(GetStatusId(r))));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CreatedByChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => Plastic.API.GetUserName(
                            getRepositorySpec.Get().Server,
                            RepObjectInfoView.GetRepObjectInfo(r).Owner)));

                // The sort key is the sum of the three counts, each floored at zero. For example,
                // 4 user comments, -1 unanswered questions and 2 unresolved changes give 4 + 0 + 2
                // = 6.
                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CodeReviewComments),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.Id,
                        (r) => Convert.ToInt64(
                            Math.Max(0, ((ReviewInfo)RepObjectInfoView.GetRepObjectInfo(r)).UserCommentsCount) +
                            Math.Max(0, ((ReviewInfo)RepObjectInfoView.GetRepObjectInfo(r)).UnansweredQuestionsCount) +
                            Math.Max(0, ((ReviewInfo)RepObjectInfoView.GetRepObjectInfo(r)).UnresolvedChangesCount))));

                // The Creation date column is ordered by the review's LocalModifiedTimeStamp, the
                // value this code reads.
                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CodeReviewCreationDate),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.Date,
                        (r) => ((ReviewInfo)RepObjectInfoView.GetRepObjectInfo(r)).LocalModifiedTimeStamp));

                // Reviewer names are joined with no separator into one string for comparison.
                // Reviewers x and y give the key "xy", and a review with no reviewer list gives an
                // empty key.
                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CodeReviewReviewers),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => string.Join(string.Empty,
                            GetReviewers(getRepositorySpec.Get(), (ReviewInfo)RepObjectInfoView.GetRepObjectInfo(r)))));

                return result;
            }

            static string GetTitle(object objectInfo)
            {
                return ((ReviewInfo)RepObjectInfoView.GetRepObjectInfo(objectInfo)).Title;
            }

            static int GetStatusId(object objectInfo)
            {
                return ((ReviewInfo)RepObjectInfoView.GetRepObjectInfo(objectInfo)).StatusId;
            }

            /// <summary>
            /// Maps each reviewer to the display name the server returns. The parameter is a
            /// RepositorySpec value despite its name, and only its Server is used.
            /// </summary>
            static IEnumerable<string> GetReviewers(
                RepositorySpec getRepositorySpec, ReviewInfo reviewInfo)
            {
                // A null reviewer list is treated as empty, so the join in the comparer produces
                // an empty string instead of failing.
                if (reviewInfo.Reviewers == null)
                    return new List<string>();

                // ConvertAll keeps the reviewer list's order, so the joined sort key depends on
                // that order as well as on the names.
                return reviewInfo.Reviewers.ConvertAll(
                    reviewerInfo => Plastic.API.GetUserName(
                        getRepositorySpec.Server, reviewerInfo.Reviewer));
            }
        }

        /// <summary>
        /// Attribute query table: name, date, comment, author and repository; the name column
        /// reuses the changeset name header.
        /// </summary>
        static class Attributes
        {
            const int NAME_COLUMN_WIDTH = 256;
            const int CREATION_DATE_COLUMN_WIDTH = 145;
            const int COMMENT_COLUMN_WIDTH = 338;
            const int CREATED_BY_COLUMN_WIDTH = 204;
            const int REPOSITORY_COLUMN_WIDTH = 175;

            /// <summary>
            /// There is no GUID or branch column here, unlike the changeset table.
            /// </summary>
            internal static PlasticTableColumn[] BuildColumns()
            {
                return new PlasticTableColumn[]
                {
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.ChangesetColumnName),
                        NAME_COLUMN_WIDTH,
                        PlasticTableColumn.Render.NameWithChildren
                    ),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.DateChangesetColumn),
                        CREATION_DATE_COLUMN_WIDTH,
                        PlasticTableColumn.Render.Normal
                    ),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.CommentChangesetColumn),
                        COMMENT_COLUMN_WIDTH,
                        PlasticTableColumn.Render.Normal
                    ),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                         PlasticLocalization.Name.CreatedByChangesetColumn),
                         CREATED_BY_COLUMN_WIDTH,
                         PlasticTableColumn.Render.Normal
                     ),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.Repository),
                        REPOSITORY_COLUMN_WIDTH,
                        PlasticTableColumn.Render.Normal
                    )
                };
            }

            /// <summary>
            /// The name key unwraps the row as AttributeInfo. The other keys use only base
            /// RepObjectInfo fields or the repository text.
            /// </summary>
            internal static Dictionary<string, IComparer<object>>
            BuildColumnComparers(IGetRepositorySpec getRepositorySpec)
            {
                Dictionary<string, IComparer<object>> result =
                    new Dictionary<string, IComparer<object>>();

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.ChangesetColumnName),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => GetName(r)
                    )
                );

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.DateChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.Date,
                        (r) => RepObjectInfoView.GetRepObjectInfo(r).LocalTimeStamp
                    )
                );

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CommentChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => RepObjectInfoView.GetRepObjectInfo(r).Comment
                    )
                );

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CreatedByChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => Plastic.API.GetUserName(getRepositorySpec.Get().Server, RepObjectInfoView.GetRepObjectInfo(r).Owner))
                 );

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.Repository),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => GetRepSpec(r)
                    )
                );

                return result;
            }

            /// <summary>
            /// Assumes every row in this table unwraps to an AttributeInfo.
            /// </summary>
            static string GetName(object objectInfo)
            {
                return ((AttributeInfo)RepObjectInfoView.GetRepObjectInfo(objectInfo)).Name;
            }
        }

        /// <summary>
        /// Shelve query table, laid out like the changeset table but with the comment second and
        /// without a branch column.
        /// </summary>
        static class Shelves
        {
            const int CHANGESET_NUMBER_COLUMN_WIDTH = 100;
            const int COMMENT_COLUMN_WIDTH = 500;
            const int CREATION_DATE_COLUMN_WIDTH = 170;
            const int OWNER_COLUMN_WIDTH = 200;
            const int REPOSITORY_COLUMN_WIDTH = 170;
            const int GUID_COLUMN_WIDTH = 300;

            /// <summary>
            /// The number column is the tree column, and its header is the changeset name header.
            /// </summary>
            internal static PlasticTableColumn[] BuildColumns()
            {
                return new PlasticTableColumn[]
                {
                    new PlasticTableColumn(
                        PlasticLocalization.GetString(PlasticLocalization.Name.ChangesetColumnName),
                        CHANGESET_NUMBER_COLUMN_WIDTH,
                        PlasticTableColumn.Render.NameWithChildren),
                    new PlasticTableColumn(
                        PlasticLocalization.GetString(PlasticLocalization.Name.CommentChangesetColumn),
                        COMMENT_COLUMN_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(
                        PlasticLocalization.GetString(PlasticLocalization.Name.DateChangesetColumn),
                        CREATION_DATE_COLUMN_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(
                        PlasticLocalization.GetString(PlasticLocalization.Name.CreatedByChangesetColumn),
                        OWNER_COLUMN_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(
                        PlasticLocalization.GetString(PlasticLocalization.Name.Repository),
                        REPOSITORY_COLUMN_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(
                        PlasticLocalization.GetString(PlasticLocalization.Name.GuidChangesetColumn),
                        GUID_COLUMN_WIDTH,
                        PlasticTableColumn.Render.Normal)
                };
            }

            internal static Dictionary<string, IComparer<object>>
                BuildColumnComparers(IGetRepositorySpec getRepositorySpec)
            {
                Dictionary<string, IComparer<object>> result =
                    new Dictionary<string, IComparer<object>>();

                // The key is the negated id, so ordering by the key puts a larger id first. For
                // example, ids 7 and 9 become -7 and -9, and -9 is lower.
                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.ChangesetColumnName),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.Id,
                        r => -GetId(r)));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CommentChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        r => RepObjectInfoView.GetRepObjectInfo(r).Comment));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.DateChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.Date,
                        r => RepObjectInfoView.GetRepObjectInfo(r).LocalTimeStamp));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CreatedByChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        r => Plastic.API.GetUserName(
                            getRepositorySpec.Get().Server,
                            RepObjectInfoView.GetRepObjectInfo(r).Owner)));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.Repository),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => GetRepSpec(r)));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.GuidChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        r => RepObjectInfoView.GetRepObjectInfo(r).GUID));

                return result;
            }

            /// <summary>
            /// Shelve rows are unwrapped as ChangesetInfo to read their numeric id.
            /// </summary>
            static long GetId(object objectInfo)
            {
                return ((ChangesetInfo)RepObjectInfoView.GetRepObjectInfo(objectInfo)).ChangesetId;
            }
        }

        /// <summary>
        /// Deleted items table: the item path, last editor, date, comment, changeset and branch of
        /// each removal.
        /// </summary>
        static class DeletedItems
        {
            const int CHANGESET_NUMBER_COLUMN_WIDTH = 130;
            const int COMMENT_COLUMN_WIDTH = 450;
            const int BRANCH_COLUMN_WIDTH = 292;
            const int DATE_MODIFIED_COLUMN_WIDTH = 145;
            const int LAST_EDITED_BY_COLUMN_WIDTH = 145;
            const int ITEM_COLUMN_WIDTH = 170;

            /// <summary>
            /// The item column is the tree column; the comment sits between the date and the
            /// changeset number.
            /// </summary>
            internal static PlasticTableColumn[] BuildColumns()
            {
                return new PlasticTableColumn[]
                {
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.Item),
                        ITEM_COLUMN_WIDTH,
                        PlasticTableColumn.Render.NameWithChildren),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.DeletedItemsLastEditedBy),
                        LAST_EDITED_BY_COLUMN_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.DeletedItemsDateModified),
                        DATE_MODIFIED_COLUMN_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    // Comment
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.CommentChangesetColumn),
                        COMMENT_COLUMN_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.ChangesetFilterNameFormat),
                        CHANGESET_NUMBER_COLUMN_WIDTH,
                        PlasticTableColumn.Render.Normal),
                    new PlasticTableColumn(PlasticLocalization.GetString(
                        PlasticLocalization.Name.BranchChangesetColumn),
                        BRANCH_COLUMN_WIDTH,
                        PlasticTableColumn.Render.Normal),
                };
            }

            /// <summary>
            /// Every key except the last editor is read from the row unwrapped as
            /// RemovedRealizationInfo. The last editor uses the base Owner field through the server
            /// user-name lookup.
            /// </summary>
            internal static Dictionary<string, IComparer<object>> BuildColumnComparers(
                IGetRepositorySpec getRepositorySpec)
            {
                Dictionary<string, IComparer<object>> result =
                    new Dictionary<string, IComparer<object>>();

                // The item is compared by its CmPath text.
                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.Item),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => GetRemovedInfo(r).CmPath));

                result.Add(
                   PlasticLocalization.GetString(PlasticLocalization.Name.DeletedItemsLastEditedBy),
                   BuildPlasticTableComparer<object>.Build(
                       PlasticTableColumn.Type.String,
                       (r) => Plastic.API.GetUserName(
                          getRepositorySpec.Get().Server,
                          RepObjectInfoView.GetRepObjectInfo(r).Owner)));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.CommentChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => GetRemovedInfo(r).Comment));

                // The changeset is taken from the removed item's DirRev and compared numerically.
                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.ChangesetFilterNameFormat),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.Id,
                        (r) => GetRemovedInfo(r).DirRev.Changeset));

                // The branch id from DirRev is resolved to a name through BranchInfoCache for the
                // current repository spec, so the sort follows branch names rather than ids.
                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.BranchChangesetColumn),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.String,
                        (r) => BranchInfoCache.GetBranch(
                            getRepositorySpec.Get(), GetRemovedInfo(r).DirRev.BranchId).Name));

                result.Add(
                    PlasticLocalization.GetString(PlasticLocalization.Name.DeletedItemsDateModified),
                    BuildPlasticTableComparer<object>.Build(
                        PlasticTableColumn.Type.Date,
                        (r) => GetRemovedInfo(r).LocalTimeStamp));

                return result;
            }

            /// <summary>
            /// Shared unwrapping step for this table; a row that is not a RemovedRealizationInfo
            /// makes the cast throw.
            /// </summary>
            static RemovedRealizationInfo GetRemovedInfo(object objectInfo)
            {
                return (RemovedRealizationInfo)RepObjectInfoView.GetRepObjectInfo(objectInfo);
            }
        }

        /// <summary>
        /// Static, so a single list serves every table in the process. It is replaced by each
        /// BuildColumns call and read by the filter builder and the font-restyling loop.
        /// </summary>
        private static List<string> mColumnNames;
    }
}
