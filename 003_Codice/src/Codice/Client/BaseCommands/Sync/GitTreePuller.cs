/*
 * Turns a Git tree into two Plastic trees relative to an ancestor Plastic tree. One is a changed
 * tree of TreeChangedNode that records added, changed and deleted items; the other is the
 * resulting server tree of TreeNode. PullGitTree builds both roots, then WalkTrees does a
 * breadth-first walk that matches Git children to ancestor children by name, builds both trees in
 * parallel, and descends only into directories whose revisions differ. Along the way it fills two
 * dictionaries keyed by changed-node identity (result node and Git revision) and a loaded-items
 * checker. PlasticNodeConverter then uses them for merge-source matching, move detection and
 * reused-revision conversion, and the changed tree is pruned last. Each instance is used once,
 * since its state accumulates.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Import;
using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.Foreign;
using TreeForeignNode = Codice.Foreign.TreeForeignNode;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitTreePuller
    {
        public class Result
        {
            /// <summary>
            /// Stays null when PullGitTree returns early.
            /// </summary>
            public Dictionary<string, long> ReusedToAddedRevisions;
            public PlasticTrees PlasticTrees = new PlasticTrees();
        }

        public class PlasticTrees
        {
            public TreeNode ServerTree;
            public TreeChangedNode ChgTree;
        }

        /// <summary>
        /// One pending directory in the walk: the Git node, the ancestor node, and the result and
        /// changed nodes that receive its children. GitNode is writable because ProcessDirectory
        /// swaps in loaded content for references.
        /// </summary>
        class DirectoryInfo
        {
            internal TreeForeignNode GitNode;
            internal readonly TreeNode PlasticResultNode;
            internal readonly TreeChangedNode PlasticChangedNode;
            internal readonly TreeNode PlasticAncestorNode;

            internal DirectoryInfo(
                TreeForeignNode gitNode,
                TreeNode plasticAncestorNode,
                TreeNode plasticResultNode,
                TreeChangedNode plasticChgNode)
            {
                GitNode = gitNode;
                PlasticResultNode = plasticResultNode;
                PlasticChangedNode = plasticChgNode;
                PlasticAncestorNode = plasticAncestorNode;
            }
        }

        /// <summary>
        /// Creates a fresh puller per call, so the dictionaries and the loaded-items checker start
        /// empty.
        /// </summary>
        public static GitTreePuller.Result PullGitTree(
            TreeForeignNode gitTree,
            TreeNode plasticAncestorTree,
            IList<long> mergeSources,
            DiffOptions diffOptions,
            IRevisionTranslator revTranslator,
            IPlasticCachedDownloader plasticDataDownloader,
            IGitCachedDataPuller dataPuller,
            IGitXlinkTranslator xlinkTranslator,
            GitReferencesTreeRetriever gitReferencesTreeRetriever,
            ITreeLoader plasticCsetTreeLoader)
        {
            GitTreePuller puller = new GitTreePuller(
                revTranslator,
                plasticDataDownloader,
                dataPuller,
                xlinkTranslator,
                gitReferencesTreeRetriever,
                plasticCsetTreeLoader);

            return puller.PullGitTree(gitTree, plasticAncestorTree, mergeSources, diffOptions);
        }

        GitTreePuller(
            IRevisionTranslator revTranslator,
            IPlasticCachedDownloader plasticDataDownloader,
            IGitCachedDataPuller dataPuller,
            IGitXlinkTranslator xlinkTranslator,
            GitReferencesTreeRetriever gitReferencesTreeRetriever,
            ITreeLoader plasticCsetTreeLoader)
        {
            mPlasticDataDownloader = plasticDataDownloader;
            mPlastCsetTreeLoader = plasticCsetTreeLoader;
            mRevTranslator = revTranslator;
            mXlinkTranslator = xlinkTranslator;
            mSameRevisionChecker = new GitSameRevisionChecker(revTranslator);
            mGitReferencesTreeRetriever = gitReferencesTreeRetriever;
            // The changed-node builder shares the same data puller, reference retriever,
            // downloader and xlink translator.
            mChgNodeBuilder = new GitChgNodeBuilder(
                dataPuller, mGitReferencesTreeRetriever,
                plasticDataDownloader, xlinkTranslator);
        }

        GitTreePuller.Result PullGitTree(
            TreeForeignNode gitTree,
            TreeNode plasticAncestorTree,
            IList<long> mergeSources,
            DiffOptions diffOptions)
        {
            GitTreePuller.Result result = new GitTreePuller.Result();

            // With no ancestor, both trees and ReusedToAddedRevisions stay null.
            if (plasticAncestorTree == null)
                return result;

            // If the whole tree is unchanged, the ancestor is the result and ChgTree stays null;
            // nothing is walked or matched.
            if (mSameRevisionChecker.IsSameRevision(
                gitTree,
                plasticAncestorTree))
            {
                result.PlasticTrees.ServerTree = plasticAncestorTree;
                return result;
            }

            // A null parent is passed because the ancestor is non-null here, so the added-node
            // branch that needs a parent path is not taken.
            result.PlasticTrees.ChgTree = CalculatePlasticChgNode(
                gitTree, plasticAncestorTree, false, null);

            // Passing false gives a new root with no children, registered in mResultNodeByChgNode;
            // WalkTrees fills it.
            result.PlasticTrees.ServerTree = CalculatePlasticTreeNode(
                plasticAncestorTree, result.PlasticTrees.ChgTree, false);

            // The root's Git revision is recorded before the walk, alongside every child's,
            // because the matchers look Git revisions up by changed node.
            mGitRevisionByChgNode.Add(result.PlasticTrees.ChgTree, gitTree.Revision);

            WalkTrees(gitTree, plasticAncestorTree, result.PlasticTrees);

            PlasticNodeConverter nodeConverter = new PlasticNodeConverter(
                mResultNodeByChgNode,
                mGitRevisionByChgNode,
                mChgNodeBuilder,
                mSameRevisionChecker,
                mLoadedItemsChecker);

            // Merge sources are matched first, then DownloadAll, then move detection,
            // reused-revision conversion, another DownloadAll and finally pruning.
            ProcessMergeSources(result.PlasticTrees.ChgTree, mergeSources, nodeConverter);

            mPlasticDataDownloader.DownloadAll();

            SearchMoved(result.PlasticTrees.ChgTree, nodeConverter, diffOptions);

            result.ReusedToAddedRevisions = ReusedRevisionConverter.ConvertAddedReusedRevisions(
                result.PlasticTrees.ChgTree, nodeConverter, mLoadedItemsChecker);

            mPlasticDataDownloader.DownloadAll();

            ChangedTreePruner.PruneTree(result.PlasticTrees.ChgTree);

            return result;
        }

        void SearchMoved(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter,
            DiffOptions diffOptions)
        {
            // Matching goes from most to least exact: copies by item id, then identical Git
            // revisions for directories and then files, then similar files and finally similar
            // directories.
            MovedCopiedMatcher.MatchCopiedByItemId(chgTree, nodeConverter);

            MovedSameGitRevisionMatcher.MatchAddedDirectoriesByGitRevision(
                chgTree, nodeConverter, mRevTranslator, mGitRevisionByChgNode);

            MovedSameGitRevisionMatcher.MatchAddedFilesByGitRevision(
                chgTree, nodeConverter, mRevTranslator, mGitRevisionByChgNode);

            MovedSimilarFilesMatcher.MatchSimilarFiles(
                chgTree, diffOptions, nodeConverter, mPlasticDataDownloader);

            MovedSimilarDirectoriesMatcher.MatchSimilarDirectories(
                chgTree, diffOptions.DirMatchingAllowedChangesPerUnit, nodeConverter);
        }

        void ProcessMergeSources(
            TreeChangedNode chgTree,
            IList<long> mergeSources,
            PlasticNodeConverter nodeConverter)
        {
            // Nothing to match without merge sources or when no changed tree was built.
            if (mergeSources == null ||
                mergeSources.Count == 0 ||
                chgTree == null)
                return;

            MergeSourcesPathMatcher.MatchMergeSourcesByPath(
                chgTree,
                GetMergeSourceTree(mergeSources),
                nodeConverter,
                mLoadedItemsChecker,
                mSameRevisionChecker,
                mGitRevisionByChgNode);
        }

        IList<TreeNode> GetMergeSourceTree(IList<long> mergeSources)
        {
            // Merge sources whose tree cannot be loaded are skipped, so the list may be shorter
            // than mergeSources.
            IList<TreeNode> result = new List<TreeNode>(mergeSources.Count);

            foreach (long mergeSource in mergeSources)
            {
                var mergeSourceTree = mPlastCsetTreeLoader.LoadTree(mergeSource);
                if (mergeSourceTree == null)
                    continue;

                result.Add(mergeSourceTree);
            }

            return result;
        }

        void WalkTrees(
            TreeForeignNode gitTree,
            TreeNode plasticAncestorTree,
            PlasticTrees resultTrees)
        {
            // Breadth-first queue seeded with the roots; each entry carries the four nodes of one
            // directory.
            Queue<DirectoryInfo> pendingDirs = new Queue<DirectoryInfo>();
            pendingDirs.Enqueue(new DirectoryInfo(
                gitTree, plasticAncestorTree,
                resultTrees.ServerTree,
                resultTrees.ChgTree));

            while (pendingDirs.Count > 0)
                ProcessDirectory(pendingDirs.Dequeue(), pendingDirs);
        }

        void ProcessDirectory(
            DirectoryInfo dirInfo,
            Queue<DirectoryInfo> pendingDirs)
        {
            // A Git reference directory is replaced by its loaded content before its children are
            // read.
            if (dirInfo.GitNode.IsReference)
            {
                dirInfo.GitNode =
                    mGitReferencesTreeRetriever.GetGitDirectoryReferenceWithContent(
                        dirInfo.GitNode);
            }

            // The matcher is built from the ancestor's children. After the Git children are
            // processed, the children it reports as unmatched are treated as removed, so this
            // order of calls is required.
            GitPlasticChildrenMatcherByName plasticChildMatcher =
                GitPlasticChildrenMatcherByName.Build(
                    dirInfo.PlasticAncestorNode, mXlinkTranslator);

            ProcessGitChildren(dirInfo, plasticChildMatcher, pendingDirs);
            ProcessRemovedAncestorChildren(
                plasticChildMatcher.GetUnmatchedPlasticChildren(),
                dirInfo.PlasticChangedNode);
        }

        void ProcessGitChildren(
            DirectoryInfo dirInfo,
            GitPlasticChildrenMatcherByName plasticChildMatcher,
            Queue<DirectoryInfo> pendingDirs)
        {
            if (dirInfo.GitNode.ChildrenCount == 0)
                return;

            foreach (TreeForeignNode gitChild in dirInfo.GitNode.Children)
            {
                // Null when the ancestor has no child of that name, which makes the child an added
                // item.
                TreeNode plasticChild = plasticChildMatcher.MatchGitChild(gitChild);

                bool bIsSameRevision = mSameRevisionChecker.IsSameRevision(
                    gitChild, plasticChild);

                TreeChangedNode plasticChgChild = CalculatePlasticChgNode(
                    gitChild, plasticChild, bIsSameRevision, dirInfo.PlasticChangedNode);

                // A null changed node means the child is unchanged (same revision and same
                // file-system protection) and is left out of the changed tree. Any other non-None
                // status marks the parent as checked out.
                if (plasticChgChild != null)
                {
                    mGitRevisionByChgNode.Add(plasticChgChild, gitChild.Revision);
                    dirInfo.PlasticChangedNode.AddChildWithoutChecks(plasticChgChild);

                    if (plasticChgChild.Status != TreeNodeStatus.None)
                        dirInfo.PlasticChangedNode.CheckedOut = true;
                }

                // Builds the result child alongside the changed child; CalculatePlasticTreeNode
                // may return the ancestor child unchanged.
                TreeNode plasticResultChild = CalculatePlasticTreeNode(
                    plasticChild, plasticChgChild, bIsSameRevision);
                if (plasticResultChild != null)
                    dirInfo.PlasticResultNode.AddChildWithoutChecks(plasticResultChild);

                if (bIsSameRevision)
                {
                    // important! when the directory has the same revision the content is intact,
                    //            we can avoid descending
                    continue;
                }

                if (!gitChild.IsDirectory)
                    continue;

                if (plasticResultChild == null && plasticChgChild == null)
                {
                    // the result tree already contains all the plastic content
                    continue;
                }

                // Only directories that changed or are new are queued; their Git node, ancestor,
                // result and changed nodes travel together.
                pendingDirs.Enqueue(new DirectoryInfo(
                    gitChild, plasticChild, plasticResultChild, plasticChgChild));
            }
        }

        /// <summary>
        /// Marks the directory as checked out and temporarily takes out the children added so far.
        /// It then appends a deleted node for each removed ancestor child and, breadth-first, for
        /// every descendant of removed directories. Finally the saved children are put back after
        /// the deleted ones.
        /// </summary>
        void ProcessRemovedAncestorChildren(
            ICollection<TreeNode> plasticAncestorRemovedChildren,
            TreeChangedNode plasticChgNode)
        {
            if (plasticAncestorRemovedChildren.Count == 0)
                return;

            plasticChgNode.CheckedOut = true;

            List<TreeNode> plasticChgAddedChildren = null;
            if (plasticChgNode.HasChildren)
            {
                plasticChgAddedChildren = plasticChgNode.GetChildrenCopy();
                plasticChgNode.ClearChildren();
            }

            // Each entry pairs an ancestor directory with its deleted node, so descendants are
            // attached under the right parent.
            Queue<PlasticTrees> pendingDirsToExplode = new Queue<PlasticTrees>();

            AddChildrenAsDeleted(
                plasticAncestorRemovedChildren, plasticChgNode, pendingDirsToExplode);

            while (pendingDirsToExplode.Count > 0)
            {
                PlasticTrees trees = pendingDirsToExplode.Dequeue();

                AddChildrenAsDeleted(
                    trees.ServerTree.Children,
                    trees.ChgTree,
                    pendingDirsToExplode);
            }

            if (plasticChgAddedChildren == null)
                return;

            foreach (TreeChangedNode addedChild in plasticChgAddedChildren)
                plasticChgNode.AddChildWithoutChecks(addedChild);
        }

        /// <summary>
        /// Adds a deleted node for each child. A child with children of its own is queued so its
        /// descendants are deleted too.
        /// </summary>
        void AddChildrenAsDeleted(
            IEnumerable children,
            TreeChangedNode plasticChgNode,
            Queue<PlasticTrees> pendingDirsToExplode)
        {
            foreach (TreeNode child in children)
            {
                TreeChangedNode chgChild = mChgNodeBuilder.BuildDeletedNode(child);

                plasticChgNode.AddChildWithoutChecks(chgChild);

                if (!child.HasChildren)
                    continue;

                PlasticTrees trees = new PlasticTrees();
                trees.ChgTree = chgChild;
                trees.ServerTree = child;

                pendingDirsToExplode.Enqueue(trees);
            }
        }

        /// <summary>
        /// Chooses the changed node: for a Git link, an added xlink without an ancestor or a
        /// changed xlink against the ancestor's; with no ancestor, an added node under the parent's
        /// path; for the same revision, null unless file-system protection changed, in which case a
        /// protection-only node; otherwise a changed node on the ancestor's revision.
        /// </summary>
        TreeChangedNode CalculatePlasticChgNode(
            TreeForeignNode gitNode,
            TreeNode plasticAncestorNode,
            bool bIsSameRevision,
            TreeChangedNode plasticParentChgNode)
        {
            if (gitNode.IsLink)
            {
                if (plasticAncestorNode == null)
                    return mChgNodeBuilder.BuildAddedXlinkNode((TreeForeignXlink)gitNode);

                return mChgNodeBuilder.BuildChangedXlinkNode(
                    (TreeForeignXlink)gitNode, XlinkTreeNode.GetXlink(plasticAncestorNode));
            }

            if (plasticAncestorNode == null)
            {
                return mChgNodeBuilder.BuildAddedNode(
                    gitNode, plasticParentChgNode.GetCmPath());
            }

            if (bIsSameRevision)
            {
                if (!GitFsProtectionChangedChecker.IsFsProtectionChanged(
                    gitNode, plasticAncestorNode))
                {
                    return null;
                }

                return mChgNodeBuilder.BuildChangedFsProtectionOnlyNode(
                    gitNode, plasticAncestorNode.RevInfo);
            }

            return mChgNodeBuilder.BuildChangedNode(
                gitNode, plasticAncestorNode.RevInfo);
        }

        /// <summary>
        /// With no changed node, the ancestor subtree is reused as it is and all its items are
        /// registered as loaded. Otherwise a new node is built from the changed node's name,
        /// revision and protection, wrapped as an xlink if needed, and registered in
        /// mResultNodeByChgNode.
        /// </summary>
        TreeNode CalculatePlasticTreeNode(
            TreeNode plasticAncestorNode,
            TreeChangedNode chgNode,
            bool bIsSameRevision)
        {
            if (chgNode == null)
            {
                mLoadedItemsChecker.AddLoadedSubtreeItems(plasticAncestorNode);
                return plasticAncestorNode;
            }

            TreeNode result = new TreeNode(chgNode.Name, chgNode.RevInfo, chgNode.ItemFSProtection);

            if (chgNode.Xlinked)
                result = new XlinkTreeNode(result, chgNode.Xlink);

            mResultNodeByChgNode.Add(chgNode, result);

            // When the revision differs or there are no ancestor children, the node stays empty
            // for the walk to fill, and only non-added revisions are recorded as loaded. For a
            // protection-only change, the ancestor's children are attached directly and the whole
            // subtree is registered.
            if (!bIsSameRevision || !plasticAncestorNode.HasChildren)
            {
                if (!chgNode.Added)
                    mLoadedItemsChecker.AddLoadedItem(chgNode.RevInfo);

                return result;
            }

            foreach (TreeNode child in plasticAncestorNode.Children)
                result.AddChildWithoutChecks(child);

            mLoadedItemsChecker.AddLoadedSubtreeItems(result);

            return result;
        }

        readonly IRevisionTranslator mRevTranslator;
        readonly GitSameRevisionChecker mSameRevisionChecker;
        readonly GitChgNodeBuilder mChgNodeBuilder;
        readonly GitReferencesTreeRetriever mGitReferencesTreeRetriever;
        readonly IPlasticCachedDownloader mPlasticDataDownloader;
        readonly ITreeLoader mPlastCsetTreeLoader;
        readonly IGitXlinkTranslator mXlinkTranslator;

        /// <summary>
        /// Both maps compare changed nodes by reference, so two distinct nodes with equal content
        /// keep separate entries.
        /// </summary>
        readonly Dictionary<TreeChangedNode, TreeNode> mResultNodeByChgNode =
            new Dictionary<TreeChangedNode, TreeNode>(TreeChangedNodeReferenceComparer.Default);
        readonly Dictionary<TreeChangedNode, string> mGitRevisionByChgNode =
            new Dictionary<TreeChangedNode, string>(TreeChangedNodeReferenceComparer.Default);

        /// <summary>
        /// Tracks which Plastic items the result tree already contains; it is shared with the
        /// converter and the matchers.
        /// </summary>
        readonly PlasticLoadedItemsChecker mLoadedItemsChecker =
            new PlasticLoadedItemsChecker();
    }
}
