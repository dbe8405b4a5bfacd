/*
 * Serializes a GitCommit into the text of a Git commit object and stores it through the memory
 * builder. Lines follow Git's order: the tree, the parent and each merge as further parent lines,
 * then author, committer, a blank line and the comment. The text is UTF-8 encoded before hashing.
 * The tree id comes from the caller, so the tree object has to be built first.
 */
using System;
using System.Collections.Generic;
using System.Text;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public class CommitBuilder
    {
        public CommitBuilder(MemoryObjectBuilder objBuilder)
        {
            mBuilder = objBuilder;
        }

        public ObjectId Build(
            GitCommit commit,
            string tree)
        {
            byte[] data = GetData(commit, tree);
            return mBuilder.WriteObject(GitObjectType.Commit, data, data.Length);
        }

        byte[] GetData(GitCommit commit, string tree)
        {
            StringBuilder data = new StringBuilder();

            WriteTree(data, tree);
            WriteParent(data, commit.Parent);
            WriteMerges(data, commit.Merges);
            WriteAuthor(data, AUTHOR, commit.AuthorInfo);
            // Without separate committer data, the author is written twice, once under each key.
            WriteAuthor(data, COMMITTER,
                commit.CommitterInfo != null ? commit.CommitterInfo : commit.AuthorInfo);
            WriteComment(data, commit.Comment);

            return Encoding.UTF8.GetBytes(data.ToString());
        }

        void WriteTree(StringBuilder data, string tree)
        {
            WriteRevision(data, TREE, tree);
        }

        void WriteParent(StringBuilder data, string parent)
        {
            // A missing parent or NO_REVISION writes no line; with no merges either, the result is
            // a commit without parents.
            if (parent == null || parent == ForeignRevision.NO_REVISION)
                return;

            WriteRevision(data, PARENT, parent);
        }

        void WriteMerges(StringBuilder data, IEnumerable<string> merges)
        {
            if (merges == null)
                return;

            foreach (string parent in merges)
            {
                WriteParent(data, parent);
            }
        }

        void WriteRevision(StringBuilder data, string key, string id)
        {
            data.AppendFormat("{0} {1}\n", key, id);
        }

        void WriteAuthor(
            StringBuilder data,
            string key,
            GitCommit.UserInfo userInfo)
        {
            long timestamp = GetUnixTimestampFormat(userInfo.Timestamp.UtcDateTime);
            string timezone = GetTimeZone(userInfo.Timestamp);
            string userName = userInfo.Name;
            // With no email, the address becomes the user name plus "@.(none)", so "jo" gives
            // "jo@.(none)".
            string userEmail = userInfo.Email != null ? userInfo.Email : userName + "@.(none)";

            data.AppendFormat("{0} {1} <{2}> {3} {4}\n",
                key,
                userName,
                userEmail,
                timestamp,
                timezone
            );
        }

        void WriteComment(StringBuilder data, string comment)
        {
            // The comment is appended as given, with no trailing newline added.
            data.AppendFormat("\n{0}", comment);
        }

        string GetTimeZone(DateTimeOffset timestamp)
        {
            TimeSpan offset = timestamp.Offset;
            // Hours and minutes are taken as absolute values and the sign is set separately. An
            // offset of -03:30 gives "-0330", and a zero offset gives "+0000".
            char sign = offset.Ticks < 0 ? '-' : '+';
            int hours = Math.Abs(offset.Hours);
            int minutes = Math.Abs(offset.Minutes);

            return string.Format("{0}{1:D2}{2:D2}", sign, hours, minutes);
        }

        long GetUnixTimestampFormat(DateTime timestamp)
        {
            // Whole seconds between the UTC time and UNIX_EPOCH, with fractions dropped.
            return (long)(timestamp.Subtract(UNIX_EPOCH).TotalSeconds);
        }

        const string AUTHOR = "author";
        const string COMMITTER = "committer";
        const string TREE = "tree";
        const string PARENT = "parent";

        static DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0);

        MemoryObjectBuilder mBuilder;
    }
}
