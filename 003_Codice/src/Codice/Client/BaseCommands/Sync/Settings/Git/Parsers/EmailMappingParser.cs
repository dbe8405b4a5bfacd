/*
 * Turns one "user = email" line of the email-mapping section into an author/email pair in the
 * GitConfig. The line is split at its first '='.
 */
using System;

namespace Codice.Client.BaseCommands.Sync.Settings.Git.Parsers
{
    internal static class EmailMappingParser
    {
        internal static void ReadUserEmail(string line, GitConfig config)
        {
            // The first '=' is the split point, so the email part may itself contain '='. For
            // example, "John Doe = jd" gives user "John Doe" and email "jd".
            int iEndUserField = line.IndexOf(EMAIL_SEPARATOR);
            if (iEndUserField < 0)
                throw new Exception(string.Format("Ivalid user-email mapping. Line:{0}", line));

            string user = GetUser(line, iEndUserField);
            string email = GetEmail(line, iEndUserField + 1);

            config.AddMailMapping(user, email);
        }

        static string GetUser(string line, int endUserFieldIndex)
        {
            // "=x" yields an empty user name instead of failing.
            if (endUserFieldIndex == 0)
                return string.Empty;
            return line.Substring(0, endUserFieldIndex).TrimEnd();
        }

        static string GetEmail(string line, int initEmailFieldIndex)
        {
            // "john=" yields an empty email. Because the reader trims lines, nothing follows the
            // separator.
            if (initEmailFieldIndex >= line.Length)
                return string.Empty;
            return line.Substring(initEmailFieldIndex).TrimStart();
        }

        const string EMAIL_SEPARATOR = "=";
    }
}
