/*
 * Exports Plastic changesets to Git one at a time and registers the branch and tag refs to push.
 * For each changeset it loads the partial tree and strips ignored paths. It then picks up
 * `.lfsconfig` changes, prunes empty directories and builds a foreign tree. Next it downloads the
 * file data, writes the commit and maps revisions and the changeset to the new commit sha. State
 * is shared across changesets: the revision and sync storages hold the mappings that later
 * changesets, refs and tags resolve through. The last seen `.lfsconfig` revision is also kept, so
 * changesets must be exported parent-first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Interfaces;
using Codice.Client.Common;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.BaseCommands.Sync.Xlinks;
using Codice.Client.BaseCommands.Sync.Xlinks.Git;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.Foreign;
using Codice.Foreign.Git.Lfs;
using Codice.LogWrapper;

using ExportedBranches = System.Collections.Generic.List<Codice.Client.BaseCommands.Sync.GitChangesetExporter.ExportedBranch>;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitChangesetExporter
    {
        /// <summary>
        /// A tag registered for push, kept so `SaveLocalTagReferences` can store the mapping only
        /// once the push result shows which refs were actually updated.
        /// </summary>
        public class ExportedTag
        {
            public long MarkerId;
            public string Name;
            public long ChangesetId;
        }

        /// <summary>
        /// A branch ref that was pushed. `RefName` is compared against ref names with the
        /// `refs/heads/` prefix already stripped.
        /// </summary>
        public class ExportedBranch
        {
            public readonly long BranchId;
            public readonly string RefName;
            public readonly long ChangesetId;

            public ExportedBranch(long brId, string refName, long csetId)
            {
                BranchId = brId;
                RefName = refName;
                ChangesetId = csetId;
            }
        }

        public GitChangesetExporter(
            RepositoryInfo repInfo,
            Foreign.CommitExporter commitExporter,
            Foreign.Git.Lfs.GitLfs gitLfs,
            GitXlinkTranslator xlinkTranslator,
            GitRevisionStorage revisionStorage,
            SyncStorage syncStorage,
            StatusContainer statusQueue,
            string[] pathsToIgnore)
        {
            mRepInfo = repInfo;
            mCommitExporter = commitExporter;
            mXlinkTranslator = xlinkTranslator;
            mRevisionStorage = revisionStorage;
            mSyncStorage = syncStorage;
            // The item handler is fetched once for the repository's server and serves every tree
            // and revision query in this class.
            mItemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
            mStatusContainer = statusQueue;
            mGitLfs = gitLfs;

            // The caller's array is copied, and `.git` is added once, so a `.git` directory in the
            // tree is never exported no matter what the caller passes.
            mPathsToIgnore = new List<string>(pathsToIgnore);
            if (!mPathsToIgnore.Contains(GIT_FOLDER))
                mPathsToIgnore.Add(GIT_FOLDER);
        }

        /// <summary>
        /// Convenience entry point: the status counter starts at 1, and the total is the number of
        /// changesets in the list.
        /// </summary>
        public void ExportChangesets(IList<ChangesetInfo> changesets, IList<MergeLink> merges)
        {
            ChangesetList changesetsList = new ChangesetList(changesets, merges);

            ExportChangesets(changesetsList, 1, changesetsList.GetChangesetCount());
        }

        /// <summary>
        /// Exports every changeset left in the list, in the order `ChangesetList` hands them out.
        /// The downloader, tree builder, xlink pusher and revision tree mapper are created once and
        /// reused for all of them. `current` and `total` only drive the progress status.
        /// </summary>
        public void ExportChangesets(
            ChangesetList changesetsList, int current, int total)
        {
            SyncFileDownloader downloader = new SyncFileDownloader(
                mRepInfo.Server, mRepInfo.Id);
            GitRevisionTreeMapper revisionTreeMapper = new GitRevisionTreeMapper(
                mRevisionStorage);

            // The root revision id comes from the tree of changeset 0 and is given to the foreign
            // tree builder.
            long rootRevId = mItemHandler.GetChangesetTree(
                mRepInfo.Id, 0, "/", TreeOptions.None).RevInfo.Id;

            ForeignTreeBuilder treeBuilder = ForeignTreeBuilder.BuildForGitSync(
                mRevisionStorage, mXlinkTranslator,
                downloader, rootRevId, mRepInfo.Name);

            Codice.Client.BaseCommands.Sync.Xlinks.Git.GitXlinkPusher xlinkPusher =
                new Codice.Client.BaseCommands.Sync.Xlinks.Git.GitXlinkPusher(
                    downloader, mXlinkTranslator);

            SyncPhase phaseExport = new SyncPhase(
                PhaseIdentifier.Exporting, total);
            phaseExport.SetCurrentStatus(current);

            // The phase is pushed before the loop, so progress is visible while changesets are
            // exported.
            mStatusContainer.Push(phaseExport);

            while (changesetsList.HasMoreChangeset())
            {
                int iStartTime = Environment.TickCount;

                ChangesetInfo csetInfo = changesetsList.NextChangeset();

                List<long> cSetMerges = changesetsList.GetMerges(csetInfo);

                phaseExport.CurrentItemName = csetInfo.ChangesetId.ToString();

                ExportChangeset(
                    csetInfo, cSetMerges, treeBuilder, downloader, xlinkPusher, revisionTreeMapper);

                phaseExport.SetCurrentStatus(current++);

                SyncTimer.Get().UpdateTimer(SyncTimer.SyncTimerTypes.PushCommits, iStartTime);
            }

            phaseExport.SetAsCompleted();

            SyncTimer.Get().Print();

            // Mapping warnings are read from sync storage only after every changeset has been
            // exported.
            HandleMappingWarnings();
        }

        /// <summary>
        /// The steps run in a fixed order. The ignored paths are removed first, so they affect
        /// neither the LFS check nor the empty-directory pruning nor the foreign tree. File data is
        /// downloaded only after the foreign tree is built, and symlinks are converted after that
        /// download. The commit is exported before the trees are mapped, and the changeset mapping
        /// is saved last.
        /// </summary>
        void ExportChangeset(
            ChangesetInfo changeset, List<long> merges,
            ForeignTreeBuilder builder, SyncFileDownloader downloader,
            Codice.Client.BaseCommands.Sync.Xlinks.Git.GitXlinkPusher xlinkPusher,
            GitRevisionTreeMapper revisionTreeMapper)
        {
            int iStartTime = Environment.TickCount;

            mLog.InfoFormat("Going to export cs:{0}", changeset.ChangesetId);

            Codice.CM.Common.Tree.TreeNode rootNode =
                mItemHandler.GetPartialChangesetTree(mRepInfo.Id, changeset.ChangesetId);

            // This runs before the LFS lookup, so an ignored `.lfsconfig` at the root is never
            // read.
            CutIgnoredPathsFromTree(rootNode, mPathsToIgnore);

            string lfsConfUrl;
            // The URL is updated only when the root `.lfsconfig` changed since the previous
            // changeset. If the file disappeared, the out value is null and null is passed on.
            if (TryGetGitLfsConfigUrlIfChanged(rootNode, downloader, out lfsConfUrl))
            {
                mGitLfs.UpdateGitLfsConfigUrl(lfsConfUrl);
            }

            // The ids of the removed plain empty directories are kept so they can be mapped to
            // `EMPTY_TREE` once the commit exists.
            List<long> revisionIdsOfRemovedEmptyDirectories =
                RemoveEmptyDirectories(rootNode, mRevisionStorage);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.GetPartialTrees, iStartTime);

            iStartTime = Environment.TickCount;

            TreeForeignNode root = builder.BuildForeignTree(rootNode);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.BuildForeignTrees, iStartTime);

            iStartTime = Environment.TickCount;

            // All downloads run here, after the foreign tree has been built with the same
            // downloader instance.
            downloader.DownloadAll();

            GitExportChangesetOperations.ConvertSymlinks(builder.Symlinks);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.DownloadRevisionData, iStartTime);

            if (xlinkPusher != null)
            {
                iStartTime = Environment.TickCount;
                xlinkPusher.UpdateGitModules(root, rootNode);
                SyncTimer.Get().UpdateTimer(
                    SyncTimer.SyncTimerTypes.BuildForeignXlinks, iStartTime);
            }

            // The parent and merge shas are read from sync storage. This is why each earlier
            // changeset's mapping must already have been saved at the end of its own export.
            GitCommit gitCommit = GitExportChangesetOperations.BuildGitCommit(
                mSyncStorage, changeset, merges);

            iStartTime = Environment.TickCount;

            string beheadCommitSha = mCommitExporter.ExportCommit(
                gitCommit, root);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.BlobObjects, iStartTime);

            // The revisions of this changeset's tree are recorded against the new foreign tree in
            // the revision storage.
            revisionTreeMapper.MapTrees(rootNode, root, null, null);

            // Mapping the pruned directories to `EMPTY_TREE` lets `RemoveEmptyDirectories`
            // recognise them as empty when later changesets reference them.
            if (revisionIdsOfRemovedEmptyDirectories.Count > 0)
                revisionTreeMapper.MapEmptyDirectories(
                    revisionIdsOfRemovedEmptyDirectories, EMPTY_TREE);

            // This mapping lets later changesets find their parent. `UpdateReferences` and
            // `ExportTags` also rely on it to resolve the changeset to a sha.
            mSyncStorage.SaveGitPushedChangesetMapping(
                changeset.ChangesetId, beheadCommitSha);

            // The downloaded files are deleted after each changeset, so the reused downloader
            // starts empty for the next one.
            downloader.RemoveDownloadedFiles();
        }

        /// <summary>
        /// Registers one `refs/heads/&lt;name&gt;` push per branch head. For example, `main` → 42
        /// resolves changeset 42's mapped sha and adds `refs/heads/main`. An unmapped head throws,
        /// and stops the remaining branches.
        /// </summary>
        public void UpdateReferences(
            Dictionary<string, long> referenceHeads,
            List<ReferenceToPush> refsToPush)
        {
            foreach (KeyValuePair<string, long> item in referenceHeads)
            {
                string foreignRev = ResolveChangesetReference(item.Value, true);

                mLogGit.InfoFormat("UpdateReferences (rep:{0}) {1} - {2}",
                    mRepInfo.Name, foreignRev, item.Key);

                mLog.InfoFormat("Branch '{0}' -> {1} registered to push", item.Key, foreignRev);

                refsToPush.Add(new ReferenceToPush(
                    string.Concat("refs/heads/", item.Key), foreignRev));
            }
        }

        /// <summary>
        /// Registers a `refs/tags/&lt;name&gt;` push for each marker whose changeset has a mapped
        /// sha. The name comes from `TagReferenceMapper`. Unresolved markers are logged and
        /// skipped. The returned list holds only the registered tags.
        /// </summary>
        public List<ExportedTag> ExportTags(
            IList<MarkerInfo> markers, List<ReferenceToPush> refsToPush)
        {
            List<ExportedTag> tagsPushed = new List<ExportedTag>();

            if (markers == null || markers.Count == 0)
                return tagsPushed;

            foreach (MarkerInfo marker in markers)
            {
                string tagName = TagReferenceMapper.GetNameToExport(marker.Name);

                string foreignRev = ResolveChangesetReference(marker.Changeset, false);

                if (foreignRev == null)
                {
                    mLog.WarnFormat(
                        "Tag '{0}' was dicarded because the foreign revision " +
                        "of the changeset {1} could not be resolved",
                        tagName, marker.Changeset);

                    continue;
                }

                mLog.InfoFormat("Tag '{0}' -> {1} registered to push", tagName, foreignRev);

                refsToPush.Add(new ReferenceToPush(
                    string.Concat("refs/tags/", tagName), foreignRev));

                tagsPushed.Add(new ExportedTag()
                {
                    MarkerId = marker.Id,
                    Name = tagName,
                    ChangesetId = marker.Changeset
                });
            }

            return tagsPushed;
        }

        /// <summary>
        /// Saves tag mappings only for exported tags whose ref is not listed in `refsNotUpdated`.
        /// For example, `refs/tags/v1` being listed there suppresses tag `v1`. Returns how many
        /// were saved; null or empty input gives 0.
        /// </summary>
        public int SaveLocalTagReferences(
            List<ExportedTag> tags, IEnumerable<string> refsNotUpdated)
        {
            if (tags == null || tags.Count == 0)
                return 0;

            HashSet<string> tagNamesNotUpdated = GetCleanRefNamesNotUpdate(
                "refs/tags/", refsNotUpdated);

            int referencesSaved = 0;

            foreach (ExportedTag tag in tags)
            {
                if (tagNamesNotUpdated.Contains(tag.Name))
                    continue;

                mSyncStorage.SaveTagMapping(tag.MarkerId, tag.Name, tag.ChangesetId);

                referencesSaved++;
            }

            return referencesSaved;
        }

        /// <summary>
        /// Same filtering as for tags, but using `refs/heads/`. Each branch whose `RefName` is not
        /// listed is saved through the mapper, and the count is returned.
        /// </summary>
        public int SaveLocalBranchReferences(
            GitBranchReferenceMapper mapper,
            ExportedBranches exportedBranches,
            IEnumerable<string> refsNotUpdated)
        {
            HashSet<string> branchesNotUpdated = GetCleanRefNamesNotUpdate(
                "refs/heads/", refsNotUpdated);

            int referencesSaved = 0;

            foreach (ExportedBranch branch in exportedBranches)
            {
                if (branchesNotUpdated.Contains(branch.RefName))
                    continue;

                mapper.SaveForeignReferenceInBranch(
                    branch.BranchId, branch.RefName, branch.ChangesetId);

                referencesSaved++;
            }

            return referencesSaved;
        }

        /// <summary>
        /// Looks up the foreign sha stored for the changeset. When nothing is mapped it either
        /// throws a localized error or returns null, depending on `bFailOnError`.
        /// </summary>
        string ResolveChangesetReference(long csetId, bool bFailOnError)
        {
            string result = mSyncStorage.GetChangesetMapping(csetId);

            if (!ForeignRevision.IsNullOrEmpty(result))
                return result;

            if (!bFailOnError)
                return null;

            throw new Exception(string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BisyncChangesetNotTranslated),
                csetId));
        }

        void HandleMappingWarnings()
        {
            List<MappingWarning> mappingWarnings = mSyncStorage.GetMappingWarnings();
            if (mappingWarnings == null || mappingWarnings.Count == 0)
                return;

            mLog.Warn("There are commits exported with different sha from the git one:");
            foreach (MappingWarning mappingWarning in mappingWarnings)
            {
                mLog.WarnFormat(
                    "\tcs:{0} - git-sha:{1} - plastic-sha:{2}",
                    mappingWarning.CsetId,
                    mappingWarning.ForeignRev,
                    mappingWarning.PlasticRev);
            }
        }

        /// <summary>
        /// Checks only the `.lfsconfig` directly under the root. `mLastLfsConfigFileRevision` is
        /// compared and updated so that unchanged reference nodes return false. Absent or directory
        /// entries report true just once after a real file was seen. A non-reference file node is
        /// always treated as changed: it is downloaded and parsed.
        /// </summary>
        bool TryGetGitLfsConfigUrlIfChanged(
            TreeNode tree,
            SyncFileDownloader downloader,
            out string lfsConfigUrl)
        {
            lfsConfigUrl = null;

            if (tree == null)
                return false;

            TreeNode lfsConfigNode = tree.GetChildByName(GitLfsConfigFileName);

            // The file is gone. If it was already absent, nothing changed. Otherwise the state is
            // reset and true is returned with a null URL.
            if (lfsConfigNode == null)
            {
                if (mLastLfsConfigFileRevision == NeverSeenBefore)
                    return false;

                mLastLfsConfigFileRevision = NeverSeenBefore;
                return true;
            }

            RevisionInfo lfsConfigRevInfo = lfsConfigNode.RevInfo;

            // For a reference node, an unchanged revision id returns early. A changed one needs
            // its `RevisionInfo` fetched from the server, since only the id is at hand.
            if (ReferenceTreeNode.IsReference(lfsConfigNode))
            {
                long revisionId = ReferenceTreeNode.GetRevisionId(lfsConfigNode);

                if (mLastLfsConfigFileRevision == revisionId)
                    return false;

                lfsConfigRevInfo = mItemHandler.GetRevisionInfo(
                    mRepInfo.Id, revisionId);
            }

            if (lfsConfigRevInfo == null ||
                lfsConfigRevInfo.Type == EnumRevisionType.enDirectory)
            {
                if (mLastLfsConfigFileRevision == NeverSeenBefore)
                    return false;

                mLastLfsConfigFileRevision = NeverSeenBefore;
                return true;
            }

            mLastLfsConfigFileRevision = lfsConfigRevInfo.Id;

            // `DownloadAll` runs here, so the file is on disk before it is parsed rather than
            // waiting for the later bulk download.
            string lfsConfigDiskPath = downloader.GetDiskFile(lfsConfigRevInfo);

            downloader.DownloadAll();

            lfsConfigUrl = ParseLfsConfig.ParseLfsUrl(lfsConfigDiskPath);
            return true;
        }

        /// <summary>
        /// Keeps only the refs starting with `prefix` and strips it. For example, `refs/tags/v1`
        /// with prefix `refs/tags/` gives `v1`; refs under other prefixes are dropped.
        /// </summary>
        static HashSet<string> GetCleanRefNamesNotUpdate(
            string prefix, IEnumerable<string> refsNotUpdated)
        {
            return new HashSet<string>(
                from head in refsNotUpdated
                where head.StartsWith(prefix)
                select head.Substring(prefix.Length));
        }

        /// <summary>
        /// For each ignored path, walks the tree one component at a time and removes the node for
        /// the last component from its parent. The walk stops quietly when any component is
        /// missing.
        /// </summary>
        static void CutIgnoredPathsFromTree(
            Codice.CM.Common.Tree.TreeNode tree, List<string> ignoredPaths)
        {
            foreach (string ignoredPath in ignoredPaths)
            {
                // Empty segments are dropped and each segment is trimmed. So `" a / b "` gives
                // `"a"`, `"b"`, and an empty path gives no components and removes nothing.
                string[] split = ignoredPath.Split('/',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                Codice.CM.Common.Tree.TreeNode subTree = tree;

                for (int i = 0; i < split.Length; i++)
                {
                    Codice.CM.Common.Tree.TreeNode node =
                        subTree.GetChildByName(split[i]);

                    if (node == null)
                    {
                        break;
                    }

                    // Only the final component is removed. For `a/b/c`, `c` is removed from `b`
                    // while `a` and `b` stay.
                    if (i == split.Length - 1)
                    {
                        subTree.RemoveChild(node);
                        break;
                    }

                    subTree = node;
                }
            }
        }

        /// <summary>
        /// Walks the directories breadth-first from the root. Plain directories with no children
        /// are removed and their revision ids returned. Reference directories are removed, without
        /// collecting ids, when storage already maps them to `EMPTY_TREE`.
        /// </summary>
        static List<long> RemoveEmptyDirectories(
            TreeNode tree,
            GitRevisionStorage storage)
        {
            List<long> revisionIds = new List<long>();

            Queue<TreeNode> dirsToTraverse = new Queue<TreeNode>();
            dirsToTraverse.Enqueue(tree);

            while (dirsToTraverse.Count > 0)
            {
                TreeNode dir = dirsToTraverse.Dequeue();

                // Iterating backwards keeps the not-yet-visited indexes valid when `RemoveChildAt`
                // shifts the later children.
                for (int i = dir.ChildrenCount - 1; i >= 0; i--)
                {
                    TreeNode subTree = dir.GetChild(i);

                    // A reference node has no loaded children, so a directory is judged empty only
                    // by its stored foreign revision.
                    if (ReferenceTreeNode.IsReference(subTree))
                    {
                        if (ReferenceTreeNode.GetRevisionType(subTree) !=
                            EnumRevisionType.enDirectory)
                            continue;

                        if (storage.GetForeignRevision(
                            ReferenceTreeNode.GetRevisionId(subTree)) == EMPTY_TREE)
                            dir.RemoveChildAt(i);

                        continue;
                    }

                    if (!subTree.IsDirectory())
                        continue;

                    if (subTree.HasChildren)
                    {
                        dirsToTraverse.Enqueue(subTree);
                        continue;
                    }

                    revisionIds.Add(subTree.RevInfo.Id);
                    dir.RemoveChildAt(i);
                }
            }

            return revisionIds;
        }

        readonly RepositoryInfo mRepInfo;
        readonly Foreign.CommitExporter mCommitExporter;
        readonly IItemHandler mItemHandler;
        readonly GitRevisionStorage mRevisionStorage;
        readonly SyncStorage mSyncStorage;
        readonly GitXlinkTranslator mXlinkTranslator;
        readonly StatusContainer mStatusContainer;
        readonly Foreign.Git.Lfs.GitLfs mGitLfs;

        const string GIT_FOLDER = ".git";
        /// <summary>
        /// Foreign revision assigned to pruned empty directories and compared against when pruning
        /// referenced ones.
        /// </summary>
        const string EMPTY_TREE = "4b825dc642cb6eb9a060e54bf8d69288fbee4904";
        const string GitLfsConfigFileName = ".lfsconfig";
        const long NeverSeenBefore = -1;

        /// <summary>
        /// Revision id of the root `.lfsconfig` seen in the previous changeset. `NeverSeenBefore`
        /// means no file, which is also the state before the first export.
        /// </summary>
        long mLastLfsConfigFileRevision = NeverSeenBefore;
        readonly List<string> mPathsToIgnore;

        static readonly Codice.LogWrapper.ILog mLogGit =
            Codice.LogWrapper.LogManager.GetLogger("Git");
        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("sync");
    }
}
