/*
 * Defines a two-column table of security members: localized Name and Type columns, per-column
 * comparers, a cell renderer, a search function and a text filter. Columns, comparers and the
 * renderer are all keyed by the localized column titles, so those strings must match across them.
 * BuildColumns also stores the column names in a static field. TableFilter.Filter later passes
 * that field to the filter, so BuildColumns has to run before any filtering.
 */
using System.Collections.Generic;

using Avalonia.Media;

using PlasticGui;
using PlasticGui.WorkspaceWindow.Security;

using AppUiFramework;
using AppUiFramework.DataGrid.CellPanels;
using Codice.CM.Common;

namespace PlasticAvalonia.WorkspaceWindow.Security
{
    internal static class SecurityMembersTableDefinition
    {
        internal static PlasticTableColumn[] BuildColumns()
        {
            PlasticTableColumn[] columns = new PlasticTableColumn[]
            {
                new PlasticTableColumn(
                    PlasticLocalization.GetString(PlasticLocalization.Name.NameTitle),
                    USER_COLUMN_WIDTH,
                    PlasticTableColumn.Render.ImageText),
                new PlasticTableColumn(
                    PlasticLocalization.GetString(PlasticLocalization.Name.TypeTitle),
                    TYPE_COLUMN_WIDTH,
                    PlasticTableColumn.Render.Text)
            };

            // Stored for TableFilter.Filter; until this line runs, mColumnNames is null.
            mColumnNames = PlasticTableColumn.GetColumnNames(columns);

            return columns;
        }

        internal static Dictionary<string, IComparer<SecurityMember>> BuildColumnComparers()
        {
            Dictionary<string, IComparer<SecurityMember>> comparers =
                new Dictionary<string, IComparer<SecurityMember>>();

            // The Name column compares the SecurityMember objects themselves as the Object type.
            // The Type column compares the rendered type text as strings.
            comparers.Add(PlasticLocalization.GetString(PlasticLocalization.Name.NameTitle),
                BuildPlasticTableComparer<SecurityMember>.Build(
                    PlasticTableColumn.Type.Object,
                    r => r));

            comparers.Add(PlasticLocalization.GetString(PlasticLocalization.Name.TypeTitle),
                BuildPlasticTableComparer<SecurityMember>.Build(PlasticTableColumn.Type.String,
                    r => SecurityMemberView.GetColumnText(PlasticLocalization.GetString(PlasticLocalization.Name.TypeTitle), r)));

            return comparers;
        }

        internal static System.Func<string, SecurityMember, PlasticTableCell> BuildCellRenderFunction()
        {
            return delegate (string columnName, SecurityMember securityMember)
            {
                // Only the Name column gets Normal style and a member icon; every other column
                // gets Secondary style and the empty icon.
                bool isNameColumn = columnName == PlasticLocalization.GetString(PlasticLocalization.Name.NameTitle);

                return new PlasticTableCell(
                    GetColumnText(columnName, securityMember),
                    GetImageType(isNameColumn, securityMember),
                    isNameColumn ? PlasticTableCell.StyleType.Normal : PlasticTableCell.StyleType.Secondary);
            };
        }

        internal static System.Func<SecurityMember, string> BuildSearchValueFunction()
        {
            // Search matches only against the Name column text.
            return delegate (SecurityMember securityMember)
            {
                return GetColumnText(
                    PlasticLocalization.GetString(PlasticLocalization.Name.NameTitle),
                    securityMember);
            };
        }

        internal static class TableFilter
        {
            internal static IList<SecurityMember> Filter(
                string filterText,
                IList<SecurityMember> securityMembers)
            {
                // Null or empty filter text returns the input list itself, not a copy. Otherwise a
                // new list keeps the matching members in their original order.
                if (string.IsNullOrEmpty(filterText))
                    return securityMembers;

                Filter filter = new Filter(filterText);

                List<SecurityMember> result = new List<SecurityMember>();

                // One wrapper is reused and re-pointed at each member before it is matched.
                FilterableSecurityMember filterableSecurityMember = new FilterableSecurityMember();

                foreach (SecurityMember securityMember in securityMembers)
                {
                    filterableSecurityMember.SetSecurityMemberToCheck(securityMember);

                    bool bMatch = filter.IsMatch(
                        filterableSecurityMember,
                        mColumnNames);

                    if (bMatch)
                        result.Add(securityMember);
                }

                return result;
            }

            internal class FilterableSecurityMember : Filter.IFilterableRow
            {
                internal void SetSecurityMemberToCheck(SecurityMember securityMember)
                {
                    mSecurityMember = securityMember;
                }

                /// <summary>
                /// The filter asks for column text by name; this answers with the same text the
                /// table renders for that column.
                /// </summary>
                string Filter.IFilterableRow.GetColumnText(string columnName)
                {
                    return GetColumnText(columnName, mSecurityMember);
                }

                SecurityMember mSecurityMember;
            }
        }

        static Avalonia.Media.IImage GetImageType(
            bool isNameColumn,
            SecurityMember securityMember)
        {
            if (!isNameColumn)
                return PlasticImages.GetImage(PlasticImages.Name.EmptyIcon);

            // Owner is checked before IsGroup, so a member whose name equals OWNER_SEID_NAME gets
            // the owner icon even if it is a group. Other groups get the group icon, and all
            // remaining members get the plain user icon.
            if (securityMember.Name.Equals(Codice.CM.Common.SEIDConsts.OWNER_SEID_NAME))
                return PlasticImages.GetImage(PlasticImages.Name.User_Is_Owner);

            if (securityMember.IsGroup)
                return PlasticImages.GetImage(PlasticImages.Name.User_Is_Group);

            return PlasticImages.GetImage(PlasticImages.Name.User);
        }

        static string GetColumnText(string columnName, SecurityMember securityMember)
        {
            return SecurityMemberView.GetColumnText(columnName, securityMember);
        }

        internal const string NAME = "SecurityMembersTable";

        /// <summary>
        /// Static and shared by all callers, so each BuildColumns call overwrites it.
        /// </summary>
        static List<string> mColumnNames;

        const int TYPE_COLUMN_WIDTH = 150;
        const int USER_COLUMN_WIDTH = 500;
    }
}
