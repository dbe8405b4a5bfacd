/*
 * Run fetches the repository's branches and queries its changesets within the range, sorted by id
 * and kept only on the requested branches. It then maps each destination changeset to its merge
 * sources from the repository's merge links and opens the marks map and, unless checking, the
 * output file. Each changeset is handed to the printer with its parent, its merges and its
 * differences from the parent. Labels are printed after all changesets. The writer and the marks
 * map are closed in a finally block, so they are released on failure too. Diff reuses the simple
 * printer for any two changesets.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands.FastCommon;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.FastExport
{
    /// <summary>
    /// Exports the changesets of a repository, oldest first, as a git fast-import stream (or as a
    /// plain list of changes with "simple"), then its labels as tags. Changesets that already have
    /// a mark in the import marks were exported before and are skipped; their marks still serve
    /// as parents. "check" lists the changesets that an export would write, writing nothing.
    /// </summary>
    public class FastExportCmdImpl : CmdImpl
    {
        /// <summary>
        /// An empty or null bound becomes -1, which GetChangesets reads as no bound. A text that is
        /// not a number throws from long.Parse. For example, ("10", "") gives From 10 and To -1.
        /// </summary>
        public class FastExportRange
        {
            public FastExportRange(string from, string to)
            {
                From = string.IsNullOrEmpty(from) ? -1 : long.Parse(from);
                To = string.IsNullOrEmpty(to) ? -1 : long.Parse(to);
            }

            internal readonly long From;
            internal readonly long To;
        }

        /// <summary>
        /// ParentId, BranchId and the other details are copied from the ChangesetInfo.
        /// bFirstInBranch is left false here and set only by GetChangesets.
        /// </summary>
        internal class FastExportChangeset
        {
            internal long ChangesetId;
            internal long ParentId;
            internal long BranchId;
            internal string BranchName;
            internal string Comment;
            internal SEID Owner;
            internal DateTime LocalTimeStamp;
            internal DateTime UtcTimeStamp;
            internal bool bFirstInBranch;

            internal FastExportChangeset(ChangesetInfo csInfo, string branchName)
            {
                ChangesetId = csInfo.ChangesetId;
                ParentId = csInfo.ParentId;
                BranchId = csInfo.BranchId;
                BranchName = branchName;
                Comment = csInfo.Comment;
                Owner = csInfo.Owner;
                LocalTimeStamp = csInfo.LocalTimeStamp;
                UtcTimeStamp = csInfo.UtcTimeStamp;
            }
        }

        internal class Merge
        {
            internal FastExportChangeset SrcCset;
        }

        /// <summary>
        /// Enumerates changesets in the order they were added, and keeps an index by id for
        /// lookups. Adding the same id twice lists it twice, but the index keeps only the later
        /// entry.
        /// </summary>
        internal class ChangesetList : IEnumerable<FastExportChangeset>
        {
            internal void Add(FastExportChangeset cset)
            {
                mChangesets.Add(cset);
                mById[cset.ChangesetId] = cset;
            }

            internal FastExportChangeset FindChangeset(long csetId)
            {
                FastExportChangeset result;
                // TryGetValue leaves result null when the id is not in the list.
                mById.TryGetValue(csetId, out result);
                return result;
            }

            public IEnumerator<FastExportChangeset> GetEnumerator()
            {
                return mChangesets.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            readonly List<FastExportChangeset> mChangesets = new List<FastExportChangeset>();
            readonly Dictionary<long, FastExportChangeset> mById =
                new Dictionary<long, FastExportChangeset>();
        }

        public FastExportCmdImpl(ICmdNotifier notifier, RepositoryInfo repInfo, bool bNoData)
            : base(notifier)
        {
            mRepInfo = repInfo;
            mbNoData = bNoData;
        }

        /// <summary>
        /// Only the changesets of the given branches are exported, all of them when the list is
        /// empty.
        /// </summary>
        public void Run(
            string fileName,
            string branchSeparator,
            string importMarksFile,
            string exportMarksFile,
            List<string> branchNames,
            bool bCheck,
            bool bSimple,
            FastExportRange range)
        {
            List<BranchInfo> branches = new List<BranchInfo>(
                CmConnection.Get().GetBranchHandler(mRepInfo.Server).GetBranchList(mRepInfo.Id));

            ChangesetList changesets = GetChangesets(branches, branchNames, range);
            // Merge sources are gathered from every merge link of the repository, so a source can
            // lie outside the exported list.
            Dictionary<long, List<long>> mergeSources = GetMergeSources(changesets);

            MarkCsetMap csetMap = new MarkCsetMap(importMarksFile, exportMarksFile);
            // In check mode there is no writer. The printer is never used then, because each
            // changeset is only listed and the method returns before the labels.
            FileWriter writer = bCheck ? null : new FileWriter(fileName);

            try
            {
                IPrinter printer = bSimple ?
                    (IPrinter)new SimplePrinter(writer) :
                    new FastExportPrinter(
                        mRepInfo, writer, csetMap, mbNoData, branches, branchSeparator);

                int exported = 0;

                foreach (FastExportChangeset cset in changesets)
                {
                    if (IsChangeset0(cset))
                        continue;

                    // A mark other than -1 means the import marks already hold this changeset, so
                    // it is neither exported nor listed.
                    if (csetMap.GetMarkFromCsetId(cset.ChangesetId) != -1)
                        continue;

                    if (bCheck)
                    {
                        NotifyMessage(string.Format("cs:{0}@{1}", cset.ChangesetId, cset.BranchName));
                        continue;
                    }

                    // The parent and the merge sources are resolved through GetChangeset, so ones
                    // outside the list are fetched from the server.
                    printer.Print(
                        cset,
                        GetChangeset(changesets, cset.ParentId),
                        GetMerges(changesets, mergeSources, cset),
                        GetDifferences(cset.ParentId, cset.ChangesetId));

                    // Counts only the printed changesets; skipped and already-marked ones are left
                    // out of the final message.
                    exported++;
                }

                // Returning here skips the labels and the summary, but the finally block still
                // closes the marks map.
                if (bCheck)
                    return;

                foreach (MarkerInfo label in
                    CmConnection.Get().GetMarkerHandler(mRepInfo.Server).GetMarkerList(mRepInfo.Id))
                {
                    printer.PrintLabelHeader(label, changesets);
                }

                NotifyMessage(string.Format("{0} changesets exported to {1}", exported, fileName));
            }
            finally
            {
                // The writer is null only in check mode; the marks map is always closed.
                if (writer != null)
                    writer.Close();

                csetMap.Close();
            }
        }

        /// <summary>
        /// Writes the changes between two changesets as a plain list on the standard output.
        /// </summary>
        public void Diff(long srcCsetId, string srcBranch, long dstCsetId, string dstBranch)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(mRepInfo.Server);

            FastExportChangeset src = new FastExportChangeset(
                itemHandler.GetChangesetInfo(mRepInfo.Id, srcCsetId), srcBranch);
            FastExportChangeset dst = new FastExportChangeset(
                itemHandler.GetChangesetInfo(mRepInfo.Id, dstCsetId), dstBranch);

            // The console writer is only flushed, never closed.
            FileWriter writer = new FileWriter(Console.Out);
            // The source changeset is passed in the parent's position, with no merges.
            new SimplePrinter(writer).Print(
                dst, src, new List<Merge>(), GetDifferences(srcCsetId, dstCsetId));
            writer.Flush();
        }

        internal static bool IsChangeset0(FastExportChangeset cset)
        {
            return cset.ChangesetId == 0;
        }

        /// <summary>
        /// Logs a warning that names both changesets and their branches.
        /// </summary>
        internal static void LogChangesetDiscarded(
            FastExportChangeset mergeSource, FastExportChangeset cset)
        {
            mLog.WarnFormat(
                "The merge from cs:{0}@{1} into cs:{2}@{3} is discarded because the source has no mark",
                mergeSource.ChangesetId, mergeSource.BranchName, cset.ChangesetId, cset.BranchName);
        }

        ChangesetList GetChangesets(
            List<BranchInfo> branches, List<string> branchNames, FastExportRange range)
        {
            Dictionary<long, string> branchNamesById = new Dictionary<long, string>();
            foreach (BranchInfo branch in branches)
                branchNamesById[branch.Id] = branch.BranchName;

            // For example, From 5 and To 20 give "find changeset where changesetid >= 5 and
            // changesetid <= 20". To 20 alone gives "find changeset where changesetid <= 20".
            string query = "find changeset";
            if (range.From != -1)
                query += string.Format(" where changesetid >= {0}", range.From);
            if (range.To != -1)
                query += string.Format(
                    "{0} changesetid <= {1}", range.From != -1 ? " and" : " where", range.To);

            QueryResult result = new FindQueryCmdImpl(null, mCmdNotifier, null).FindQuery(
                mRepInfo, query, null);

            List<ChangesetInfo> csets = new List<ChangesetInfo>();
            // Every item of the first result set is cast to ChangesetInfo as it is enumerated.
            foreach (ChangesetInfo cset in result.Result[0])
                csets.Add(cset);

            // Parents always have lower ids, so this order writes each parent before its children.
            csets.Sort((a, b) => a.ChangesetId.CompareTo(b.ChangesetId));

            ChangesetList changesets = new ChangesetList();
            HashSet<long> branchesSeen = new HashSet<long>();

            foreach (ChangesetInfo csInfo in csets)
            {
                string branchName;
                // A branch id missing from the branch list leaves the name null. Such a changeset
                // is kept only when no branch filter is given.
                branchNamesById.TryGetValue(csInfo.BranchId, out branchName);

                if (branchNames.Count > 0 && !branchNames.Contains(branchName))
                    continue;

                FastExportChangeset cset = new FastExportChangeset(csInfo, branchName);
                // HashSet.Add returns true only the first time a branch is seen. Because the list
                // is sorted, this marks the lowest exported id of each branch; for branch 3 with
                // changesets 4 and 7, 4 gets true and 7 gets false.
                cset.bFirstInBranch = branchesSeen.Add(csInfo.BranchId);
                changesets.Add(cset);
            }

            return changesets;
        }

        Dictionary<long, List<long>> GetMergeSources(ChangesetList changesets)
        {
            Dictionary<long, List<long>> result = new Dictionary<long, List<long>>();

            foreach (MergeLink link in CmConnection.Get().GetItemHandler(mRepInfo.Server).
                GetMergeLinks(mRepInfo.Id, 0))
            {
                List<long> sources;
                // Groups the links by destination: links 2→5 and 3→5 give {5: [2, 3]}.
                if (!result.TryGetValue(link.DstCsetId, out sources))
                {
                    sources = new List<long>();
                    result[link.DstCsetId] = sources;
                }

                sources.Add(link.SrcCsetId);
            }

            return result;
        }

        List<Merge> GetMerges(
            ChangesetList changesets,
            Dictionary<long, List<long>> mergeSources,
            FastExportChangeset cset)
        {
            List<Merge> result = new List<Merge>();

            List<long> sources;
            // A changeset that is not the destination of any merge gets an empty list.
            if (!mergeSources.TryGetValue(cset.ChangesetId, out sources))
                return result;

            foreach (long source in sources)
            {
                Merge merge = new Merge();
                merge.SrcCset = GetChangeset(changesets, source);
                result.Add(merge);
            }

            return result;
        }

        /// <summary>
        /// A changeset outside the exported list (before the range, or on another branch) is
        /// looked up on the server, so its mark can still be found.
        /// </summary>
        FastExportChangeset GetChangeset(ChangesetList changesets, long csetId)
        {
            FastExportChangeset result = changesets.FindChangeset(csetId);

            // A negative id is never looked up and yields null.
            if (result != null || csetId < 0)
                return result;

            ChangesetInfo csInfo = CmConnection.Get().GetItemHandler(mRepInfo.Server).
                GetChangesetInfo(mRepInfo.Id, csetId);

            // The fetched changeset has no branch name. Nothing caches it, so each later request
            // for the same id queries the server again.
            return new FastExportChangeset(csInfo, null);
        }

        List<Difference> GetDifferences(long srcCsetId, long dstCsetId)
        {
            // Returns only the list of differences from the server's diff result, asked for with
            // the ReturnForApplying and DontAllowPrune modifiers.
            return CmConnection.Get().GetItemHandler(mRepInfo.Server).Diff(
                mRepInfo.Id, srcCsetId, dstCsetId,
                DiffModifiers.ReturnForApplying | DiffModifiers.DontAllowPrune).Diffs;
        }

        readonly RepositoryInfo mRepInfo;
        readonly bool mbNoData;

        static readonly ILog mLog = LogManager.GetLogger("fast-export");
    }
}
