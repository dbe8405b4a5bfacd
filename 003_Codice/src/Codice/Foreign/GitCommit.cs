/*
 * Holds one Git commit as read during sync: the commit and parent hashes, the comment, author and
 * committer identities with timestamps, and any extra merge sources. The constructor records the
 * author with an empty email, and SetAuthorInfo can replace it later. The committer stays null
 * until SetCommitterInfo is called. Clear drops every reference once the commit is no longer
 * needed.
 */
using System;
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class GitCommit
    {
        public string Revision { get { return mRevision; } }
        public string Parent { get { return mParent; } }
        public string Comment { get { return mComment; } }
        /// <summary>
        /// Uses the author's timestamp, not the committer's. UtcDateTime removes the offset, so
        /// 10:00 at +02:00 gives the ticks of 08:00 UTC. This needs the author info, which Clear
        /// removes.
        /// </summary>
        public long UtcTicks { get { return mAuthor.Timestamp.UtcDateTime.Ticks; } }
        /// <summary>
        /// Null until the first AddMerge call.
        /// </summary>
        public IEnumerable<string> Merges { get { return mMerges; } }

        public UserInfo AuthorInfo { get { return mAuthor; } }
        public UserInfo CommitterInfo { get { return mCommitter; } }

        public GitCommit(
            string author,
            string comment,
            DateTime timestamp,
            string revision,
            string parent)
        {
            mParent = parent;
            mRevision = revision;
            mComment = comment;
            // The DateTime converts implicitly to DateTimeOffset: a Utc kind gets a zero offset,
            // and any other kind gets the local offset.
            SetAuthorInfo(author, string.Empty, timestamp);
        }

        /// <summary>
        /// Creates the list on first use, so commits without merges keep it null.
        /// </summary>
        public void AddMerge(string sourceRevision)
        {
            if (mMerges == null)
                mMerges = new List<string>();

            mMerges.Add(sourceRevision);
        }

        public void SetAuthorInfo(string name, string email, DateTimeOffset timestamp)
        {
            mAuthor = new UserInfo(name, email, timestamp);
        }

        public void SetCommitterInfo(string name, string email, DateTimeOffset timestamp)
        {
            mCommitter = new UserInfo(name, email, timestamp);
        }

        public void Clear()
        {
            mMerges = null;
            mComment = null;
            mAuthor = null;
            mCommitter = null;
            mRevision = null;
            mParent = null;
        }

        public class UserInfo
        {
            public string Name { get { return mName; } }
            public string Email { get { return mEmail; } }
            public DateTimeOffset Timestamp { get { return mTimestamp; } }

            internal UserInfo(string name, string email, DateTimeOffset timestamp)
            {
                mName = name;
                mEmail = email;
                mTimestamp = timestamp;
            }

            string mName;
            string mEmail;
            DateTimeOffset mTimestamp;
        }

        string mRevision;
        string mParent;
        List<string> mMerges;
        string mComment;
        UserInfo mAuthor;
        UserInfo mCommitter;
    }
}
