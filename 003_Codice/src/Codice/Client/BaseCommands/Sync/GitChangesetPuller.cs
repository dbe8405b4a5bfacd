/*
 * Imports a sequence of Git commits into a Plastic repository, one commit at a time. For each
 * commit not yet mapped in SyncStorage, it fetches the Git tree, prunes ignored paths, resolves
 * the parent and merge-source changesets, and computes Plastic trees against the parent's tree. It
 * then uploads the changed data, checks in and records the commit-to-changeset mapping, the tree
 * mapping and the latest commit per branch. Commits whose tree is a reference, or that yield no
 * changed tree, are checked in over an existing root revision. Parents must be imported before
 * their children, because loading an unmapped parent's tree throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.Client.BaseCommands.Import;
using static Codice.Client.BaseCommands.Import.Commit;
using Codice.Client.BaseCommands.Sync.Pull;
using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.Foreign;
using Codice.Foreign.Git.Lfs;
using Codice.LogWrapper;
using Codice.Utils;
using MergeType = Codice.CM.Common.MergeType;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Retrieves all commits from the server to the repo for a certain server-repo pair.
    /// Every time a commit is pulled, a Plastic changeset is created in the repository
    /// and the data stored in the appropriate table in the repoobjects.conf database.
    /// </summary>
    public class GitChangesetPuller
    {
        /// <summary>
        /// Callback run after a checkin whose Git tree is known, pairing the Plastic result tree
        /// with the Git tree; for reference commits the reused-revision map and retriever arrive as
        /// null.
        /// </summary>
        public interface ICommitTreeMapper
        {
            void MapTrees(string commit, TreeNode tree, TreeForeignNode foreignTree,
                Dictionary<string, long> reusedToAddedRevs,
                GitReferencesTreeRetriever gitReferencesTreeRetriever);
        }

        /// <summary>
        /// One Checkin overload takes a changed tree; the other takes an existing root revision id
        /// for commits that bring no content changes.
        /// </summary>
        public interface IPlasticOperations
        {
            CheckInResult Checkin(CheckinSource ciSource, ChangedNode changedNode,
                string commitId, long brId, string owner);

            CheckInResult Checkin(CheckinSource ciSource, long rootRevId, string commitId,
                long brId, string owner);

            void ResetRepositoryDate(long utcTicks);
        }

        /// <summary>
        /// Passes revision lookups straight through to GitRevisionStorage; PullCommit creates a new
        /// instance for each commit.
        /// </summary>
        private class RevisionTranslator : IRevisionTranslator
        {
            internal RevisionTranslator(GitRevisionStorage revisionStorage)
            {
                mRevisionStorage = revisionStorage;
            }

            public string GetForeignRevision(long revId)
            {
                return mRevisionStorage.GetForeignRevision(revId);
            }

            public long GetRevisionId(string sha)
            {
                return mRevisionStorage.GetRevisionId(sha);
            }

            GitRevisionStorage mRevisionStorage;
        }

        /// <summary>
        /// One TreeLoader and one revision tree retriever are built here and shared by every
        /// commit, so trees saved after one checkin can be loaded as the parent tree of the next.
        /// </summary>
        public GitChangesetPuller(
            RepositoryInfo repInfo,
            HashAlgorithmType hashAlgorithmType,
            IGitPuller puller,
            GitXlinkTranslator xlinkTranslator,
            GitRevisionStorage revisionStorage,
            SyncStorage storage,
            GitBranchResolver branchResolver,
            PlasticRevisionTreeRetriever.IPlasticOperations treeRetrieverOperations,
            GitDataUploader.IPlasticOperations dataPullerOperations,
            TreeLoader.IPlasticOperations treeLoaderOperations,
            IPlasticOperations plasticOperations,
            DiffOptions diffOptions,
            StatusContainer status,
            SyncCommit.PlasticOwnerType ownerType,
            string[] pathsToIgnore)
        {
            mRepInfo = repInfo;
            mHashAlgorithmType = hashAlgorithmType;
            mPuller = puller;
            mXlinkTranslator = xlinkTranslator;
            mRevisionStorage = revisionStorage;
            mSyncStorage = storage;
            mBranchResolver = branchResolver;
            mDataPullerOperations = dataPullerOperations;
            mDiffOptions = diffOptions;
            mStatusContainer = status;
            mPathsToIgnore = pathsToIgnore;
            mRevisionTreeRetriever = new PlasticRevisionTreeRetriever(treeRetrieverOperations);
            mPlasticOperations = plasticOperations;
            mTreeLoader = new TreeLoader(treeLoaderOperations);
            mOwnerType = ownerType;
        }

        /// <summary>
        /// Pulls the given commits, discarding the ones already imported.
        /// </summary>
        public void PullCommits(List<GitCommit> foreignCsetsToPull, ICommitTreeMapper treeMapper)
        {
            // Save branch mappings even if an exception is thrown.
            // We don't want to loose all of the progress we did up to the point
            // where the exception was thrown.
            try
            {
                // The phase total counts every commit, including those later discarded as already
                // imported.
                SyncPhase importPhase = new SyncPhase(PhaseIdentifier.Importing, foreignCsetsToPull.Count);
                mStatusContainer.Push(importPhase);

                int discardedCommits = 0;

                // Pull commits from Git
                for (int i = 0; i < foreignCsetsToPull.Count; i++)
                {
                    // Progress is reported 1-based, while the log message below prints the 0-based
                    // index.
                    importPhase.SetCurrentStatus(i + 1);

                    GitCommit gitCommit = foreignCsetsToPull[i];

                    // Commit already pulled. Just discard it.
                    if (IsAlreadyImported(gitCommit))
                    {
                        discardedCommits++;
                        continue;
                    }

                    mLog.InfoFormat("Going to pull commit '{0}' ({1}/{2})",
                        gitCommit.Revision, i, foreignCsetsToPull.Count);

                    int start = Environment.TickCount;
                    PullCommit(gitCommit, treeMapper);

                    SyncTimer.Get().UpdateTimer(
                        SyncTimer.SyncTimerTypes.PullCommits, start);

                    LogPullCommitTimers.Log(gitCommit.Revision);

                    PostPullOperations(gitCommit, i);
                }

                // Reached only when every commit was processed without an exception.
                importPhase.SetAsCompletedWithDiscarded(discardedCommits);
            }
            catch
            {
                // Branch mappings collected so far are persisted before the exception is rethrown
                // unchanged with throw.
                SaveCurrentBranchMappings();
                throw;
            }
            finally
            {
                // Timers print on both success and failure.
                SyncTimer.Get().Print();
            }
        }

        private void PullCommit(
            GitCommit c,
            ICommitTreeMapper treeMapper)
        {
            // The downloader and data puller live for a single commit; the finally block clears
            // and disposes them.
            IPlasticCachedDownloader plasticCachedDownloader =
                new PlasticCachedDownloader(mRepInfo.Server, mRepInfo.Id);

            IGitCachedDataPuller gitCachedPuller =
                new GitCachedDataPuller(mPuller);

            try
            {
                // Resolves to 0 when the commit has no parent or its parent is unmapped.
                long parentId = GetParent(c);
                TreeForeignNode gitTree = GetForeignTree(c.Revision);

                // Pruning happens before the reference check, the .lfsconfig lookup and the tree
                // calculation, so ignored paths reach none of them.
                CutIgnoredPathsFromTree(gitTree, mPathsToIgnore);

                // Merge parents that have no Plastic changeset are dropped here.
                long[] mergeSources = GetMergeSources(c);

                // A reference tree is already stored in Plastic, so the commit is checked in over
                // that root revision, and the tree mapper gets no reused revisions or retriever.
                if (gitTree != null && gitTree.IsReference)
                {
                    CheckInResult checkInResult = CheckingCommitWithoutChanges(
                        c, parentId, GetRootRevisionId(gitTree.Revision), mergeSources);

                    MapCheckinResult(c, checkInResult, gitTree, treeMapper, null, null);

                    return;
                }

                // Throws for an unmapped parent other than NO_REVISION, and may return null when
                // the tree cannot be loaded.
                TreeNode plasticParentTree = GetTreeNode(c.Parent);

                string lfsConfigUrl;
                // A true result with a null URL, meaning .lfsconfig disappeared, is also passed on
                // to the puller.
                if (TryGetGitLfsConfigUrlIfChanged(gitTree, plasticCachedDownloader, gitCachedPuller, out lfsConfigUrl))
                {
                    // Update the git-lfs URL if the configuration has changed
                    mPuller.UpdateGitLfsConfigUrl(lfsConfigUrl);
                }

                IRevisionTranslator revisionTranslator = new RevisionTranslator(mRevisionStorage);
                GitReferencesTreeRetriever gitReferencesTreeRetriever = new GitReferencesTreeRetriever(
                    revisionTranslator, mRevisionTreeRetriever, mXlinkTranslator);

                GitTreePuller.Result calculatePlasticTreeResult = CalculatePlasticTrees(
                    plasticParentTree, gitTree, mergeSources, plasticCachedDownloader,
                    revisionTranslator, gitReferencesTreeRetriever, gitCachedPuller);

                // With no server tree nothing is checked in or mapped, so IsAlreadyImported stays
                // false for this commit on a later run.
                if (calculatePlasticTreeResult.PlasticTrees.ServerTree == null)
                    return;

                CheckInResult checkinResult;

                // A null changed tree means the commit changes no content; it is checked in over
                // the computed tree's root revision.
                if (calculatePlasticTreeResult.PlasticTrees.ChgTree == null)
                {
                    checkinResult = CheckingCommitWithoutChanges(c, parentId,
                        calculatePlasticTreeResult.PlasticTrees.ServerTree.RevInfo.Id, mergeSources);

                    MapCheckinResult(c, checkinResult, gitTree, treeMapper, null,
                        gitReferencesTreeRetriever);

                    return;
                }

                checkinResult = CheckinCommitWithChanges(c, parentId,
                    plasticParentTree, mergeSources, calculatePlasticTreeResult.PlasticTrees);

                MapCheckinResult(c, checkinResult, gitTree, treeMapper,
                    calculatePlasticTreeResult.ReusedToAddedRevisions, gitReferencesTreeRetriever);

                // Only the with-changes path stores the updated tree, so a child commit can later
                // load it as its parent tree.
                SaveResultTreeOnCache(
                    calculatePlasticTreeResult.PlasticTrees.ServerTree,
                    checkinResult.Tree, mTreeLoader);
            }
            finally
            {
                plasticCachedDownloader.Clear();

                // The data puller is disposed only when its concrete type implements IDisposable.
                if (gitCachedPuller is IDisposable)
                    ((IDisposable)gitCachedPuller).Dispose();
            }
        }

        /// <summary>
        /// Walks each ignored path segment by segment and removes only its last node. A missing
        /// segment stops that path silently. For example, "src/gen" finds src under the root and
        /// removes gen from src, while an empty path produces no segments and cuts nothing.
        /// </summary>
        static void CutIgnoredPathsFromTree(TreeForeignNode gitTree, string[] ignoredPaths)
        {
            if (gitTree == null)
                return;

            foreach (string path in ignoredPaths)
            {
                // TrimEntries and RemoveEmptyEntries make " a / b /" yield just "a" and "b".
                string[] pieces = path.Split(
                    new[] { '/' },
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                TreeForeignNode treeToCut = gitTree;
                for (int i = 0; i < pieces.Length; i++)
                {
                    TreeForeignNode childToCut = treeToCut.GetChildByName(pieces[i]);

                    if (childToCut == null)
                    {
                        break;
                    }

                    if (i == pieces.Length - 1)
                    {
                        treeToCut.RemoveChild(childToCut);
                        break;
                    }

                    treeToCut = childToCut;
                }
            }
        }

        /// <summary>
        /// Times GitTreePuller.PullGitTree, which derives the Plastic server and changed trees from
        /// the Git tree and the parent tree.
        /// </summary>
        GitTreePuller.Result CalculatePlasticTrees(
            TreeNode plasticParentTree,
            TreeForeignNode gitTree,
            IList<long> mergeSourceCsets,
            IPlasticCachedDownloader plasticCachedDownloader,
            IRevisionTranslator revisionTranslator,
            GitReferencesTreeRetriever gitReferencesTreeRetriever,
            IGitCachedDataPuller gitCachedPuller)
        {
            int start = Environment.TickCount;

            GitTreePuller.Result calculatePlasticTreeResult = GitTreePuller.PullGitTree(
                gitTree, plasticParentTree, mergeSourceCsets,
                mDiffOptions, revisionTranslator,
                plasticCachedDownloader, gitCachedPuller,
                mXlinkTranslator, gitReferencesTreeRetriever, mTreeLoader);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.ApplyChanges, start);

            return calculatePlasticTreeResult;
        }

        /// <summary>
        /// Builds the checkin source with merge links and checks in a changeset whose root is an
        /// existing revision.
        /// </summary>
        CheckInResult CheckingCommitWithoutChanges(
            GitCommit c, long parent, long rootRevId, IList<long> mergeSourceCsets)
        {
            int start = Environment.TickCount;
            CheckinSource ciSource = BuildCheckinSource(
                c.Comment, GetTimestamp(c), parent,
                BuildPendingMergeLinks(mergeSourceCsets));

            CheckInResult result = mPlasticOperations.Checkin(
                ciSource, rootRevId, c.Revision.ToString(),
                GetBranchId(c, parent), GetOwner(c));

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.CheckInChanges, start);

            return result;
        }

        /// <summary>
        /// Order matters: changed data is uploaded first, then revision merges are calculated on
        /// the changed tree, then the checkin runs. Upload time is timed separately from checkin
        /// time.
        /// </summary>
        CheckInResult CheckinCommitWithChanges(
            GitCommit c,
            long parentCset,
            TreeNode parentTree,
            IList<long> mergeSourceCsets,
            GitTreePuller.PlasticTrees plasticTrees)
        {
            int start = Environment.TickCount;

            GitDataUploader.UploadChangedData(mRepInfo, mHashAlgorithmType,
                plasticTrees.ChgTree, mDataPullerOperations);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.UploadData, start);

            start = Environment.TickCount;

            PendingMergeLink[] pendingLinks = BuildPendingMergeLinks(mergeSourceCsets);

            // The same pendingLinks array goes into the checkin source below, so merge calculation
            // and checkin see identical links.
            GitRevisionMergesCalculator.CalculateRevisionMerges(
                plasticTrees.ChgTree, parentTree, pendingLinks, mTreeLoader);

            CheckinSource ciSource = BuildCheckinSource(c.Comment,
                GetTimestamp(c), parentCset, pendingLinks);

            CheckInResult ciResult = mPlasticOperations.Checkin(
                ciSource, plasticTrees.ChgTree, c.Revision,
                GetBranchId(c, parentCset), GetOwner(c));

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.CheckInChanges, start);

            return ciResult;
        }

        /// <summary>
        /// Merges the checkin result into the generated server tree before TreeLoader saves it.
        /// </summary>
        static void SaveResultTreeOnCache(TreeNode generatedServerTree,
            TreeNode ciResultTree, TreeLoader treeLoader)
        {
            int start = Environment.TickCount;

            GitPlasticResultTreeUpdater.UpdateTreeWithCiResult(
                generatedServerTree, ciResultTree);

            treeLoader.SaveTree(generatedServerTree);

            SyncTimer.Get().UpdateTimer(SyncTimer.SyncTimerTypes.UpdateTree, start);
        }

        /// <summary>
        /// Tree mapping needs a Git tree, but the changeset mapping is recorded in every case.
        /// </summary>
        void MapCheckinResult(
            GitCommit c, CheckInResult ciResult,
            TreeForeignNode gitTree, ICommitTreeMapper treeMapper,
            Dictionary<string, long> reusedToAddedRevs,
            GitReferencesTreeRetriever gitReferencesTreeRetriever)
        {
            int start = Environment.TickCount;

            if (gitTree != null)
            {
                treeMapper.MapTrees(
                    c.Revision, ciResult.Tree, gitTree, reusedToAddedRevs,
                    gitReferencesTreeRetriever);
            }

            MapChangeset(c, ciResult);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.MapRevisions, start);
        }

        /// <summary>
        /// A reference tree must already have a stored Plastic revision; -1 aborts the import with
        /// an exception.
        /// </summary>
        long GetRootRevisionId(string foreignTree)
        {
            long rootRevisionId = mRevisionStorage.GetRevisionId(foreignTree);
            if (rootRevisionId == -1L)
            {
                // Tree will exist cause we had to store it when the referenced commit was pulled
                throw new Exception("Error importing reference commit: Referenced tree not found.");
            }

            return rootRevisionId;
        }

        /// <summary>
        /// Saves the commit mapping, then marks this commit as the latest seen on its branch.
        /// </summary>
        void MapChangeset(GitCommit c, CheckInResult ciResult)
        {
            int start = Environment.TickCount;

            mSyncStorage.SaveGitPulledChangesetMapping(ciResult.CreatedChangesetId, c);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.MapChangeset, start);

            // The branch is resolved with CS_CHILD_TO_PARENT as the parent changeset rather than
            // the commit's real parent.
            long branchID = mBranchResolver.GetBranchId(c.Revision, CS_CHILD_TO_PARENT);

            // Later commits on the same branch overwrite earlier ones, so each branch keeps only
            // its last imported commit.
            mCurrentBranchMappings[branchID] = c.Revision;
        }

        /// <summary>
        /// An unmapped NO_REVISION falls back to changeset 0, and any other unmapped revision
        /// throws. A tree that fails to load is logged and returned as null.
        /// </summary>
        TreeNode GetTreeNode(string rev)
        {
            int start = Environment.TickCount;

            long csetMapping = mSyncStorage.GetChangesetMapping(rev);
            if (csetMapping == CS_NOT_FOUND)
            {
                if (rev != ForeignRevision.NO_REVISION)
                    throw new Exception(string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncCommitNotFound), rev));

                csetMapping = 0L;
            }

            TreeNode result = mTreeLoader.LoadTree(csetMapping);

            SyncTimer.Get().UpdateTimer(SyncTimer.SyncTimerTypes.GetTrees, start);

            if (result != null)
                return result;

            mLog.ErrorFormat(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BisyncTreeNotRetrieved),
                csetMapping);
            return null;
        }

        TreeForeignNode GetForeignTree(string rev)
        {
            int start = Environment.TickCount;

            TreeForeignNode result = mPuller.GetForeignTree(rev);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.GetForeignTrees, start);

            if (result != null)
                return result;

            mLog.ErrorFormat(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BisyncForeignTreeNotRetrieved),
                rev);

            return null;
        }

        /// <summary>
        /// Unlike GetTreeNode, an unmapped parent does not throw here; it simply becomes 0.
        /// </summary>
        long GetParent(GitCommit c)
        {
            if (ForeignRevision.IsNullOrEmpty(c.Parent))
                return 0L;

            long parent = mSyncStorage.GetChangesetMapping(c.Parent);
            return parent == CS_NOT_FOUND ? 0L : parent;
        }

        /// <summary>
        /// Null merges give an empty array, and unmapped merges are skipped: with merges a and b,
        /// where only a maps to 12, the result is [12].
        /// </summary>
        long[] GetMergeSources(GitCommit commit)
        {
            if (commit.Merges == null)
                return new long[0];

            List<long> result = new List<long>();

            foreach (string merge in commit.Merges)
            {
                long mergeFound = mSyncStorage.GetChangesetMapping(merge);

                if (mergeFound == CS_NOT_FOUND)
                    continue;

                result.Add(mergeFound);
            }

            return result.ToArray();
        }

        void PostPullOperations(GitCommit c, int iteration)
        {
            // Index 0 refers to the list position, so this runs only when the first commit in the
            // list was actually imported.
            if (iteration == 0)
                mPlasticOperations.ResetRepositoryDate(GetTimestamp(c));

            // After this the commit's data is gone, so nothing later may read it.
            c.Clear(); // clean the struct as we don't need the info anymore
        }

        bool IsAlreadyImported(GitCommit c)
        {
            if (mSyncStorage.GetChangesetMapping(c.Revision) == CS_NOT_FOUND)
                return false;

            mLog.InfoFormat(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BisyncCommitDiscarded),
                c.Revision);

            return true;
        }

        long GetBranchId(GitCommit c, long parentCset)
        {
            return mBranchResolver.GetBranchId(c.Revision, parentCset);
        }

        /// <summary>
        /// Owner and timestamp both follow mOwnerType: Author uses author info, any other value
        /// uses committer info.
        /// </summary>
        string GetOwner(GitCommit c)
        {
            if (mOwnerType == SyncCommit.PlasticOwnerType.Author)
                return c.AuthorInfo.Name;

            return c.CommitterInfo.Name;
        }

        long GetTimestamp(GitCommit c)
        {
            GitCommit.UserInfo userNode = mOwnerType == SyncCommit.PlasticOwnerType.Author ?
                c.AuthorInfo : c.CommitterInfo;

            return userNode.Timestamp.UtcTicks;
        }

        /// <summary>
        /// A null input yields null links and an empty input yields an empty array. Every link uses
        /// CS_CHILD_TO_PARENT as its first argument and the merge-source changeset as its second.
        /// </summary>
        PendingMergeLink[] BuildPendingMergeLinks(IList<long> mergeSourceCsets)
        {
            if (mergeSourceCsets == null)
                return null;

            List<PendingMergeLink> result = new List<PendingMergeLink>();

            foreach (long cset in mergeSourceCsets)
            {
                // Although we don't know for sure (right now is the best information
                // we have) if the link should be added as Merge or Cherrypick, we
                // always assume the logic will be the same and hence we assume
                // 'Merge'.
                MergeType linkType = MergeType.Merge;

                result.Add(new PendingMergeLink(CS_CHILD_TO_PARENT, cset, linkType));
            }

            return result.ToArray();
        }

        /// <summary>
        /// For each branch id, the branch name comes from the resolver and the changeset id comes
        /// from the commit's stored mapping.
        /// </summary>
        void SaveCurrentBranchMappings()
        {
            foreach (KeyValuePair<long, string> rev in mCurrentBranchMappings)
            {
                string brName = mBranchResolver.GetReferenceName(rev.Value);
                long csetMapping = mSyncStorage.GetChangesetMapping(rev.Value);

                mSyncStorage.SaveBranchMapping(rev.Key, brName, csetMapping);
            }
        }

        /// <summary>
        /// Ticks are cast to ulong for the checkin source, and the time spent is added to the
        /// CheckInChanges timer.
        /// </summary>
        CheckinSource BuildCheckinSource(
            string comment, long utcTicks, long parentCset, PendingMergeLink[] mergelinks)
        {
            int start = Environment.TickCount;

            CheckinSource ciSource = new CheckinSource();
            ciSource.pendingMergeLinks = new SerializedPendingMergeLinks(mergelinks);
            ciSource.utcTimeTicks = (ulong)utcTicks;
            ciSource.comment = ImportComment.GetComment(comment);
            ciSource.parentCset = parentCset;

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.CheckInChanges, start);

            return ciSource;
        }

        /// <summary>
        /// Reports true when the LFS URL must change: .lfsconfig vanished after being seen, giving
        /// a null URL, or a new revision appeared and was parsed. Only the root-level .lfsconfig is
        /// checked.
        /// </summary>
        bool TryGetGitLfsConfigUrlIfChanged(
            TreeForeignNode gitTree, IPlasticCachedDownloader plasticCachedDownloader,
            IGitCachedDataPuller gitCachedPuller, out string lfsConfigUrl)
        {
            lfsConfigUrl = null;
            if (gitTree == null)
                return false;

            TreeForeignNode lfsConfigFileNode = gitTree.GetChildByName(".lfsconfig");

            // No forgien .lfsconfig found, reset lfs setting
            if (lfsConfigFileNode == null ||
                !lfsConfigFileNode.IsFile)
            {
                // No file now and none seen before leaves nothing to update.
                if (mLastLfsConfigFileRevision == null)
                    return false;

                mLastLfsConfigFileRevision = null;
                return true;
            }

            // The .lfsconfig file was the same as the last ones
            if (mLastLfsConfigFileRevision == lfsConfigFileNode.Revision)
                return false;

            // The revision is recorded before its content is read, so if a later step returns
            // false, the same revision is not tried again.
            mLastLfsConfigFileRevision = lfsConfigFileNode.Revision;

            if (!lfsConfigFileNode.IsReference)
            {
                // The .lfsconfig file from the Git remote
                string lfsConfigFile = gitCachedPuller.GetFile(lfsConfigFileNode.Revision).Path;
                lfsConfigUrl = ParseLfsConfig.ParseLfsUrl(lfsConfigFile);
                return true;
            }

            // The .lfsconfig file from the existing Plastic revision
            long lfsConfigFileRevId = mRevisionStorage.GetRevisionId(
                lfsConfigFileNode.Revision);

            // With this option there is no forward reference, since the file
            // should be already pulled or even generated
            if (lfsConfigFileRevId == -1L)
            {
                return false;
            }

            TreeNode lfsConfigTreeNode = mRevisionTreeRetriever.GetTreeNode(lfsConfigFileRevId);

            if (lfsConfigTreeNode == null)
                return false;

            string lfsConfigFilePlastic = plasticCachedDownloader.GetDataDiskPath(
                lfsConfigTreeNode.RevInfo);

            if (lfsConfigFilePlastic == null)
                return false;

            // Download the .lfsconfig file if is not in the cache
            plasticCachedDownloader.DownloadAll();

            lfsConfigUrl = ParseLfsConfig.ParseLfsUrl(lfsConfigFilePlastic);

            return true;
        }

        /// <summary>
        /// Map that holds the branch id as key and commit hash as value.
        /// </summary>
        Dictionary<long, string> mCurrentBranchMappings = new Dictionary<long, string>();

        /// <summary>
        /// Revision of the last .lfsconfig seen by this puller across commits; null means none has
        /// been seen.
        /// </summary>
        string mLastLfsConfigFileRevision = null;

        readonly IGitPuller mPuller;
        readonly GitBranchResolver mBranchResolver;
        readonly IRevisionTreeRetriever mRevisionTreeRetriever;

        readonly StatusContainer mStatusContainer;
        readonly RepositoryInfo mRepInfo;

        readonly HashAlgorithmType mHashAlgorithmType;

        readonly IPlasticOperations mPlasticOperations;
        readonly TreeLoader mTreeLoader;

        readonly SyncCommit.PlasticOwnerType mOwnerType;

        readonly GitDataUploader.IPlasticOperations mDataPullerOperations;
        readonly GitXlinkTranslator mXlinkTranslator;
        readonly GitRevisionStorage mRevisionStorage;
        readonly SyncStorage mSyncStorage;
        readonly DiffOptions mDiffOptions;

        readonly string[] mPathsToIgnore;

        /// <summary>
        /// Both constants are -1: one marks a missing changeset mapping, the other is passed as the
        /// parent changeset to the branch resolver and to PendingMergeLink.
        /// </summary>
        const long CS_NOT_FOUND = -1L;
        const long CS_CHILD_TO_PARENT = -1L;

        static readonly ILog mLog = LogManager.GetLogger("Git");
    }
}
