/*
 * Keeps a two-way mapping between changeset ids and foreign revision strings, loaded from a text
 * file of "id:revision" lines into two in-memory dictionaries. Initialize must run first: it reads
 * the Git config and replays the file into the caches. New mappings enter both caches at once but
 * reach the file only when FlushCaches appends the pending list, and NeedToFlushCaches tells
 * callers when that list has reached the write block size. Extended Git commit data goes to a
 * second file, written immediately and scanned line by line on each read.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands.Sync.Settings.Git;
using Codice.Foreign;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class ChangesetStorage : IReadonlyChangesetStorage
    {
        const string STORAGE_GIT_FILE = "git.mapping.conf";
        const string STORAGE_FILE = "cset.mapping.conf";

        internal List<MappingWarning> MappingWarnings { get { return mMappingWarnings; } }

        internal ChangesetStorage(string folder, int csetsWriteBlock)
        {
            mFilePath = Path.Combine(folder, STORAGE_FILE);
            mGitCommitPath = Path.Combine(folder, STORAGE_GIT_FILE);
            // A write block of zero or less falls back to 10000 pending mappings.
            mCsetsWriteBlock = csetsWriteBlock > 0
                ? csetsWriteBlock : MAX_CSETS_WRITE_BLOCK;
        }

        internal void Initialize()
        {
            // mGitConfig is only set here, so ReadExtendedGitCommitInfo needs Initialize to have
            // run; with no mapping file the caches stay empty.
            mGitConfig = GitConfigManager.ReadGitConfig();

            if (!File.Exists(mFilePath))
                return;

            using (StreamReader reader = StreamBuilder.BuildStreamReader(mFilePath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string rev;
                    int cset = ReadLine(line, out rev);

                    // ReadLine returns -1 only for blank lines, which are skipped; malformed lines
                    // throw instead.
                    if (cset == -1)
                        continue;

                    CacheMapping(cset, rev);
                }
            }
        }

        public string GetForeignRevision(long csetId)
        {
            string result;
            if (mCsetForeignCache.TryGetValue((int)csetId, out result))
                return result;

            // Unmapped ids yield ForeignRevision.NO_REVISION rather than null.
            return ForeignRevision.NO_REVISION;
        }

        public bool TryGetForeignRevision(long csetId, out string result)
        {
            return mCsetForeignCache.TryGetValue((int)csetId, out result);
        }

        public List<long> GetAllChangesetIdsMapped()
        {
            List<long> result = new List<long>();
            foreach (int key in mCsetForeignCache.Keys)
            {
                long longKey = key;
                result.Add(longKey);
            }
            return result;
        }

        public long GetChangesetId(string rev)
        {
            int result;
            if (mForeignCsetCache.TryGetValue(rev, out result))
                return result;

            return -1;
        }

        internal bool HasChangesetMapping(long csetId)
        {
            return mCsetForeignCache.ContainsKey((int)csetId);
        }

        internal List<string> GetAllSortedChangesetMappings()
        {
            List<string> result = new List<string>();
            // Pending mappings are flushed first so the file holds every known mapping; revisions
            // come back in file order, one per non-blank line, with no sorting here.
            FlushCaches();

            if (!File.Exists(mFilePath))
                return result;

            using (StreamReader reader = StreamBuilder.BuildStreamReader(mFilePath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string rev;
                    int cset = ReadLine(line, out rev);

                    if (cset == -1)
                        continue;

                    result.Add(rev);
                }

                return result;
            }
        }

        internal void SaveGitPushedChangesetMapping(long csetId, string rev)
        {
            // An unmapped id is saved; an id already mapped to the same revision is left alone; an
            // id mapped to a different revision keeps its stored revision and the clash is only
            // recorded as a MappingWarning.
            string foreignRev;
            if (!mCsetForeignCache.TryGetValue((int)csetId, out foreignRev))
            {
                SaveChangesetMapping((int)csetId, rev);
                return;
            }

            if (foreignRev == rev)
                return;

            MappingWarning warning = new MappingWarning();
            warning.CsetId = csetId;
            warning.ForeignRev = foreignRev;
            warning.PlasticRev = rev;

            mMappingWarnings.Add(warning);
        }

        internal void SaveGitPulledChangesetMapping(long csetId, GitCommit commit)
        {
            SaveChangesetMapping((int)csetId, commit.Revision);
            // The extended commit line is appended to the Git file at once, unlike the mapping,
            // which waits for a flush.
            SaveGitExtendedCommit(csetId, CommitAttributesParser.ToString(commit));
        }

        internal void ReadExtendedGitCommitInfo(long csetId, GitCommit result)
        {
            string extendedCommit = GetGitExtendedCommit(csetId);

            // Stored extended data wins; otherwise only the author mail is filled in from the Git
            // config by author name, and nothing changes when the config has none.
            if (!string.IsNullOrEmpty(extendedCommit))
            {
                CommitAttributesParser.Parse(extendedCommit, result);
                return;
            }

            string mail = mGitConfig.GetMail(result.AuthorInfo.Name);
            if (mail == null)
                return;

            result.SetAuthorInfo(result.AuthorInfo.Name, mail, result.AuthorInfo.Timestamp);
        }

        public void SaveGitExtendedCommit(long csetId, string data)
        {
            using (StreamWriter writer = StreamBuilder.BuildAppendedStreamWriter(mGitCommitPath))
            {
                writer.WriteLine(csetId.ToString() + SEPARATOR + data);
            }
        }

        public void SaveChangesetMapping(int csetId, string rev)
        {
            // Nothing is queued only when both the revision and the id are already known; if
            // either is new the pair is appended and cached.
            if (mForeignCsetCache.ContainsKey(rev) && mCsetForeignCache.ContainsKey(csetId))
                return;

            mMappingsToWrite.Add(new Mapping(csetId, rev));

            CacheMapping(csetId, rev);
        }

        public string GetGitExtendedCommit(long csetId)
        {
            // Extended data is only looked up for ids that already have a mapping.
            if (!mCsetForeignCache.ContainsKey((int)csetId))
                return null;

            if (!File.Exists(mGitCommitPath))
                return null;

            // The separator is part of the prefix so id 1 does not match a line for id 12: "1:" is
            // not a prefix of "12:...".
            string currentLineCsetId = csetId.ToString() + SEPARATOR;

            using (StreamReader reader = StreamBuilder.BuildStreamReader(mGitCommitPath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The first matching line wins, so a later line for the same id is never read.
                    if (!line.StartsWith(currentLineCsetId))
                        continue;

                    return line.Substring(currentLineCsetId.Length);
                }

                return null;
            }
        }

        internal bool NeedToFlushCaches()
        {
            // With the default block of 10000, this turns true once 10000 mappings are pending.
            return mMappingsToWrite.Count >= mCsetsWriteBlock;
        }

        internal void FlushCaches()
        {
            WriteNewEntries();
        }

        void WriteNewEntries()
        {
            if (mMappingsToWrite.Count == 0)
                return;

            // Appends, so earlier lines stay and a reload replays every line in order.
            using (StreamWriter writer = StreamBuilder.BuildAppendedStreamWriter(mFilePath))
            {
                foreach (Mapping entry in mMappingsToWrite)
                    writer.WriteLine(entry.CsetId.ToString() + SEPARATOR + entry.ForeignCset);
            }

            // Reached only after the writer is disposed; if writing throws, the pending entries
            // stay queued.
            mMappingsToWrite.Clear();
        }

        int ReadLine(string line, out string rev)
        {
            rev = ForeignRevision.NO_REVISION;

            line = line.Trim();

            if (line == string.Empty)
                return -1;

            // Empty parts are dropped, so "12::abc" still gives two parts, while a revision
            // containing the separator, as in "12:a:b", gives three and throws.
            string[] lineParts = line.Split(
                new char[] { SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);

            if (lineParts.Length != 2)
                throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

            int cset;
            if (!int.TryParse(lineParts[0], out cset))
                throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

            // Example: " 42:abc " trims to "42:abc" and returns 42 with rev "abc".
            rev = lineParts[1];
            return cset;
        }

        void CacheMapping(int csetId, string rev)
        {
            // The id-to-revision side keeps the first revision seen for an id while the
            // revision-to-id side takes the latest id, so lines "5:a" then "6:a" leave 5→a, 6→a
            // and a→6.
            if (!mCsetForeignCache.ContainsKey(csetId))
                mCsetForeignCache[csetId] = rev;

            mForeignCsetCache[rev] = csetId;
        }

        struct Mapping
        {
            internal readonly int CsetId;
            internal readonly string ForeignCset;

            internal Mapping(int csetId, string foreignCset)
            {
                CsetId = csetId;
                ForeignCset = foreignCset;
            }
        }

        Dictionary<int, string> mCsetForeignCache = new Dictionary<int, string>();
        Dictionary<string, int> mForeignCsetCache = new Dictionary<string, int>();

        List<Mapping> mMappingsToWrite = new List<Mapping>();

        List<MappingWarning> mMappingWarnings = new List<MappingWarning>();

        int mCsetsWriteBlock = MAX_CSETS_WRITE_BLOCK;
        string mFilePath;
        string mGitCommitPath;

        GitConfig mGitConfig;

        const char SEPARATOR = ':';
        const int MAX_CSETS_WRITE_BLOCK = 10000;
    }
}
