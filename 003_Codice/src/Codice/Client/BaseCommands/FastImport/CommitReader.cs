/*
 * Parses one "commit" command of a fast-import stream into an ImportCommit, adds it to the shared
 * CommitCollection and keeps it as the last commit. Process works in two passes over the lines.
 * The first reads the header: mark, author, committer, message, with original-oid and encoding
 * lines skipped. The second reads parents ("from", "merge") and M, D, R, C changes until a line
 * fits neither. Parent marks are checked against commits collected so far and the optional mark
 * map. Blob marks are checked against the BlobCollection. The Ignore methods and the stats-only
 * flag relax those checks, so they must be called before Process.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.FastCommon;
using Codice.Client.BaseCommands.Import;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.FastImport
{
    /// <summary>
    /// Reads a "commit" command with its mark, author, committer, message, parents ("from",
    /// "merge") and file changes (M, D, R, C). A parent mark must belong to a commit read before or
    /// to one imported earlier (the import marks), unless missing changesets are ignored; a blob
    /// mark must belong to a blob read before, unless marks are ignored (made-up data).
    /// </summary>
    class CommitReader : CommandReader
    {
        internal CommitReader(
            CommentReader commentReader,
            MarkReader markReader,
            CommitCollection commitCollection,
            BlobCollection blobCollection,
            ICmdNotifier notifier,
            bool bTransformMasterToMain,
            bool bStatsOnly)
        {
            mCommentReader = commentReader;
            mMarkReader = markReader;
            mCommitCollection = commitCollection;
            mBlobCollection = blobCollection;
            mNotifier = notifier;
            mbTransformMasterToMain = bTransformMasterToMain;
            mbStatsOnly = bStatsOnly;
        }

        /// <summary>
        /// Without this map, a parent mark counts as known only if its commit was read earlier in
        /// this stream.
        /// </summary>
        internal void SetChangesetMarks(MarkCsetMap markCsetMap)
        {
            mMarkCsetMap = markCsetMap;
        }

        /// <summary>
        /// Skips the check in ReadModified that a referenced blob mark was read, so M lines may
        /// point at blobs that are not in the stream.
        /// </summary>
        internal void IgnoreMarks()
        {
            mbIgnoreMarks = true;
        }

        /// <summary>
        /// Turns an unknown parent mark from an exception into a notifier message; the mark is
        /// still stored on the commit.
        /// </summary>
        internal void IgnoreMissingChangesets()
        {
            mbIgnoreMissingChangesets = true;
        }

        /// <summary>
        /// Null until a commit has been processed; afterwards it holds the commit most recently
        /// added to the collection.
        /// </summary>
        internal Commit GetLastCommit()
        {
            return mLastCommit;
        }

        internal override bool Process(ImportFileReader reader)
        {
            string line = reader.GetCurrentLine();

            // Returning false without reading leaves the current line for another command reader
            // to try.
            if (!line.StartsWith(COMMIT_PREFIX))
                return false;

            // The current line was not read through NextLine, so it is remembered here for the
            // error trail.
            Remember(line);

            ImportCommit commit = new ImportCommit();
            // For example, "commit refs/heads/master" gives the branch "master", or "main" when
            // the transform is on.
            commit.BranchName = GetBranchName(line.Substring(COMMIT_PREFIX.Length).Trim());

            line = NextLine(reader);

            // A line that is neither a header line nor a parent or change line ends the header
            // loop. The same line then ends the commit in the next loop.
            while (!IsChangesStart(line))
            {
                if (mMarkReader.IsMark(line))
                    commit.CsetMark = mMarkReader.Read(line);
                else if (line.StartsWith(AUTHOR_PREFIX))
                    ReadAuthor(commit, line.Substring(AUTHOR_PREFIX.Length));
                else if (line.StartsWith(COMMITTER_PREFIX))
                    ReadCommitter(commit, line.Substring(COMMITTER_PREFIX.Length));
                else if (line.StartsWith(DATA_PREFIX))
                    commit.Comment = mCommentReader.Read(reader);
                else if (!line.StartsWith(ORIGINAL_OID_PREFIX) && !line.StartsWith(ENCODING_PREFIX))
                    break;

                line = NextLine(reader);
            }

            // Parents and changes may be mixed in any order; each "from" replaces the earlier one
            // and each "merge" adds a source.
            while (true)
            {
                if (line.StartsWith(FROM_PREFIX))
                    commit.FromMark = ReadParentMark(line.Substring(FROM_PREFIX.Length), commit);
                else if (line.StartsWith(MERGE_PREFIX))
                    AddMerge(commit, line.Substring(MERGE_PREFIX.Length));
                else if (!ReadChange(commit, line))
                    break;

                // At end of stream the last line was consumed as a parent or change, so the loop
                // stops without reading further.
                if (reader.Eof)
                    break;

                line = NextLine(reader);
            }

            // The commit is added only once it is fully read, so later commits can name its mark
            // as a parent.
            mCommitCollection.AddCommit(commit);
            mLastCommit = commit;
            return true;
        }

        /// <summary>
        /// Only the "refs/heads/" prefix is stripped: "refs/heads/dev" gives "dev", and any other
        /// ref name is kept whole.
        /// </summary>
        string GetBranchName(string refName)
        {
            string name = refName.StartsWith(HEADS_PREFIX) ?
                refName.Substring(HEADS_PREFIX.Length) : refName;

            if (mbTransformMasterToMain && name == MASTER_BRANCH)
                return MAIN_BRANCH;

            return name;
        }

        /// <summary>
        /// The author's time is used only while no time is set. A committer line always overwrites
        /// it, so the committer's time wins whichever line comes first.
        /// </summary>
        static void ReadAuthor(Commit commit, string identity)
        {
            commit.Author = ParseName(identity);

            if (commit.UtcTicks == 0)
                commit.UtcTicks = ParseUtcTicks(identity);
        }

        static void ReadCommitter(Commit commit, string identity)
        {
            commit.Committer = ParseName(identity);
            commit.UtcTicks = ParseUtcTicks(identity);
        }

        static bool IsChangesStart(string line)
        {
            return line.StartsWith(FROM_PREFIX) || line.StartsWith(MERGE_PREFIX) ||
                line.StartsWith("M ") || line.StartsWith("D ") ||
                line.StartsWith("R ") || line.StartsWith("C ");
        }

        /// <summary>
        /// "merge :5" gives a Normal source 5, and "merge :5 :3" gives an Interval source 5 with
        /// base 3. Any further marks are ignored.
        /// </summary>
        void AddMerge(Commit commit, string marks)
        {
            string[] parts = marks.Trim().Split(' ');

            Commit.MergeSource source = new Commit.MergeSource();
            source.Type = Commit.MergeType.Normal;
            source.Source = ReadParentMark(parts[0], commit);

            if (parts.Length > 1)
            {
                source.Type = Commit.MergeType.Interval;
                source.Base = ReadParentMark(parts[1], commit);
            }

            if (commit.MergeMarks == null)
                commit.MergeMarks = new List<Commit.MergeSource>();

            commit.MergeMarks.Add(source);
        }

        /// <summary>
        /// In stats-only mode any mark is accepted unchecked.
        /// </summary>
        int ReadParentMark(string markRef, Commit commit)
        {
            int mark = ParseMark(markRef.Trim());

            if (mbStatsOnly || IsKnownChangeset(mark))
                return mark;

            string message = string.Format(
                "The commit :{0} on {1} refers to the mark :{2}, which is not a known changeset",
                commit.CsetMark, commit.BranchName, mark);

            // For example, commit :9 on "dev" naming mark :4 gives "The commit :9 on dev refers to
            // the mark :4, which is not a known changeset".
            if (!mbIgnoreMissingChangesets)
                throw new Exception(message);

            mNotifier.NotifyMessage(message);
            return mark;
        }

        bool IsKnownChangeset(int mark)
        {
            if (mCommitCollection.ContainsCommitWithGivenMark(mark))
                return true;

            return mMarkCsetMap != null &&
                mMarkCsetMap.GetCsetIdFromMark(mark) != MarkCsetMap.NON_EXISTING_CSETID;
        }

        /// <summary>
        /// A change line needs a letter followed by a space. Anything else, including an empty line
        /// at end of stream, returns false and ends the commit.
        /// </summary>
        bool ReadChange(ImportCommit commit, string line)
        {
            if (line.Length < 2 || line[1] != ' ')
                return false;

            int pos = 2;

            switch (line[0])
            {
                case 'M':
                    commit.AddChange(ReadModified(line, pos));
                    return true;

                case 'D':
                    Commit.Deleted deleted = new Commit.Deleted();
                    deleted.Path = ReadLastPath(line, pos);
                    commit.AddChange(deleted);
                    return true;

                case 'R':
                    Commit.Renamed renamed = new Commit.Renamed();
                    renamed.SrcPath = ReadPath(line, ref pos);
                    renamed.DstPath = ReadLastPath(line, pos);
                    commit.AddChange(renamed);
                    return true;

                case 'C':
                    ImportCommit.Copied copied = new ImportCommit.Copied();
                    copied.SrcPath = ReadPath(line, ref pos);
                    copied.DstPath = ReadLastPath(line, pos);
                    commit.AddChange(copied);
                    return true;
            }

            return false;
        }

        /// <summary>
        /// "M mode :mark path": the mode is octal (100644, 100755, 120000) and is kept as its
        /// value. A data reference that is a SHA instead of a mark gives no content.
        /// </summary>
        ImportCommit.ModifiedContent ReadModified(string line, int pos)
        {
            // Every M line is counted, including those with a SHA reference; those are counted
            // again below.
            FastImportCmdImpl.mModifiedFilesCount++;

            // For "M 100644 :7 src/a b.txt", pos is 2 and modeEnd is 8, so mode is "100644".
            // refEnd is 11, so dataRef is ":7" and pos becomes 12. The path is then the rest of
            // the line, "src/a b.txt".
            int modeEnd = line.IndexOf(' ', pos);
            string mode = line.Substring(pos, modeEnd - pos);

            int refEnd = line.IndexOf(' ', modeEnd + 1);
            string dataRef = line.Substring(modeEnd + 1, refEnd - modeEnd - 1);

            pos = refEnd + 1;

            ImportCommit.ModifiedContent result = new ImportCommit.ModifiedContent();
            // Base-8 parse: "100644" becomes 33188.
            result.Chmod = Convert.ToInt32(mode, 8);
            result.Path = ReadLastPath(line, pos);
            // This default stays when the data reference is not a mark.
            result.Blob = BlobCollection.NO_DATA_BLOB;

            if (!dataRef.StartsWith(":"))
            {
                FastImportCmdImpl.mModifiedWithSHACount++;
                return result;
            }

            result.Blob = ParseMark(dataRef);

            // The blob must already be in the collection, so blob commands have to come before the
            // commits that use them.
            if (!mbIgnoreMarks && !mBlobCollection.Exists(result.Blob))
            {
                throw new Exception(string.Format(
                    "The file {0} refers to the blob :{1}, which was not read", result.Path, result.Blob));
            }

            return result;
        }

        readonly CommentReader mCommentReader;
        readonly MarkReader mMarkReader;
        readonly CommitCollection mCommitCollection;
        readonly BlobCollection mBlobCollection;
        readonly ICmdNotifier mNotifier;
        readonly bool mbTransformMasterToMain;
        readonly bool mbStatsOnly;

        MarkCsetMap mMarkCsetMap;
        bool mbIgnoreMarks;
        bool mbIgnoreMissingChangesets;
        Commit mLastCommit;

        const string COMMIT_PREFIX = "commit ";
        const string AUTHOR_PREFIX = "author ";
        const string COMMITTER_PREFIX = "committer ";
        const string DATA_PREFIX = "data ";
        const string FROM_PREFIX = "from ";
        const string MERGE_PREFIX = "merge ";
        const string ORIGINAL_OID_PREFIX = "original-oid ";
        const string ENCODING_PREFIX = "encoding ";
        const string HEADS_PREFIX = "refs/heads/";
        const string MASTER_BRANCH = "master";
        const string MAIN_BRANCH = "main";
    }
}
