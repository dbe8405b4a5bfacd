/*
 * Writes changesets and labels as a git fast-import stream through a shared FileWriter. For each
 * changeset, Print first emits blob records for new file revisions, then the commit header, then
 * one file command per difference, and finally a reset that points the branch ref at the new
 * commit. A Marks object numbers blobs and commits, continuing from the highest mark already in
 * the MarkCsetMap. Revisions that already have a blob mark are not downloaded or written again, so
 * later commits only refer to them by mark. Labels become tag records that point at the mark of
 * their changeset.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.Client.BaseCommands.FastCommon;
using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Import;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Common.Merge;

namespace Codice.Client.BaseCommands.FastExport
{
    internal class FastExportPrinter : Printer
    {
        internal FastExportPrinter(
            RepositoryInfo repInfo,
            FileWriter writer,
            MarkCsetMap csetMap,
            bool bCreateEmptyData,
            List<BranchInfo> branches,
            string branchSeparator)
        {
            mRepInfo = repInfo;
            mWriter = writer;
            // Mark numbering continues from the map's highest existing value, so marks stay unique
            // across runs that share the same MarkCsetMap.
            mMarks = new Marks(csetMap);
            mbCreateEmptyData = bCreateEmptyData;
            mBranches = branches;
            mBranchSeparator = branchSeparator;
        }
        
        public override void Print(
            FastExportCmdImpl.FastExportChangeset csInfo,
            FastExportCmdImpl.FastExportChangeset parentCsInfo,
            List<FastExportCmdImpl.Merge> merges,
            List<Difference> diffs)
        {
            // Blobs must come before the commit, because each M line in the commit refers to a
            // blob mark that has to exist already.
            if (diffs.Count>0)
            {
                WriteBlobs(diffs);
            }

            PrintChangesetHeader(csInfo, parentCsInfo, merges);

            PrintDiffs(csInfo, diffs);

            // After the commit, the branch ref is reset to the commit's own mark, which moves the
            // ref to the newly written commit.
            mWriter.WriteLineFormatted(
                "reset refs/heads/{0}", GetBranchName(csInfo.BranchName));
            mWriter.WriteLineFormatted(
                "from :{0}", mMarks.GetCsetMark(csInfo));
        }

        /// <summary>
        /// Writes a tag record for a label; a label whose changeset is not in the list is logged
        /// and skipped, and nothing is written for it.
        /// </summary>
        public override void PrintLabelHeader(
            MarkerInfo label, FastExportCmdImpl.ChangesetList changesets)
        {
            FastExportCmdImpl.FastExportChangeset csetInfo =
                changesets.FindChangeset(label.Changeset);

            if (csetInfo == null)
            {
                mLog.WarnFormat(
                    "Discarding label {0} because cs:{1} can't be found",
                    label.Name, label.Changeset);

                return;
            }

            // GetCsetMark hands out a new mark if this changeset has none yet.
            long csMarkId = mMarks.GetCsetMark(csetInfo);

            if (csMarkId == -1)
            {
                mLog.WarnFormat(
                    "Discarding label {0} because cs:{1}@{2} wasn't processed",
                    label.Name, csetInfo.ChangesetId, csetInfo.BranchName);

                return;
            }

            mWriter.WriteUTF8(string.Format("tag {0}", label.Name));
            mWriter.WriteEOL();
            mWriter.WriteLineFormatted("from :{0}", csMarkId.ToString());

            string gitRawTime = GetGitRawTime(label.UtcTimeStamp);
            // The owner's resolved name is used for both the name and the email field of the
            // tagger line.
            string tmpAuthor = UserInfo.Get().GetNameFromSeidOnServer(
                mRepInfo.Server, label.Owner);

            mWriter.WriteLineFormatted("tagger {0} <{1}> {2}",
                tmpAuthor, tmpAuthor, gitRawTime);

            string tmpComment = label.Comment;

            if (tmpComment == null)
                tmpComment = string.Empty;

            if (tmpComment.Length > 0)
            {
                tmpComment += '\0';
            }

            WriteComment(tmpComment);
        }

        /// <summary>
        /// Writes a rename command with both paths in double quotes and the leading slash removed.
        /// </summary>
        protected override void PrintMoved(DiffMoved moved)
        {
            mWriter.Write("R \"");
            mWriter.WriteUTF8(GetPath(moved.SrcPath));
            mWriter.Write("\" \"");
            mWriter.WriteUTF8(GetPath(moved.DstPath));
            mWriter.WriteLine("\"");
        }

        protected override void PrintDeleted(Difference delete)
        {
            mWriter.Write("D ");
            mWriter.WriteUTF8(GetPath(delete.Path));
            mWriter.WriteEOL();
        }

        protected override void PrintAdded(Difference diff)
        {
            DoPrintChanged(diff);
        }

        protected override void PrintLoaded(Difference diff)
        {
           DoPrintChanged(diff);
        }

        protected override void PrintChanged(Difference diff)
        {
           DoPrintChanged(diff);
        }

        /// <summary>
        /// Directories get no file command, because the stream tracks files only. The file mode
        /// comes from the item's protection bits as an octal string, and symlinks are flagged so
        /// they get a link mode. The blob is referenced by the mark that WriteBlobs recorded for
        /// this revision id; GetExistingRevMark gives -1 when the revision has none.
        /// </summary>
        void DoPrintChanged(Difference diff)
        {
            if (diff.IsDirectory) return;

            String fsProtection = FSProtectionConverter.GetOctalStringFromDecimalValue(
                diff.ItemFSProtection, diff.RevInfo.Type == EnumRevisionType.enSymLink);

            mWriter.Write(string.Format(
                "M {0} :{1} ",
                fsProtection, mMarks.GetExistingRevMark(diff.RevInfo.Id)));

            mWriter.WriteUTF8(GetPath(diff.Path));
            mWriter.WriteEOL();
        }

        /// <summary>
        /// Collects every added or changed file revision that has no blob mark yet. Each one gets a
        /// fresh mark and a temporary file, and its download is queued, unless empty data was
        /// requested. The queued downloads run together in DownloadAll, and only after that are the
        /// symlink blobs re-encoded and all blobs copied into the stream.
        /// </summary>
        void WriteBlobs(List<Difference> diffs)
        {
            List<Blob> blobs = new List<Blob>();

            List<Difference> added_modified = GetAddedAndModified(diffs);

            FileDownloader downloader =
                new FileDownloader(
                    Codice.Client.Common.ClientConfig.Get().GetDownloadPoolSize(), false, false, null);

            List<Blob> symlinks = new List<Blob>();

            foreach (DiffChanged node in added_modified)
            {
                if (node.IsDirectory)
                    continue;

                // A revision shared by several changesets is exported only once, and later commits
                // reuse its mark.
                if (mMarks.RevMarkExists(node))
                    continue;

                Blob blob = new Blob();
                blob.Mark = mMarks.GetNewRevMark(node);
                blob.Path = BaseServices.GetTmpFilePathWithExtension(".export");

                if (!mbCreateEmptyData)
                {
                    // The item handler is fetched lazily on the first download and then reused for
                    // the rest of the printer's life.
                    if (mItemHandler == null)
                        mItemHandler = CmConnection.Get().GetItemHandler(mRepInfo.Server);

                    downloader.Download(
                        mRepInfo.Server,
                        mRepInfo.Id,
                        node.RevInfo.Id,
                        node.RevInfo.Size,
                        node.RevInfo.Hash,
                        node.RevInfo.Type,
                        blob.Path,
                        mItemHandler);

                    if (node.RevInfo.Type == EnumRevisionType.enSymLink)
                        symlinks.Add(blob);
                }

                blobs.Add(blob);
            }

            if(!mbCreateEmptyData)
            {
                // The symlink files can only be adjusted once this call has filled them.
                downloader.DownloadAll();

                foreach(Blob blob in symlinks)
                    AdjustSymlinkBlob(blob);
            }

            CopyBlobs(blobs);
        }

        List<Difference> GetAddedAndModified(List<Difference> diffs)
        {
            List<Difference> result = new List<Difference>();

            foreach (Difference diff in diffs)
            {
                if (diff.Status != Difference.DiffNodeStatus.Added &&
                    diff.Status != Difference.DiffNodeStatus.Changed)
                    continue;
                result.Add(diff);
            }
            return result;
        }

        /// <summary>
        /// Writes the commit, mark, author, committer, message, parent and merge lines. The message
        /// is rebuilt on csInfo itself, so the caller's object keeps the new text. For example,
        /// changeset 42, first in a branch with the comment "fix", and original comment "init"
        /// gives "Changeset: 42 Branch comment: [fix] init".
        /// </summary>
        void PrintChangesetHeader(
            FastExportCmdImpl.FastExportChangeset csInfo,
            FastExportCmdImpl.FastExportChangeset csInfoParent,
            List<FastExportCmdImpl.Merge> merges)
        {
            mWriter.WriteUTF8(string.Format(
                "commit refs/heads/{0}", GetBranchName(csInfo.BranchName)));
            mWriter.WriteEOL();
            mWriter.WriteLineFormatted("mark :{0}", mMarks.GetCsetMark(csInfo).ToString());

            string gitRawTime = GetGitRawTime(csInfo.UtcTimeStamp);
            string tmpOwner = UserInfo.Get().GetNameFromSeidOnServer(
                mRepInfo.Server, csInfo.Owner);

            mWriter.WriteUTF8(string.Format(
                "author {0} <{1}> {2}", tmpOwner, tmpOwner, gitRawTime));
            mWriter.WriteEOL();

            mWriter.WriteUTF8(string.Format(
                "committer {0} <{1}> {2}", tmpOwner, tmpOwner, gitRawTime));
            mWriter.WriteEOL();

            string tmpComment = csInfo.Comment;

            csInfo.Comment = "Changeset: " + csInfo.ChangesetId.ToString();

            if(csInfo.bFirstInBranch)
            {
                csInfo.Comment += string.Format(" Branch comment: [{0}]",
                    GetBranchComment(csInfo.BranchId));
            }

            csInfo.Comment = csInfo.Comment + " " + tmpComment;

            WriteComment(csInfo.Comment);

            // A missing parent or a parent that is changeset 0 leaves out the from line, so the
            // commit starts a history with no parent.
            if (csInfoParent != null && !IsChangeset0(csInfoParent))
                mWriter.WriteLineFormatted(
                    "from :{0}", mMarks.GetCsetMark(csInfoParent));

            foreach (FastExportCmdImpl.Merge merge in merges)
            {
                // Merge sources that never got a mark were not exported; they are logged and
                // skipped instead of producing a dangling merge line.
                long markId = mMarks.GetExistingCsetMark(merge.SrcCset);

                if (markId == -1)
                {
                    FastExportCmdImpl.LogChangesetDiscarded(
                        merge.SrcCset, csInfo);

                    continue;
                }

                mWriter.WriteLineFormatted(
                    "merge :{0}", markId.ToString());
            }
        }

        bool IsChangeset0(FastExportCmdImpl.FastExportChangeset csInfoParent)
        {
            return FastExportCmdImpl.IsChangeset0(csInfoParent);
        }

        /// <summary>
        /// An empty comment still gets its data header but no trailing line break.
        /// </summary>
        void WriteComment(string comment)
        {
            mWriter.WriteSizeUTF8("data ", comment);
            if (comment.Length > 0)
                mWriter.WriteEOL();
        }

        /// <summary>
        /// Each blob becomes a blob record, a mark line, a data length, and then the raw bytes.
        /// With empty data requested, the length is 0 and no bytes follow. The temporary file is
        /// deleted after each blob is copied.
        /// </summary>
        void CopyBlobs(List<Blob> blobs)
        {
            foreach (Blob blob in blobs)
            {
                mWriter.WriteLineFormatted("blob", "");
                mWriter.WriteLineFormatted("mark :{0}", blob.Mark.ToString());

                if (mbCreateEmptyData)
                {
                    mWriter.WriteLineFormatted(
                        "data {0}", 0);

                }
                else
                {
                    FileInfo info = new FileInfo(blob.Path);
                    mWriter.WriteLineFormatted(
                        "data {0}", info.Length.ToString());
                    // The flush pushes the buffered header text out before the raw file bytes are
                    // copied behind it.
                    mWriter.Flush();

                    Stream stream = info.OpenRead();

                    mWriter.CopyStream(stream);

                    stream.Close();
                }
                mWriter.WriteLine("");

                BaseServices.DeleteTmpFile(blob.Path);
            }
        }

        string GetBranchName(string brName)
        {
            // Drops the first character and replaces each remaining slash; for example
            // "/main/task" with separator "-" becomes "main-task".
            return brName.Substring(1).Replace("/", mBranchSeparator);
        }

        string GetGitRawTime(DateTime utc)
        {
            // local timezone offset as '+HHMM' or '-HHMM', eg: '-0800' for PST
            string timezone = utc.ToLocalTime().ToString("zzzz").Replace(":","");

            // For example, a UTC time of 1970-01-02 00:00 on a machine at +01:00 gives "86400
            // +0100".
            return string.Format("{0} {1}", GetRawTime(utc), timezone);
        }

        // time since epoch:
        int GetRawTime(DateTime utc)
        {
            // The count of whole seconds since 1970-01-01 is truncated to a 32-bit value.
            return
                (Int32)(utc - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        string GetPath(string path)
        {
            if (path.StartsWith("/"))
                path = path.Substring(1);

            return path;
        }

        /// <summary>
        /// Returns an empty string when no branch list was given or when no branch has that id.
        /// </summary>
        string GetBranchComment(long brId)
        {
            if (mBranches == null)
                return string.Empty;

            foreach (BranchInfo binfo in mBranches)
                if (binfo.Id == brId)
                    return binfo.Comment;

            return string.Empty;
        }

        string ReadSymlinkBlob(Blob blob)
        {
            FileInfo info = new FileInfo(blob.Path);

            byte[] data = new byte[info.Length];

            using (Stream stream = info.OpenRead())
            {
                stream.Read(data, 0, (int)info.Length);
            }

            // The downloaded symlink content is decoded as UTF-16.
            return System.Text.Encoding.Unicode.GetString(data, 0, data.Length);
        }

        /// <summary>
        /// Rewrites the symlink blob in place, using StreamWriter's default UTF-8 encoding, so the
        /// blob holds the link target as UTF-8 text.
        /// </summary>
        void AdjustSymlinkBlob(Blob blob)
        {
            string content = ReadSymlinkBlob(blob);

            using (FileStream fs = new FileStream(blob.Path, FileMode.Create))
            {
                using (StreamWriter stream = new StreamWriter(fs))
                {
                    stream.Write(content);
                }
            }
        }

        Codice.CM.Common.RepositoryInfo mRepInfo;
        FileWriter mWriter;
        string mBranchSeparator;
        List<BranchInfo> mBranches = null;
        bool mbCreateEmptyData;
        /// <summary>
        /// This field stays null until the first real download needs it.
        /// </summary>
        IItemHandler mItemHandler = null;
        Marks mMarks;

        /// <summary>
        /// Gives out stream marks from a single counter. Changeset marks live in the shared
        /// MarkCsetMap, while revision marks are kept only in this object's dictionary. Both draw
        /// on the same counter, so a blob mark never collides with a commit mark.
        /// </summary>
        class Marks
        {
            internal Marks(MarkCsetMap csetMap)
            {
                mCsetMap = csetMap;
                mMarkId = csetMap.GetMaxMarkValue();
            }

            internal bool RevMarkExists(DiffChanged node)
            {
                return mRevMarks.ContainsKey(node.RevInfo.Id);
            }

            internal long GetNewRevMark(DiffChanged node)
            {
                long mark_id;
                long id = node.RevInfo.Id;

                if (!mRevMarks.ContainsKey(id))
                {
                    mark_id = GetNextMark();
                    mRevMarks.Add(id, mark_id);
                }
                else
                {
                    mark_id = mRevMarks[id];
                }

                return mark_id;
            }

            /// <summary>
            /// Returns the stored mark for the changeset; if the map reports -1, it takes the next
            /// mark and records it in the map.
            /// </summary>
            internal long GetCsetMark(FastExportCmdImpl.FastExportChangeset csInfo)
            {
                long markId = mCsetMap.GetMarkFromCsetId(csInfo.ChangesetId);

                if (markId == -1)
                {
                    markId = GetNextMark();
                    mCsetMap.Add(markId, csInfo.ChangesetId);
                }

                return markId;
            }

            /// <summary>
            /// Unlike GetCsetMark, this never allocates a mark, so -1 tells the caller that the
            /// changeset was not exported.
            /// </summary>
            internal long GetExistingCsetMark(FastExportCmdImpl.FastExportChangeset csInfo)
            {
                return mCsetMap.GetMarkFromCsetId(csInfo.ChangesetId);
            }

            internal long GetExistingRevMark(long objId)
            {
                if (mRevMarks.ContainsKey(objId))
                    return mRevMarks[objId];

                return -1;
            }

            /// <summary>
            /// The counter is incremented before it is read, so the first new mark is the map's
            /// maximum plus one.
            /// </summary>
            long GetNextMark() { return ++mMarkId; }

            MarkCsetMap mCsetMap;
            long mMarkId;
            Dictionary<long, long> mRevMarks = new Dictionary<long, long>();
        }

        /// <summary>
        /// Pairs a temporary file holding a revision's content with the mark that the stream uses
        /// to refer to it.
        /// </summary>
        class Blob
        {
            public string Path;
            public long Mark;
        }

        static readonly ILog mLog = LogManager.GetLogger("fast-export");
    }
}
