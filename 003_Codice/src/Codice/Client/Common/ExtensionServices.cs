/*
 * Extracts a task identifier from a branch name, joins task ids into comma-separated text, wraps
 * HTML encoding and decoding and URL escaping, and checks a server reply that carries a version
 * header. Task extraction first reduces the full branch name with
 * GetBranchName.FromFullBranchName. It then rejects names that lack the prefix, ignoring case, or
 * that have nothing after it. Finally it runs a regular expression whose named group TaskId holds
 * the result, and an empty string means no match.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

using Codice.Utils;

namespace Codice.Client.Common
{
    public class ExtensionServices
    {
        /// <summary>
        /// Returns -1 whenever parsing fails: when the prefix check or the regex yields an empty
        /// string, or when the digits overflow an int. With prefix "task", a branch named "task123"
        /// gives 123.
        /// </summary>
        public static int GetTaskNumberFromFullBranchName(
            string fullBranchName,
            string branchPrefix)
        {
            int taskNumber;
            if (!int.TryParse(GetTaskIdFromFullBranchName(fullBranchName, branchPrefix), out taskNumber))
            {
                return -1;
            }

            return taskNumber;
        }

        /// <summary>
        /// The pattern is the prefix followed by one or more digits. The match is not anchored, but
        /// the prefix check has already tied the name's start to the prefix, so "task42" with
        /// prefix "task" gives "42".
        /// </summary>
        public static string GetTaskIdFromFullBranchName(
            string fullBranchName,
            string branchPrefix)
        {
            return ParseFromFullBranchName(
                fullBranchName, branchPrefix,
                string.Format("{0}(?<TaskId>\\d+)", branchPrefix));
        }

        /// <summary>
        /// Allows an optional alphanumeric key and a hyphen before the digits. With prefix "task",
        /// "taskPRJ-12" gives "PRJ-12" and "task12" gives "12".
        /// </summary>
        public static string GetProjectIdAndTaskIdFromFullBranchName(
            string fullBranchName,
            string branchPrefix)
        {
            return ParseFromFullBranchName(
                fullBranchName, branchPrefix,
                string.Format("{0}(?<TaskId>([A-Za-z0-9]+-)?\\d+)", branchPrefix));
        }

        /// <summary>
        /// The decoded text is written into a StringWriter, and the finally block closes it on both
        /// the normal and the exception path.
        /// </summary>
        public static string DecodeHTMLSpecialChars(string text)
        {
            StringWriter stringWriter = new StringWriter();

            try
            {
                HttpUtility.HtmlDecode(text, stringWriter);
                return stringWriter.ToString();
            }
            finally
            {
                stringWriter.Close();
            }
        }

        public static string EncodeURL(string URL)
        {
            return URLUtils.Get().EscapeUrl(URL);
        }

        public static string EncodeHTMLSpecialChars(string text)
        {
            StringWriter stringWriter = new StringWriter();

            try
            {
                HttpUtility.HtmlEncode(text, stringWriter);
                return stringWriter.ToString();
            }
            finally
            {
                stringWriter.Close();
            }
        }

        /// <summary>
        /// A list ["a", "b"] gives "a,b", and an empty list gives an empty string.
        /// </summary>
        public static string ConcatTaskIds(System.Collections.Generic.List<string> ids)
        {
            return string.Join(TASK_SEPARATOR, ids.ToArray());
        }

        /// <summary>
        /// A separator is appended only between items, so [1, 2, 3] gives "1,2,3" with no trailing
        /// comma.
        /// </summary>
        public static string ConcatTaskIds(System.Collections.Generic.List<int> ids)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < ids.Count; i++)
            {
                sb.Append(ids[i]);
                if (i < (ids.Count - 1))
                    sb.Append(TASK_SEPARATOR);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns false when the reply is null or lacks the version marker. It throws when the
        /// first line after the marker differs from requiredVersion, or when a second line reports
        /// an unexisting user. Otherwise it returns true.
        /// </summary>
        public static bool IsValidReturnString(string returnString, string requiredVersion)
        {
            string serverVersion = GetConfigServerVersion(returnString);

            if (string.IsNullOrEmpty(serverVersion))
                return false;

            string[] returnStringArray = serverVersion.Split('\n');
            if (returnStringArray[0] != requiredVersion)
            {
                throw new Exception(string.Format(
                    "Unexpected version: {0} (expected {1})",
                    returnStringArray[0], requiredVersion));
            }

            if (returnStringArray.Length > 1 &&
                returnStringArray[1].StartsWith("Unexisting user: "))
                throw new Exception(returnStringArray[1]);

            return true;
        }

        /// <summary>
        /// Returns null for a null reply or one without the marker. Otherwise it drops as many
        /// leading characters as the marker has and trims the rest, so "Unity VCS version: 1.0"
        /// becomes "1.0".
        /// </summary>
        static string GetConfigServerVersion(string response)
        {
            if (response == null)
                return null;

            if (response.IndexOf(PLASTIC_VERSION_STRING) == -1)
                return null;

            return response.Substring(PLASTIC_VERSION_STRING.Length).Trim();
        }

        static bool HasIncorrectPrefix(string branchName, string branchPrefix)
        {
            // True when the name has no room for an id after the prefix, or when it does not start
            // with the prefix once both are lowercased.
            return branchName.Length <= branchPrefix.Length
                || !branchName.ToLower().StartsWith(branchPrefix.ToLower());
        }

        static string ParseFromFullBranchName(string fullBranchName, string branchPrefix, string pattern)
        {
            string branchName = GetBranchName.FromFullBranchName(fullBranchName);
            if (HasIncorrectPrefix(branchName, branchPrefix))
                return string.Empty;

            Match match = System.Text.RegularExpressions.Regex.Match(branchName, pattern);
            // The id is read from the named group TaskId that both callers' patterns define.
            return (match.Success) ? match.Groups["TaskId"].Value : string.Empty;
        }

        const string TASK_SEPARATOR = ",";
        const string PLASTIC_VERSION_STRING = "Unity VCS version:";
    }
}
