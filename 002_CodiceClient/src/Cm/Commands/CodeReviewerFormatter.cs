/*
 * Builds and applies the output format for listing code reviewers. The user, status and type
 * fields map to {0}, {1} and {2}. Format fills them with the reviewer's name as resolved on the
 * given server, the status name, and the word "user" or "group".
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal static class CodeReviewerFormatter
    {
        /// <summary>
        /// Null or empty input returns the table layout directly; any other input is translated and
        /// then passed to FormatString.GetInfoFormatString with the table layout and three empty
        /// values.
        /// </summary>
        internal static string GetFormat(string inputFormatString)
        {
            if (String.IsNullOrEmpty(inputFormatString))
                return TABLE_FORMAT;

            return FormatString.GetInfoFormatString(
                TranslateFormat(inputFormatString),
                TABLE_FORMAT,
                string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// The argument order must match mFields: name {0}, status {1}, type {2}.
        /// </summary>
        internal static string Format(string format, string server, CodeReviewerInfo reviewer)
        {
            return string.Format(
                format,
                UserInfo.Get().GetNameFromSeidOnServer(server, reviewer.Reviewer),
                CodeReviewOperations.GetCodeReviewStatusName(reviewer.Status),
                reviewer.Reviewer.IsGroup ? GROUP_TYPE : USER_TYPE);
        }

        static string TranslateFormat(string formatString)
        {
            // Only the exact, case-sensitive word "TABLE" selects the table layout.
            if (formatString == TABLE_KEYWORD)
                return TABLE_FORMAT;

            // {tab} and {newline} are replaced before the field names; for example,
            // "{user}{tab}{status}" becomes "{0}", a tab, then "{1}".
            string translatedFormat = formatString
                .Replace("{" + TAB_KEYWORD + "}", "\t")
                .Replace("{" + NEW_LINE_KEYWORD + "}", Environment.NewLine);

            foreach (KeyValuePair<string, int> pair in mFields)
            {
                translatedFormat = translatedFormat.Replace(
                    "{" + pair.Key + "}", "{" + pair.Value.ToString() + "}");

                translatedFormat = translatedFormat.Replace(
                    "<" + pair.Key + ">", pair.Value.ToString());
            }

            return translatedFormat;
        }

        /// <summary>
        /// The "user" key comes from USER_TYPE, the same constant Format prints for a user
        /// reviewer's type.
        /// </summary>
        static readonly Dictionary<string, int> mFields = new Dictionary<string, int>()
        {
            {USER_TYPE, 0},
            {"status", 1},
            {"type", 2},
        };

        const string TABLE_KEYWORD = "TABLE";
        const string TAB_KEYWORD = "tab";
        const string NEW_LINE_KEYWORD = "newline";

        /// <summary>
        /// Each column is preceded by a single space.
        /// </summary>
        const string TABLE_FORMAT = " {0} {1} {2}";

        const string USER_TYPE = "user";
        const string GROUP_TYPE = "group";
    }
}
