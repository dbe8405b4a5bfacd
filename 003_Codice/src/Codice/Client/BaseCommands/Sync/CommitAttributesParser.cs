/*
 * Serializes a commit's author and committer identities and timestamps into one '|'-separated
 * string, and restores them from such a string. ToString writes eight tokens in a fixed order:
 * name, email, clock ticks and offset ticks for the author, then the same four for the committer.
 * Parse reads them back purely by position, so both methods must keep the same order.
 */
using System;
using System.Text;

using Codice.Foreign;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    internal static class CommitAttributesParser
    {
        internal static string ToString(GitCommit commit)
        {
            StringBuilder commentTokens = new StringBuilder();

            commentTokens.Append(commit.AuthorInfo.Name);
            commentTokens.Append(SEPARATOR);
            commentTokens.Append(commit.AuthorInfo.Email);
            commentTokens.Append(SEPARATOR);
            // Ticks of the clock time, stored together with the offset ticks so that Parse can
            // rebuild the same DateTimeOffset.
            commentTokens.Append(commit.AuthorInfo.Timestamp.Ticks);
            commentTokens.Append(SEPARATOR);
            commentTokens.Append(commit.AuthorInfo.Timestamp.Offset.Ticks);
            commentTokens.Append(SEPARATOR);

            commentTokens.Append(commit.CommitterInfo.Name);
            commentTokens.Append(SEPARATOR);
            commentTokens.Append(commit.CommitterInfo.Email);
            commentTokens.Append(SEPARATOR);
            commentTokens.Append(commit.CommitterInfo.Timestamp.Ticks);
            commentTokens.Append(SEPARATOR);
            commentTokens.Append(commit.CommitterInfo.Timestamp.Offset.Ticks);

            return commentTokens.ToString();
        }

        /// <summary>
        /// Any string that does not split into exactly eight tokens leaves the commit untouched,
        /// including a name or email that itself contains '|'. For example, "a|b|1|0|c|d|2|0" sets
        /// both identities. Non-numeric tick tokens make long.Parse throw.
        /// </summary>
        internal static void Parse(string data, GitCommit commit)
        {
            string[] tokens = data.Split(SEPARATOR);

            if (tokens.Length != 8)
                return;

            commit.SetAuthorInfo(
                tokens[0], tokens[1], ParseDateTimeOffset(tokens[2], tokens[3]));
            commit.SetCommitterInfo(
                tokens[4], tokens[5], ParseDateTimeOffset(tokens[6], tokens[7]));
        }

        /// <summary>
        /// Rebuilds a timestamp from clock-time ticks and offset ticks. For example, offset ticks
        /// 36000000000 give a +01:00 offset.
        /// </summary>
        static DateTimeOffset ParseDateTimeOffset(
            string dateTimeTicks, string offsetTicks)
        {
            return new DateTimeOffset(
                long.Parse(dateTimeTicks),
                new TimeSpan(long.Parse(offsetTicks)));
        }

        const Char SEPARATOR = '|';
    }
}
