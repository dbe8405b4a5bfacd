/*
 * Runs a fast-import: reads an import stream line by line, lets a fixed set of command readers
 * (commit, reset, blob, tag) claim each command, and in full-import mode imports each parsed
 * commit and tag into the repository as soon as it is read. The readers share one mark reader plus
 * the commit, blob and tag collections, so blobs read earlier are available when later commits are
 * imported. After the stream ends it resets the repository date to the oldest commit and prints
 * branch, file and blob statistics. On failure it reports the last processed commands and
 * rethrows; the stats option parses only and then checks parent ordering.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.BaseCommands.Import;
using Codice.Client.BaseCommands.FastCommon;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.FastImport
{
    public class FastImportCmdImpl : CmdImpl
    {
        public FastImportCmdImpl(ICmdNotifier notifier) :
            base (notifier)
        {
        }

        /// <summary>
        /// FullImport writes into the repository; PrintStats parses without importing and reports
        /// parent-order statistics at the end.
        /// </summary>
        public enum Options
        {
            FullImport,
            PrintStats
        }

        public void Run(
            RepositoryInfo repInfo,
            string fileName,
            string branchSeparator,
            string importMarksFile,
            string exportMarksFile,
            Options importOptions,
            bool bImportData,
            bool bCheckTrees,
            bool bMadeUpData,
            string directoryData,
            bool bIgnoreMissingChangesets,
            bool bTransformMasterToMain)
        {
            // Readers must be created before GetCommitReader runs, because every slot of
            // mCommandReaders starts as null.
            InitializeReaders(bTransformMasterToMain, importOptions == Options.PrintStats);

            // The marks map is closed in the finally block along with the file reader.
            MarkCsetMap markCsetMap = new MarkCsetMap(importMarksFile, exportMarksFile);

            GetCommitReader().SetChangesetMarks(markCsetMap);

            ImportFileReader importFileReader = new ImportFileReader();
            importFileReader.Open(fileName);

            FullImport fullImport = null;

            if (importOptions == Options.FullImport)
            {
                fullImport = new FullImport(
                    repInfo,
                    mCmdNotifier,
                    mBlobCollection,
                    importFileReader,
                    markCsetMap,
                    bImportData,
                    bCheckTrees,
                    bMadeUpData,
                    directoryData,
                    branchSeparator);
            }

            CommitReader commitReader =
                (CommitReader)mCommandReaders[0];

            // Either made-up data or a non-empty data directory switches marks off; a null or
            // empty directory leaves them on.
            if (bMadeUpData || (directoryData != null && directoryData != string.Empty))
            {
                commitReader.IgnoreMarks();
            }

            if (bIgnoreMissingChangesets)
            {
                commitReader.IgnoreMissingChangesets();
            }

            int ts = Environment.TickCount;

            int blobCount = 0;
            Commit olderCommmit = null;

            try
            {
                // Blank lines are skipped; every other line must be claimed by some reader, which
                // consumes the command from the file, or the import stops with the offending line.
                while (!importFileReader.Eof)
                {
                    string currentFileLine = importFileReader.GetCurrentLine();

                    if (currentFileLine.Trim() == string.Empty)
                    {
                        importFileReader.GetNextLine();
                        continue;
                    }

                    bool bProcessed = false;

                    // Readers are tried in slot order: commit, reset, blob, tag. The first one
                    // that processes the command handles it and the loop breaks, so each command
                    // reaches only one reader.
                    foreach (CommandReader commandReader in mCommandReaders)
                    {
                        if (commandReader == null)
                            continue;

                        if (!commandReader.Process(importFileReader))
                            continue;

                        bProcessed = true;

                        if (commandReader is CommitReader)
                        {
                            ImportTimers.Get().ProcessedChangesetsCount++;

                            Commit lastCommit = ((CommitReader)commandReader).GetLastCommit();

                            // Tracks the commit with the smallest UtcTicks for the repository date
                            // reset after the loop.
                            olderCommmit = GetOlderCommit(lastCommit, olderCommmit);

                            int tsImport = Environment.TickCount;

                            if (fullImport != null)
                                fullImport.ImportCommit(lastCommit);

                            int importTime = Environment.TickCount - tsImport;

                            ImportTimers.Get().TotalTimer += importTime;

                            if (importTime > 100)
                            {
                                int changesCount = lastCommit.Changes == null ? 0 : lastCommit.Changes.Count;
                                mLog.DebugFormat(
                                    "Importing the changeset cs:{0} (mark :{1}) took {2}ms with {3} changes",
                                    lastCommit.CsetId,
                                    lastCommit.CsetMark,
                                    importTime,
                                    changesCount);
                            }

                            // Once imported, the commit drops its changes, comment, author and
                            // committer; only the marks, ticks and branch name read later in Run
                            // and PrintTreeInfo are kept.
                            CleanUselessCommitInfo(lastCommit);

                            LogProcess();
                            break;
                        }

                        if (commandReader is BlobReader)
                        {
                            blobCount++;
                            break;
                        }

                        if (commandReader is TagReader)
                        {
                            Tag lastTag = ((TagReader)commandReader).GetLastTag();

                            if (fullImport != null)
                                fullImport.ImportTag(lastTag);

                            break;
                        }

                        if (commandReader is ResetTagReader)
                        {
                            Tag lastTag = ((ResetTagReader)commandReader).GetLastTag();

                            // A reset may yield no tag, so null is checked here, unlike the tag
                            // reader branch.
                            if (fullImport != null && lastTag != null)
                                fullImport.ImportTag(lastTag);

                            break;
                        }

                        // Any other reader that claimed the command needs no further handling.
                        break;
                    }

                    if (!bProcessed)
                        throw new Exception(string.Format("Couldn't process command [{0}]", currentFileLine));
                }

                // Runs only after a full import that saw at least one commit, resetting the
                // repository date to the oldest commit's ticks.
                if (fullImport != null && olderCommmit != null)
                    ResetRepositoryDate.Reset(repInfo.Id, olderCommmit.UtcTicks,
                        CmConnection.Get().GetItemHandler(repInfo.Server));

                NotifyMessage(string.Format("{0} correctly parsed. {1} commits. {2} ms",
                    fileName, ImportTimers.Get().ProcessedChangesetsCount, Environment.TickCount - ts));
                // Collects distinct branch names in first-seen order and sorts them for the
                // report.
                var branches = new List<string>();
                foreach (Commit commit in mCommitCollection.Commits)
                {
                    if (branches.Contains(commit.BranchName))
                        continue;

                    branches.Add(commit.BranchName);
                }

                branches.Sort();

                foreach (string branch in branches)
                {
                    NotifyMessage(string.Format("\t {0}", branch));
                }

                NotifyMessage(string.Format("{0} branches", branches.Count));

                NotifyMessage(string.Format("{0} modified files found refering to an SHA instead of a mark",
                    mModifiedWithSHACount));

                NotifyMessage(string.Format("{0} modified files", mModifiedFilesCount));

                ulong blobsSize = 0;

                // Sizes are summed into a ulong; the printed figure is megabytes, computed as
                // bytes / 1024 / 1024.
                foreach (Blob blob in mBlobCollection.GetBlobs())
                    blobsSize += (ulong)blob.Size;

                NotifyMessage(string.Format("{0:0,0.0} Mb in blobs. {1} blobs", ((float)
                    blobsSize / 1024 / 1024), mBlobCollection.GetBlobs().Count));
            }
            catch(Exception e)
            {
                // The error and the recent commands kept by CommandReader are reported, then the
                // original exception is rethrown unchanged.
                NotifyMessage(e.Message);

                foreach (string s in CommandReader.GetLastProcessedCommands())
                {
                  NotifyMessage(s);
                }

                throw;
            }
            finally
            {
                // Both the reader and the marks map are closed whether parsing succeeded or
                // failed.
                importFileReader.Close();
                markCsetMap.Close();
            }

            // Runs after the files are closed, and only when no exception escaped.
            if (importOptions == Options.PrintStats)
                PrintTreeInfo();
        }

        CommitReader GetCommitReader()
        {
            foreach (CommandReader commandReader in mCommandReaders)
            {
                if (commandReader is CommitReader)
                    return commandReader as CommitReader;
            }

            return null;
        }

        /// <summary>
        /// Walks commits in collection order and indexes each by its mark. A commit whose FromMark
        /// is -1 counts as having no parent; otherwise the parent looked up by mark must already
        /// have been seen, and a parent with later ticks counts as out of order. Progress is
        /// reported every 200 commits.
        /// </summary>
        void PrintTreeInfo()
        {
            int i = 0;
            int csetCount = mCommitCollection.Commits.Count;

            int csetsOutOfOrder = 0;
            int csetsWithNoParent = 0;

            Dictionary<int, Commit> comments = new Dictionary<int, Commit>();

            int ts = Environment.TickCount;

            foreach (Commit commentCommit in mCommitCollection.Commits)
            {
                if (commentCommit.FromMark == -1)
                {
                    csetsWithNoParent++;
                }
                else
                {
                    Commit parent = comments[commentCommit.FromMark];

                    if (parent.UtcTicks > commentCommit.UtcTicks)
                    {
                        csetsOutOfOrder++;
                    }
                }

                comments.Add(commentCommit.CsetMark, commentCommit);

                if (((++i) % 200) == 0)
                {
                    NotifyMessage(string.Format("{0}/{1} csets. {2} ms", i, csetCount, Environment.TickCount - ts));
                }
            }

            NotifyMessage(string.Format("{0} parents out of order", csetsOutOfOrder));
            NotifyMessage(string.Format("{0} csets without parent", csetsWithNoParent));
        }

        void CleanUselessCommitInfo(
            Commit c)
        {
            c.Changes = null;
            c.Comment = null;
            c.Author = null;
            c.Committer = null;
        }

        /// <summary>
        /// Keeps the earlier of the two by UtcTicks; on a tie the commit already held wins.
        /// </summary>
        Commit GetOlderCommit(Commit c, Commit oldest)
        {
            if (oldest == null)
                return c;

            if (c.UtcTicks < oldest.UtcTicks)
                return c;

            return oldest;
        }

        /// <summary>
        /// Slot order matters: Run casts slot 0 to CommitReader and tries the slots in order. The
        /// comment reader and the blob reader share one DataSizeReader, and all four readers share
        /// one MarkReader instance.
        /// </summary>
        void InitializeReaders(
            bool bTransformMasterToMain,
            bool bStatsOnly)
        {
            DataSizeReader dataSizeReader = new DataSizeReader();

            CommentReader commentReader =
                new CommentReader(dataSizeReader);

            MarkReader markReader = new MarkReader();

            mCommandReaders[0] = new CommitReader(
                commentReader,
                markReader,
                mCommitCollection,
                mBlobCollection,
                mCmdNotifier,
                bTransformMasterToMain,
                bStatsOnly);

            mCommandReaders[1] = new ResetTagReader(markReader);

            mCommandReaders[2] = new BlobReader(
                markReader, dataSizeReader, mBlobCollection);

            mCommandReaders[3] = new TagReader(
                commentReader, markReader, mTagCollection);
        }

        /// <summary>
        /// Timer values are divided by 1000 to print seconds; the extra per-stage breakdown is
        /// added only when the client config enables stack trace dumping.
        /// </summary>
        void LogProcess()
        {
            string statsInfo = string.Format(
                "{0} csets. {1:0,0} sec importing. {2:0,0} sec reading file. {3:0,0} sec uploading. {4:0,0} sec checking in.",
                ImportTimers.Get().ProcessedChangesetsCount,
                ImportTimers.Get().TotalTimer / 1000,
                ImportFileReader.TimeNextLine / 1000,
                ImportTimers.Get().UploadDataTimer / 1000,
                ImportTimers.Get().CheckinTimer / 1000);

            if (ClientConfig.Get().DumpStackTrace())
            {
                statsInfo += string.Format(
                    " {0:0,0}s proc changes. {1:0,0}s upd trees. {2:0,0}s get trees. {3:0,0}s calc hash.",
                    ImportTimers.Get().ProcessChangesTimer / 1000,
                    ImportTimers.Get().UpdatingResultTree / 1000,
                    ImportTimers.Get().GetTreeTimer / 1000,
                    ImportTimers.Get().CalcHashTimer / 1000);
            }

            mLog.Debug(statsInfo);
        }

        CommitCollection mCommitCollection = new CommitCollection();
        BlobCollection mBlobCollection = new BlobCollection();
        TagCollection mTagCollection = new TagCollection();

        /// <summary>
        /// Four slots filled by InitializeReaders; until then they are null, and the main loop
        /// skips null slots.
        /// </summary>
        CommandReader[] mCommandReaders = new CommandReader[]
            {
                null,
                null,
                null,
                null
            };

        /// <summary>
        /// Static counters reported at the end of Run; being static, they are shared by every
        /// instance in the process.
        /// </summary>
        internal static int mModifiedWithSHACount = 0;
        internal static int mModifiedFilesCount = 0;

        static Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("fast-import");
    }
}
