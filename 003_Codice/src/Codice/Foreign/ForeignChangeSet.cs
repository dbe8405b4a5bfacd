/*
 * Holds the metadata and change list of one changeset read from a foreign system. Every value is
 * set at construction and exposed read-only. Clear later drops the reference-typed data, while
 * revision, parent and timestamp stay readable.
 */
using System;
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class ForeignChangeset
    {
        public int Revision { get { return mRevision; } }
        public int Parent { get { return mParent; } }
        public string Comment { get { return mComment; } }
        public string Author { get { return mAuthor; } }
        public DateTime Timestamp { get { return mTimestamp; } }
        /// <summary>
        /// Converts the stored timestamp to UTC before taking ticks. ToUniversalTime treats a
        /// timestamp of Unspecified kind as local, so a local 10:00 in UTC+2 yields the ticks of
        /// 08:00 UTC.
        /// </summary>
        public long UtcTicks { get { return mTimestamp.ToUniversalTime().Ticks; } }
        public List<ForeignChange> Changes { get { return mChanges; } }
        public string Root { get { return mRoot; } }

        /// <summary>
        /// Leaves the parent at -1.
        /// </summary>
        public ForeignChangeset(
            string author,
            string comment,
            DateTime timestamp,
            List<ForeignChange> changes,
            string root,
            int revision)
            : this(author, comment, timestamp, changes, root, revision, -1)
        {
        }

        public ForeignChangeset(
            string author,
            string comment,
            DateTime timestamp,
            List<ForeignChange> changes,
            string root,
            int revision,
            int parent)
        {
            mAuthor = author;
            mComment = comment;
            mTimestamp = timestamp;
            mRoot = root;
            mChanges = changes;
            mParent = parent;
            mRevision = revision;
        }

        /// <summary>
        /// Releases the change list, comment, author and root, after which those properties return
        /// null; the numeric fields and the timestamp are kept.
        /// </summary>
        public void Clear()
        {
            mChanges = null;
            mComment = null;
            mAuthor = null;
            mRoot = null;
        }

        int mRevision;
        int mParent;
        string mRoot;
        DateTime mTimestamp;
        string mComment;
        string mAuthor;
        List<ForeignChange> mChanges;
    }
}
