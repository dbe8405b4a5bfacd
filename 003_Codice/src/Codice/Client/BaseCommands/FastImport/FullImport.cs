/*
 * Replays parsed fast-import commits and tags into a repository. For each commit, ImportCommit
 * resolves marks to changeset ids through the shared MarkCsetMap. It then loads the parent tree,
 * applies the commit's changes through FastChangeApplier, optionally uploads file data, checks in,
 * and records the new mark-to-id pair. The ImportTreeOperations instance is shared by the
 * uploader, each applier and Checkin, so they all read and write one internal changes tree.
 * ImportTag resolves its mark through the same map, so a tag only takes effect once its commit has
 * been imported.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands.BranchExplorer;
using Codice.Client.BaseCommands.Import;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands.FastImport
{
    internal class FullImport
    {
        /// <summary>
        /// Builds the collaborators once per import. mTreeOps goes to both the uploader and every
        /// FastChangeApplier, so applied changes and uploaded revision data land in the same
        /// changes tree. The repository's hash algorithm is read once here and reused for every
        /// commit.
        /// </summary>
        internal FullImport(
            RepositoryInfo repInfo,
            ICmdNotifier notifier,
            BlobCollection blobCollection,
            ImportFileReader reader,
            FastCommon.MarkCsetMap csetIds,
            bool bImportData, bool bCheckTrees,
            bool bMadeUpData, string directoryData,
            string branchSeparator)
        {
            mNotifier = notifier;
            mReader = reader;
            mBlobCollection = blobCollection;
            mBranchOperations = new BranchOperations(repInfo, branchSeparator);

            mMarkerHandler = CmConnection.Get().GetMarkerHandler(repInfo.Server);
            mCsetIds = csetIds;
            mbImportData = bImportData;
            mbCheckTrees = bCheckTrees;

            mRepInfo = repInfo;

            mItemHandler = CmConnection.Get().GetItemHandler(mRepInfo.Server);

            IRepositoryHandler repositoryHandler = CmConnection.Get().GetRepositoryHandler(mRepInfo.Server);

            mHashAlgorithmType = GetRepositoryHashingAlgorithmWithFallback.Get(
                repositoryHandler, mRepInfo.Id);

            mCheckinImporter = new CheckinImporter(repInfo, mItemHandler, repositoryHandler);
            mTreeOps = new ImportTreeOperations();

            mTreeLoader = new TreeLoader(new TreeLoaderOperations(mRepInfo));

            mUploader = new ImportUploader(
                repInfo, mItemHandler,
                mBlobCollection, mHashAlgorithmType, mTreeOps, mReader,
                bMadeUpData, directoryData);
        }

        /// <summary>
        /// Returns null when the loader has no tree for the changeset; ImportCommit then returns
        /// without importing the commit or recording its mark.
        /// </summary>
        private ServerTree LoadServerTree(long csId)
        {
            TreeNode tree = mTreeLoader.GetWorkingTree(csId);
            if (tree == null)
                return null;

            return new ServerTree(tree);
        }

        public void ImportCommit(Commit c)
        {
            // A mark that already maps to a changeset id was imported earlier, so it is skipped
            // rather than checked in twice.
            long csetId = mCsetIds.GetCsetIdFromMark(c.CsetMark);

            if (csetId != -1)
            {
                NotifyMessage(String.Format("Skipping cset {0}", csetId));
                mLog.DebugFormat("Skipping cset mark {0} csetId {1}@{2} because it was already imported",
                    c.CsetMark, csetId, c.BranchName);
                return;
            }

            // A commit with no from mark (FromMark -1) is rooted at changeset 0. Otherwise the
            // parent id comes from the map, where -1 means the parent mark was never recorded.
            long parentCsetId = -1;
            if (c.FromMark != -1)
            {
                parentCsetId = mCsetIds.GetCsetIdFromMark(c.FromMark);
            }
            else
            {
                parentCsetId = 0;
            }

            ServerTree parentTree = LoadServerTree(parentCsetId);

            if (parentTree == null)
                return;

            try
            {
                int iTime = Environment.TickCount;
                // Holds the source changeset ids of the commit's merges in MergeMarks order, or
                // null when there are none.
                long[] mergedCsets = GetMergedSourceChangesetIds(c);

                FastChangeApplier applier = new FastChangeApplier(mTreeOps, parentTree, mTreeLoader, mBlobCollection, mHashAlgorithmType, mReader);

                applier.ApplyChanges(c, mergedCsets);

                // Runs after every change has been applied, so the fill sees the complete changes
                // tree.
                ImportFillCheckinDataFields.Fill(mTreeOps.GetInternalChangesTree());

                ImportTimers.Get().ProcessChangesTimer += Environment.TickCount - iTime;

                // Runs before Checkin because the uploader writes new revision ids, sizes and
                // hashes into the changes tree that Checkin submits.
                if (mbImportData)
                {
                    // Separate operation
                    mUploader.UploadData(c);
                }

                iTime = Environment.TickCount;

                // This must precede Checkin. It may set c.CsetId from a "Changeset: N" comment,
                // and Checkin both treats CsetId 0 specially and passes CsetId as the requested
                // new id.
                SetCsetNumberFromComment(c);
                CheckInResult checkinResult = Checkin(c, parentCsetId);
                TreeNode resultTree = checkinResult.Tree;

                ImportTimers.Get().CheckinTimer += Environment.TickCount - iTime;

                // CsetId is still -1 when the comment supplied no usable number; in that case the
                // id assigned by the checkin is adopted.
                if (c.CsetId == -1)
                {
                    c.CsetId = checkinResult.CreatedChangesetId;
                }

                NotifyMessage(String.Format("Processing changeset {0}. Processed {1} csets. Elapsed {2}",
                    c.CsetId,
                    ImportTimers.Get().ProcessedChangesetsCount,
                    TimeSpan.FromMilliseconds(ImportTimers.Get().TotalTimer)));

                iTime = Environment.TickCount;

                // After this call, parentTree is the tree that both the optional content check and
                // UpdateBlobCollection read for this commit's items.
                ImportUpdateTree.Update(parentTree, resultTree, mTreeLoader);

                ImportTimers.Get().UpdatingResultTree += Environment.TickCount - iTime;

                //This is not a real check since we will never get resultTree with only one level
                //in the childs. The childs will be loaded by loadNode operation
                if (mbCheckTrees)
                {
                    // Requests the full recursive changeset tree without pruning, so it can be
                    // compared against the whole local tree.
                    TreeOptions options = TreeOptions.Recursive | TreeOptions.DontAllowPrune;
                    TreeNode csetTree = mItemHandler.GetChangesetTree(
                        mRepInfo.Id, c.CsetId, "/", options);

                    parentTree.CheckTreeContent(csetTree);
                }

                // Attaches the revision id of each modified file to its blob.
                UpdateBlobCollection(c, parentTree);
            }
            catch (Exception)
            {
                // Looks up the parent id again only to report it. The exception is rethrown, so
                // the mark is not recorded and a later ImportCommit for the same mark will not be
                // skipped.
                long parentCsetId2 = mCsetIds.GetCsetIdFromMark(c.FromMark);
                NotifyMessage(String.Format("Error processing changeset mark {0}. Parent cset mark: {1}. Parent cset: {2}",
                        c.CsetMark, c.FromMark, parentCsetId2));

                throw;
            }

            // The mark is recorded only after a successful checkin, so that later commits, merge
            // links and tags can resolve it.
            mCsetIds.Add(c.CsetMark, c.CsetId);

            // Logs progress on every hundredth commit imported by this instance, e.g. the 100th
            // and the 200th.
            if (++mCsetCount % 100 == 0)
            {
                mLog.InfoFormat("{0} csets imported. {1} ms load tree. {2} ms checkin",
                    mCsetCount, mGetTreeTime, mCheckinTime);
            }
        }

        /// <summary>
        /// Creates a label on the changeset mapped from the tag's mark. A tag whose mark is unknown
        /// is skipped with a warning. An existing label with the same name is never moved: it is
        /// left alone silently if it already points at this changeset, and with an error log if it
        /// points elsewhere.
        /// </summary>
        public void ImportTag(Tag t)
        {
            long csetId = mCsetIds.GetCsetIdFromMark(t.CsetMark);

            if (csetId == -1)
            {
                mLog.WarnFormat("Can't find cset mark {0} for tag {1}", t.CsetMark, t.Name);
                return;
            }

            MarkerInfo marker = mMarkerHandler.GetMarkerInfoByName(mRepInfo.Id, t.Name);
            if (marker != null)
            {
                if (marker.Changeset == csetId)
                {
                    mLog.DebugFormat("Skipping label {0} because it was already applied", t.Name);
                    return;
                }

                mLog.ErrorFormat("Label {0} has been already applied to cset {1} and now it is trying to apply it to cset {2}. Skipping.",
                    t.Name, marker.Changeset, csetId);
                return;
            }

            marker = new MarkerInfo();

            marker.RepId = mRepInfo.Id;
            marker.Name = t.Name;
            marker.Comment = ImportComment.GetComment(t.Comment);
            marker.Changeset = csetId;

            // The label's creation time is the tag's UTC ticks, cast to unsigned.
            mMarkerHandler.CreateMarker(mRepInfo.Id, marker, (ulong)t.UtcTicks);
        }

        /// <summary>
        /// A requested id of 0 performs no checkin and returns changeset 0's existing tree as the
        /// result. Any other value builds a checkin source from the parent, comment, time and merge
        /// links. It then hands the changes tree to the checkin importer on the branch that
        /// BranchOperations picks for the commit.
        /// </summary>
        private CheckInResult Checkin(Commit c, long parentCset)
        {
            if (c.CsetId == 0)
            {
                CheckInResult result = new CheckInResult();
                result.CreatedChangesetId = 0;
                result.Tree = mItemHandler.GetChangesetTree(
                    mRepInfo.Id,
                    0,
                    "/",
                    TreeOptions.None);

                return result;
            }

            CheckinSource csource = BuildCheckinSource(c.CsetId, parentCset, c.Comment,
                c.UtcTicks,
                BuildPendingMergeLinks(c));

            ImportFillCheckinDataFields.Fill(mTreeOps.GetInternalChangesTree());

            return mCheckinImporter.PerformCheckin(csource,
                mTreeOps.GetInternalChangesTree(), c.CsetMark.ToString(), mBranchOperations.GetBranch(c),
                c.Author, c.Committer);
        }

        /// <summary>
        /// Produces one link per merge source, in MergeMarks order. A plain merge gets base -1 and
        /// type Merge. An interval merge also resolves its Base mark and becomes an interval
        /// cherry-pick; e.g. source mark 12 mapped to 40 and base mark 10 mapped to 35 give
        /// PendingMergeLink(35, 40, IntervalCherrypick).
        /// </summary>
        PendingMergeLink[] BuildPendingMergeLinks(Commit c)
        {
            // A null MergeMarks yields an empty array rather than null, because the result is
            // wrapped into SerializedPendingMergeLinks.
            if (c.MergeMarks == null)
                return new PendingMergeLink[0];

            PendingMergeLink[] mergelinks = new PendingMergeLink[c.MergeMarks.Count];

            for (int i = 0; i < c.MergeMarks.Count; ++i)
            {
                Commit.MergeSource ms = c.MergeMarks[i];

                long baseMark = -1;
                long fromMark = mCsetIds.GetCsetIdFromMark(ms.Source);
                MergeType mergeType = MergeType.Merge;

                if (ms.Type == Commit.MergeType.Interval)
                {
                    baseMark = mCsetIds.GetCsetIdFromMark(ms.Base);
                    mergeType = MergeType.IntervalCherrypick;
                }

                mergelinks[i] = new PendingMergeLink(
                    baseMark, fromMark, mergeType);
            }
            return mergelinks;
        }

        private long[] GetMergedSourceChangesetIds(Commit c)
        {
            if (c.MergeMarks == null || c.MergeMarks.Count == 0)
                return null;

            List<long> mergedChangesetIds = new List<long>();

            foreach (Commit.MergeSource mergeSource in c.MergeMarks)
            {
                mergedChangesetIds.Add(mCsetIds.GetCsetIdFromMark(mergeSource.Source));
            }

            return mergedChangesetIds.ToArray();
        }

        private void NotifyMessage(string s)
        {
            mNotifier.NotifyMessage(s);
        }

        /// <summary>
        /// Lets a comment such as "Changeset: 57 fix" request changeset id 57; the number ends at
        /// the first space after the prefix. A parse failure only logs a warning. Zero is accepted
        /// without asking the server because Checkin handles it specially. Any other number is used
        /// only if no changeset with that id exists, otherwise CsetId keeps its previous value.
        /// </summary>
        void SetCsetNumberFromComment(Commit c)
        {
            if (!c.Comment.StartsWith("Changeset: "))
                return;

            string sCsetNumber = c.Comment.Substring("Changeset: ".Length);

            int sep = sCsetNumber.IndexOf(' ');
            if (sep > 0)
            {
                sCsetNumber = sCsetNumber.Substring(0, sep);
            }

            long csetNumber = -1;
            try
            {
                csetNumber = Int64.Parse(sCsetNumber);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Error extracting cset number from {0}. {1}",
                    c.Comment, ex.Message);
                return;
            }

            if (csetNumber == 0)
            {
                c.CsetId = csetNumber;
                return;
            }

            ChangesetInfo ci = mItemHandler.GetChangesetInfo(mRepInfo.Id, csetNumber);
            if (ci != null)
            {
                mLog.WarnFormat("The extrated cset number {0} already exists so it will not be reused." +
                        "Extracted cset number from: {1}",
                    csetNumber, c.Comment);
                return;
            }

            c.CsetId = csetNumber;
        }

        /// <summary>
        /// For each modified file, finds its node in the updated tree and adds that revision id to
        /// the file's blob. Paths missing from the tree and blobs missing from the collection are
        /// logged and skipped.
        /// </summary>
        void UpdateBlobCollection(Commit c, ServerTree serverTree)
        {
            if (c.Changes == null || c.Changes.Count == 0)
                return;

            foreach (Commit.Change change in c.Changes)
            {
                if (!(change is ImportCommit.ModifiedContent))
                    continue;

                ImportCommit.ModifiedContent modified = (ImportCommit.ModifiedContent)change;

                TreeNode itemNode = serverTree.Find(modified.Path);

                if (itemNode == null)
                {
                    mLog.WarnFormat("Can't find item for path {0} in tree. Its blob won't be uploaded! cs mark: {1}",
                        modified.Path, c.CsetMark);
                    continue;
                }

                Blob b = mBlobCollection.GetBlob(modified.Blob);
                if (b == null)
                {
                    mLog.WarnFormat("Can't find blob {0} for cset mark {1} (csId:{2}) path {3}",
                        modified.Blob, c.CsetMark, c.CsetId, modified.Path);

                    continue;
                }

                b.AddRevId(itemNode.RevInfo.Id);
            }
        }

        /// <summary>
        /// The comment goes through ImportComment.GetComment, as label comments do, and the ticks
        /// are stored unsigned.
        /// </summary>
        CheckinSource BuildCheckinSource(
            long newCsetId, long parentCset, string comment, long utcTicks,
            PendingMergeLink[] mergelinks)
        {
            CheckinSource csource = new CheckinSource();
            csource.pendingMergeLinks = new SerializedPendingMergeLinks(mergelinks);
            csource.utcTimeTicks = (ulong)utcTicks;
            csource.comment = ImportComment.GetComment(comment);
            csource.parentCset = parentCset;
            csource.newCsetId = newCsetId;
            return csource;
        }

        ICmdNotifier mNotifier;
        BranchOperations mBranchOperations;
        ImportUploader mUploader;
        BlobCollection mBlobCollection;
        /// <summary>
        /// This map is read for the skip, parent, merge and tag lookups, and written after each
        /// successful checkin.
        /// </summary>
        FastCommon.MarkCsetMap mCsetIds;
        IMarkerHandler mMarkerHandler;
        ImportFileReader mReader;
        CheckinImporter mCheckinImporter;
        ImportTreeOperations mTreeOps;
        RepositoryInfo mRepInfo;
        IItemHandler mItemHandler;
        HashAlgorithmType mHashAlgorithmType;
        TreeLoader mTreeLoader;

        static readonly ILog mLog = LogManager.GetLogger("fast-import");

        bool mbImportData;
        bool mbCheckTrees;

        /// <summary>
        /// Counts commits imported by this instance; it drives the progress log every 100 commits.
        /// </summary>
        int mCsetCount = 0;

        int mGetTreeTime = 0;
        int mCheckinTime = 0;
    }
}
