/*
 * Maps between branch or task names and issue tracker task ids by using the prefixes configured in
 * the extension. The shared helper strips the first configured prefix that the id starts with, and
 * reports which prefix it used.
 */
using Codice.Client.Common;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands
{
    public static class IssueTrackerExtensionTaskIdParser
    {
        public static string GetTaskIdToMarkAsOpen(
            IIssueTrackerExtension issueTrackerExtension,
            string taskId)
        {
            List<string> prefixes = issueTrackerExtension.GetBranchPrefixes();

            string usedPrefix;
            return ExtractTaskNumberUsingPrefixes(taskId, prefixes,
                out usedPrefix);
        }

        public static string GetIssueTrackerUser(
            IIssueTrackerExtension issueTrackerExtension)
        {
            string user = issueTrackerExtension.GetConfiguredUser();

            // Falls back to the current user name from UserInfo when the configuration names no
            // user.
            if (string.IsNullOrEmpty(user))
                return UserInfo.Get().GetCurrentUserName();

            return user;
        }

        /// <summary>
        /// Always puts a prefix back in front when one exists: with prefixes ["task"], both "42"
        /// and "task42" give "task42". With several prefixes and no match, the first one is used.
        /// </summary>
        public static string GetPrintableBranchName(
            IIssueTrackerExtension issueTrackerExtension,
            string taskId)
        {
            List<string> prefixes = issueTrackerExtension.GetBranchPrefixes();

            string usedPrefix;
            taskId = ExtractTaskNumberUsingPrefixes(taskId, prefixes,
                out usedPrefix);

            if (usedPrefix == string.Empty)
                if (prefixes.Count > 0)
                    usedPrefix = prefixes[0];

            return usedPrefix + taskId;
        }

        /// <summary>
        /// Prefixes are tried in list order, with case counted. Example: ["scm","task"] with
        /// "task42" returns "42" and usedPrefix "task". With no match the id comes back unchanged.
        /// usedPrefix is empty, except when there is exactly one prefix, in which case it is set to
        /// that prefix.
        /// </summary>
        internal static string ExtractTaskNumberUsingPrefixes(
            string taskId, 
            List<string> taskPrefixes,
            out string usedPrefix)
        {
            usedPrefix = string.Empty;

            if (taskPrefixes.Count == 0)
                return taskId;

            foreach (string prefix in taskPrefixes)
            {
                if (!taskId.StartsWith(prefix))
                    continue;

                usedPrefix = prefix;
                return taskId.Substring(prefix.Length);
            }

            if (taskPrefixes.Count == 1) usedPrefix = taskPrefixes[0];

            return taskId;
        }
    }
}
