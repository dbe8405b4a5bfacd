/*
 * Prints an access token allow list to the console as a borderless, headerless two-column table,
 * showing each entry's name and whether the entry is a user or a group.
 */
using Codice.CM.Common;

using Codice.Client.Commands;
using System.Collections.Generic;
using Spectre.Console.Rendering;
using System;
using Spectre.Console;

namespace Codice.Client.Cm.Commands
{
    internal static class RenderAccessTokenAllowList
    {
        internal static void AllowListAsTable(
            List<SEID> seids,
            List<string> names)
        {
            IRenderable table = BuildTable(
                seids,
                names);

            AnsiConsole.Write(table);
        }

        /// <summary>
        /// seids and names are parallel lists matched by index, so names needs at least seids.Count
        /// entries. The user and group labels are localized once, before the loop. Names are
        /// markup-escaped so any brackets in them print literally.
        /// </summary>
        static IRenderable BuildTable(
            List<SEID> seids,
            List<string> names)
        {
            Table table = new Table()
                .AddColumn(new TableColumn("Name"))
                .AddColumn(new TableColumn("Type"));

            table.HideHeaders().Border(TableBorder.None);

            string userStr = CmLocalization.GetString(
                CmLocalization.Name.User);
            string groupStr = CmLocalization.GetString(
                CmLocalization.Name.Group);

            for (int i = 0; i < seids.Count; i++)
            {
                table.AddRow(
                    Markup.Escape(names[i]),
                    seids[i].IsGroup ? groupStr : userStr);
            }

            return table;
        }
    }
}
