/*
 * Turns the user's --format text for a created code review into a composite format string where
 * {0} is the review id and {1} its GUID. It also reports whether the GUID is referenced, so the
 * caller knows to request it.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;

namespace Codice.Client.Cm.Commands
{
    static class CodeReviewFormatter
    {
        internal static string GetInfoFormatString(
            string inputFormatString,
            out bool isGuidFormat)
        {
            // A missing format defaults to "{id}", which GetFormatString turns into "{0}".
            if (inputFormatString == null)
                inputFormatString = "{id}";

            string format = GetFormatString(inputFormatString);

            format = FormatString.GetInfoFormatString(format, DEFAULT_FORMAT, 586921093L, Guid.Empty);

            // The check runs on the string returned by FormatString.GetInfoFormatString, not on
            // the user's input.
            isGuidFormat = IsGuidUsed(format);

            return format;
        }

        /// <summary>
        /// Braced names become placeholders and angle-bracket names become bare indices; for
        /// example, "{guid} &lt;id&gt;" becomes "{1} 0". Empty input gives an empty string.
        /// </summary>
        static string GetFormatString(string formatString)
        {
            if (string.IsNullOrEmpty(formatString))
                return string.Empty;

            string outputString = formatString;
            foreach (string key in mFields.Keys)
            {
                outputString = outputString.Replace(
                    "{" + key + "}", "{" + mFields[key].ToString() + "}");

                outputString = outputString.Replace(
                    "<" + key + ">", mFields[key].ToString());
            }

            return outputString;
        }

        static bool IsGuidUsed(string formatString)
        {
            // Only "{1" is searched for, so "{1,10}" and "{1:...}" also count as using the GUID.
            return formatString.IndexOf("{" + mFields["guid"].ToString()) >= 0;
        }

        const string DEFAULT_FORMAT = "{0}";

        static readonly Dictionary<string, int> mFields = new Dictionary<string, int>()
        {
            {"id", 0},
            {"guid", 1},
        };
    }
}
