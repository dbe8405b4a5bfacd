/*
 * Data types for an imported commit: branch, comment, timestamp, author and committer, marks
 * linking it to its parent and merge sources, and an ordered list of changes. Changes can be
 * modifications with an optional Chmod, deletions and renames. Content modifications with a blob
 * mark and copies exist only in ImportCommit. ChangeApplier logs changes through their ToString
 * forms.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Import
{
    public abstract class Commit
    {
        public abstract class Change
        {
        }

        public class ModifiedContent : Modified
        {
            public override string ToString()
            {
                return string.Format("M {0}", Path);
            }
        }

        public abstract class Modified : Change
        {
            public string Path;
            /// <summary>
            /// -1 means no permission value was given; ChangeApplier and AttrChecker then leave the
            /// protection undefined.
            /// </summary>
            public int Chmod = -1;
        }

        public class Deleted : Change
        {
            public string Path;
            public override string ToString()
            {
                return string.Format("D {0}", Path);
            }
        }

        public class Renamed : Change
        {
            public string SrcPath;
            public string DstPath;

            public override string ToString()
            {
                return string.Format("R \"{0}\" \"{1}\"", SrcPath, DstPath);
            }

            /// <summary>
            /// Set by ChangeApplier when the rename is pushed back onto the pending stack, so later
            /// repositionings step past it.
            /// </summary>
            public bool Repositioned = false;
        }

        internal enum MergeType
        {
            Normal = 0,
            Interval = 1
        }

        internal class MergeSource
        {
            internal MergeType Type;
            /// <summary>
            /// -1 marks a source or base that was not set.
            /// </summary>
            internal int Source = DEFAULT_MARK;
            internal int Base = DEFAULT_MARK;
        }

        /// <summary>
        /// Creates the list on the first add, so Changes stays null for a commit with no changes,
        /// which ChangeApplier.ApplyChanges treats as an empty changeset.
        /// </summary>
        internal void AddChange(Change c)
        {
            if (Changes == null)
                Changes = new List<Change>();
            Changes.Add(c);
        }

        internal string BranchName;
        internal string Comment;
        internal long UtcTicks;
        internal string Author;
        internal string Committer;

        internal int CsetMark = DEFAULT_MARK;
        internal long CsetId = DEFAULT_CSET_ID;
        internal int FromMark = DEFAULT_MARK;
        internal List<MergeSource> MergeMarks = null;
        internal List<Change> Changes = null;

        const int DEFAULT_MARK = -1;
        const long DEFAULT_CSET_ID = -1;
    }

    internal class ImportCommit : Commit
    {
        public class ModifiedContent : Commit.ModifiedContent
        {
            /// <summary>
            /// Mark of the blob that holds this content.
            /// </summary>
            public int Blob;

            public bool UploadData = true;
        }

        /// <summary>
        /// A copy from SrcPath to DstPath; AttrChecker registers it under DstPath.
        /// </summary>
        public class Copied : Change
        {
            public string SrcPath;
            public string DstPath;

            public override string ToString()
            {
                return string.Format("C \"{0}\" \"{1}\"", SrcPath, DstPath);
            }
        }
    }
}
