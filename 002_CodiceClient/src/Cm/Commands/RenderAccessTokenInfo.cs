/*
 * Renders access token details either as Spectre.Console tables or as lines built from a user
 * format string. Callers first pass a raw format through TranslateAccessTokenFormatString, which
 * maps keywords such as {id} and {owner} to the positional indices 0 to 5 that the format methods
 * supply in a fixed order. NeedsToSolveOwner tells callers whether the owner must be resolved to a
 * display name. Owner names arrive as a dictionary keyed by SEID; where a name is missing or
 * empty, the table and multiple-token paths show the owner's raw Data instead. Dates are converted
 * from UTC to local time for display.
 */
using System;
using System.Collections.Generic;
using Spectre.Console.Rendering;

using Codice.Client.Commands;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Spectre.Console;

namespace Codice.Client.Cm.Commands
{
    internal static class RenderAccessTokenInfo
    {
        /// <summary>
        /// Keywords accepted inside braces in a user format string. The two layout keywords become
        /// a tab and a newline; the rest become format indices.
        /// </summary>
        const string TAB_KEYWORD = "tab";
        const string NEW_LINE_KEYWORD = "newline";
        const string ID_KEYWORD = "id";
        const string DESCRIPTION_KEYWORD = "description";
        const string OWNER_KEYWORD = "owner";
        const string CREATION_DATE_KEYWORD = "creationdate";
        const string EXPIRATION_DATE_KEYWORD = "expirationdate";
        const string LAST_USE_DATE_KEYWORD = "lastusedate";

        internal static void SingleAsTable(
            AccessTokenInfo accessTokenInfo,
            string solvedOwner,
            string dateFormat)
        {
            // Wraps the single resolved owner in a one-entry dictionary so that BuildTable's
            // shared lookup serves both the single and the multiple case.
            Dictionary<SEID, string> solvedOwners =
                new Dictionary<SEID, string>(1);
            solvedOwners.Add(accessTokenInfo.Owner, solvedOwner);

            IRenderable table = BuildTable(
                accessTokenInfo,
                solvedOwners,
                dateFormat);

            AnsiConsole.Write(table);
        }

        internal static void MultipleAsTable(
            List<AccessTokenInfo> accessTokenInfos,
            Dictionary<SEID, string> solvedOwner,
            string dateFormat)
        {
            foreach (AccessTokenInfo accessTokenInfo in accessTokenInfos)
            {
                IRenderable table = BuildTable(
                    accessTokenInfo,
                    solvedOwner,
                    dateFormat);

                AnsiConsole.Write(table);

                // NOTE: visual spacing between print outs.
                AnsiConsole.WriteLine();
            }
        }

        /// <summary>
        /// Expects a format that has already been translated, and prints nothing when it is empty.
        /// The argument order must match the translation indices: 0 id, 1 description, 2 owner, 3
        /// creation, 4 expiration, 5 last use. The solved owner is used as given, without the Data
        /// fallback. An expiration of DateTime.MaxValue prints the localized negative choice; the
        /// cast to object lets both ternary branches share one type.
        /// </summary>
        internal static void SingleWithFormatString(
            AccessTokenInfo accessTokenInfo,
            string solvedOwner,
            string translatedFormatString,
            ICmdNotifier notifier)
        {
            if (string.IsNullOrEmpty(translatedFormatString))
                return;

            notifier.NotifyMessage(
                string.Format(
                    translatedFormatString,
                    accessTokenInfo.Id,
                    accessTokenInfo.Description,
                    solvedOwner,
                    accessTokenInfo.UtcTimeStamp.ToLocalTime(),
                    accessTokenInfo.ExpirationUtcTimeStamp ==
                        DateTime.MaxValue ?
                            BaseCommandsLocalization.GetString(
                                BaseCommandsLocalization.Name.NegativeChoice) :
                            (object)accessTokenInfo.ExpirationUtcTimeStamp.ToLocalTime(),
                    accessTokenInfo.LastUseUtcTimeStamp.ToLocalTime()));
        }

        /// <summary>
        /// Produces the same line per token as SingleWithFormatString, except that each owner is
        /// looked up in solvedOwners and falls back to Owner.Data.
        /// </summary>
        internal static void MultipleWithFormatString(
            List<AccessTokenInfo> accessTokenInfos,
            Dictionary<SEID, string> solvedOwners,
            string translatedFormatString,
            ICmdNotifier notifier)
        {
            if (string.IsNullOrEmpty(translatedFormatString))
                return;

            foreach (AccessTokenInfo accessTokenInfo in accessTokenInfos)
            {
                string owner;
                if (!solvedOwners.TryGetValue(
                        accessTokenInfo.Owner,
                        out owner) ||
                    string.IsNullOrEmpty(owner))
                {
                    // If the owner couldn't be solved or no user format was specified,
                    // use the owner data as fallback.
                    owner = accessTokenInfo.Owner.Data;
                }

                notifier.NotifyMessage(
                    string.Format(translatedFormatString,
                        accessTokenInfo.Id,
                        accessTokenInfo.Description,
                        owner,
                        accessTokenInfo.UtcTimeStamp.ToLocalTime(),
                        accessTokenInfo.ExpirationUtcTimeStamp ==
                            DateTime.MaxValue ?
                                BaseCommandsLocalization.GetString(
                                    BaseCommandsLocalization.Name.NegativeChoice) :
                                (object)accessTokenInfo.ExpirationUtcTimeStamp.ToLocalTime(),
                        accessTokenInfo.LastUseUtcTimeStamp.ToLocalTime()));
            }
        }

        /// <summary>
        /// Example: "{id}{tab}{owner}" becomes "{0}\t{2}", and with dateFormat "yyyy-MM-dd",
        /// "{creationdate}" becomes "{3:yyyy-MM-dd}". Tab and newline are replaced first, including
        /// both braces, because they produce literal characters rather than indices. An unknown
        /// keyword stays as text in braces, and string.Format rejects it with a FormatException.
        /// </summary>
        internal static string TranslateAccessTokenFormatString(
            string formatString,
            string dateFormat)
        {
            if (string.IsNullOrEmpty(formatString))
                return string.Empty;

            // NOTE: At the moment all information is written using    
            // notifier.NotifyMessage(). When this is solved, things will    
            // get more lax about newlines (\n) and tabs (\t), but    
            // in the meantime use these keywords to print them.   

            return formatString.
                Replace("{" + TAB_KEYWORD + "}", "\t").
                Replace("{" + NEW_LINE_KEYWORD + "}", Environment.NewLine).
                // keep the closing brace so string.Format will fail when
                // encountering an invalid format key.
                Replace("{" + ID_KEYWORD, "{0").
                Replace("{" + DESCRIPTION_KEYWORD, "{1").
                Replace("{" + OWNER_KEYWORD, "{2").
                Replace("{" + CREATION_DATE_KEYWORD, GetDateFormatParam(3, dateFormat)).
                Replace("{" + EXPIRATION_DATE_KEYWORD, GetDateFormatParam(4, dateFormat)).
                Replace("{" + LAST_USE_DATE_KEYWORD, GetDateFormatParam(5, dateFormat));
        }

        /// <summary>
        /// Builds only the opening of a format item; the caller's text supplies the closing brace.
        /// Example: index 4 and format "g" give "{4:g".
        /// </summary>
        static string GetDateFormatParam(int paramIndex, string dateFormat)
        {
            return string.IsNullOrEmpty(dateFormat) ?
                "{" + paramIndex :
                "{" + paramIndex + ":" + dateFormat;
        }

        /// <summary>
        /// Matches the owner keyword before translation or the index "{2}" after it, so it can be
        /// called on either form of the string.
        /// </summary>
        internal static bool NeedsToSolveOwner(string format)
        {
            return format.IndexOf("{" + OWNER_KEYWORD + "}") >= 0 ||
                format.IndexOf("{2}") >= 0;
        }

        /// <summary>
        /// Builds a right-aligned label column and a value column with no headers or borders, one
        /// row per field, in the same order as the format indices.
        /// </summary>
        static IRenderable BuildTable(
            AccessTokenInfo accessTokenInfo,
            Dictionary<SEID, string> solvedOwners,
            string dateFormat)
        {
            Table table = new Table()
                .AddColumn(new TableColumn("Field name").
                    Alignment(Justify.Right))
                .AddColumn(new TableColumn("Field Value"));

            table.HideHeaders().Border(TableBorder.None);

            AddRow(table, BaseCommandsLocalization.Name.Id,
                accessTokenInfo.Id.ToString());

            AddRow(table, BaseCommandsLocalization.Name.Description,
                accessTokenInfo.Description);

            string owner;
            if (!solvedOwners.TryGetValue(
                    accessTokenInfo.Owner,
                    out owner) ||
                string.IsNullOrEmpty(owner))
            {
                // If the owner couldn't be solved or no user format was specified,
                // use the owner data as fallback.
                owner = accessTokenInfo.Owner.Data;
            }

            AddRow(table, BaseCommandsLocalization.Name.Owner, owner);

            AddDateRow(table, BaseCommandsLocalization.Name.CreationDate,
                accessTokenInfo.UtcTimeStamp, dateFormat);

            AddDateRow(table,
                BaseCommandsLocalization.Name.ExpirationDate,
                accessTokenInfo.ExpirationUtcTimeStamp,
                dateFormat);

            AddDateRow(table, BaseCommandsLocalization.Name.LastUseDate,
                accessTokenInfo.LastUseUtcTimeStamp, dateFormat);

            return table;
        }

        static void AddDateRow(
            Table table,
            BaseCommandsLocalization.Name key,
            DateTime value,
            string dateFormat)
        {
            // Both DateTime.MinValue and DateTime.MaxValue print the localized negative choice
            // instead of a date. Other values are converted to local time and formatted with
            // dateFormat; a null or empty format gives the default general format.
            string dateString = value == DateTime.MinValue ||
                value == DateTime.MaxValue ?
                    BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.NegativeChoice) :
                value.ToLocalTime().ToString(dateFormat);

            AddRow(table, key, dateString);
        }

        static void AddRow(
            Table table,
            BaseCommandsLocalization.Name key,
            string value)
        {
            // Labels are bold. Both label and value are escaped so that square brackets in them
            // aren't read as Spectre markup.
            table.AddRow(
                $"[bold]{BaseCommandsLocalization.GetString(key).EscapeMarkup()}[/]",
                 value.EscapeMarkup()
                );
        }
    }
}
