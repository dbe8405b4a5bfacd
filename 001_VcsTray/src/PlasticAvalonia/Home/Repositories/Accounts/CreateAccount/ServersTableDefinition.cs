/*
 * Supplies the pieces a data grid needs to show discovered servers: three columns (name, port,
 * version), a sort comparer per column, a cell renderer, a search-text function and a filter
 * function. Every part identifies a column by its localized header text, so columns, comparers,
 * renderer and filter all match on the same strings. BuildColumns must run before
 * BuildFilterFunction, because it fills the static column-name list that the filter reads.
 */
using System;
using System.Collections.Generic;

using AppUiFramework;
using AppUiFramework.DataGrid.CellPanels;

using Codice.Client.Common;

using PlasticGui;

namespace PlasticAvalonia.Home.Repositories.Accounts.CreateAccount
{
    internal static class ServersTableDefinition
    {
        internal const string NAME = "ServersTable";

        /// <summary>
        /// Set only by BuildColumns and read by BuildFilterFunction; it stays null until
        /// BuildColumns has run, and each later BuildColumns call replaces it.
        /// </summary>
        static List<string> mColumnNames;

        const Int32 PORT_COLUMN_WIDTH = 100;
        const Int32 VERSION_COLUMN_WIDTH = 100;

        internal static PlasticTableColumn[] BuildColumns()
        {
            PlasticTableColumn[] columns = new PlasticTableColumn[]
            {
                new PlasticTableColumn(
                    PlasticLocalization.GetString(PlasticLocalization.Name.NameColumn),
                    Int32.MaxValue,
                    PlasticTableColumn.Render.ImageAndText),
                new PlasticTableColumn(
                    PlasticLocalization.GetString(PlasticLocalization.Name.PortColumn),
                    PORT_COLUMN_WIDTH,
                    PlasticTableColumn.Render.Text),
                new PlasticTableColumn(
                    PlasticLocalization.GetString(PlasticLocalization.Name.VersionColumn),
                    VERSION_COLUMN_WIDTH,
                    PlasticTableColumn.Render.Text)
            };

            // Records the column names here so that a filter built afterwards matches text against
            // these same columns.
            mColumnNames = PlasticTableColumn.GetColumnNames(columns);

            return columns;
        }

        internal static Dictionary<string, IComparer<DiscoveredServer>> BuildColumnComparers()
        {
            // Keys are the localized header strings, matching the column titles; Dictionary.Add
            // throws if two headers localize to the same text.
            Dictionary<string, IComparer<DiscoveredServer>> comparerByColumn =
                new Dictionary<string, IComparer<DiscoveredServer>>();

            comparerByColumn.Add(
                PlasticLocalization.GetString(PlasticLocalization.Name.NameColumn),
                BuildPlasticTableComparer<DiscoveredServer>.Build(
                    PlasticTableColumn.Type.String,
                    (server) => server.Address));

            comparerByColumn.Add(
                PlasticLocalization.GetString(PlasticLocalization.Name.PortColumn),
                BuildPlasticTableComparer<DiscoveredServer>.Build(
                    PlasticTableColumn.Type.Int,
                    (server) => server.Port));

            comparerByColumn.Add(
                PlasticLocalization.GetString(PlasticLocalization.Name.VersionColumn),
                BuildPlasticTableComparer<DiscoveredServer>.Build(
                    PlasticTableColumn.Type.String,
                    (server) => server.Version));

            return comparerByColumn;
        }

        internal static Func<string, DiscoveredServer, PlasticTableCell> BuildCellRenderFunction()
        {
            return (tableColumn, server) =>
            {
                // Only the Name column gets a server image; any other column falls through to a
                // text-only cell.
                if (tableColumn == PlasticLocalization.GetString(PlasticLocalization.Name.NameColumn))
                {
                    return new PlasticTableCell(
                        server.Address,
                        PlasticImages.GetImage(PlasticImages.Name.ServerSmall),
                        PlasticTableCell.StyleType.Default);
                }

                // Any column that is not Name or Port, including an unknown one, shows Version
                // here, whereas GetColumnText returns an empty string for unknown columns.
                return new PlasticTableCell(
                    tableColumn == PlasticLocalization.GetString(PlasticLocalization.Name.PortColumn) ?
                    server.Port.ToString() : server.Version,
                    PlasticTableCell.StyleType.Default);
            };
        }

        internal static Func<DiscoveredServer, string> BuildSearchValueFunction()
        {
            // Search text is only the Name column's value, the Address, so port and version are
            // not matched by search.
            return (server) => GetColumnText(
                                PlasticLocalization.GetString(PlasticLocalization.Name.NameColumn),
                                server);
        }

        internal static Func<string, IList<DiscoveredServer>, IList<DiscoveredServer>> BuildFilterFunction()
        {
            // Passes the current mColumnNames reference, which is null if BuildColumns has not yet
            // been called.
            return new TableFilter<DiscoveredServer>(mColumnNames, GetColumnTextFunction()).Filter;
        }

        static Func<string, DiscoveredServer, string> GetColumnTextFunction()
        {
            return (string columnName, DiscoveredServer server) =>
            {
                return GetColumnText(columnName, server);
            };
        }

        /// <summary>
        /// The localized header strings are looked up again on every call; an unrecognized column
        /// identifier yields an empty string.
        /// </summary>
        static string GetColumnText(string columnIdentifier, DiscoveredServer server)
        {
            if (columnIdentifier == PlasticLocalization.GetString(PlasticLocalization.Name.NameColumn))
                return server.Address;

            if (columnIdentifier == PlasticLocalization.GetString(PlasticLocalization.Name.PortColumn))
                return server.Port.ToString();

            if (columnIdentifier == PlasticLocalization.GetString(PlasticLocalization.Name.VersionColumn))
                return server.Version;

            return string.Empty;
        }
    }
}
