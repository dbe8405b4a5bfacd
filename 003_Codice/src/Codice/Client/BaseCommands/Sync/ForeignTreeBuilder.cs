/*
 * Converts a tree of TreeNode items into a tree of TreeForeignNode items for a Git-style target,
 * producing blobs for files, plain nodes for directories, xlink nodes through a translator, and
 * reference nodes for revisions that already have a foreign revision. Revisions built once are
 * remembered in a per-instance cache, so later occurrences, even in later calls on the same
 * instance, become references to the stored foreign revision instead of being rebuilt. Git server
 * mode turns that cache off so every node is fully built. Paths of downloaded symlink files are
 * gathered during the build and exposed afterwards through Symlinks.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Common;
using Codice.Foreign;
using Codice.Client.BaseCommands.Import;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.Client.BaseCommands.Sync.Storage;

namespace Codice.Client.BaseCommands.Sync
{
    public class ForeignTreeBuilder
    {
        /// <summary>
        /// Supplies the local disk path of a file revision; that path becomes the blob's content
        /// path and, for symlinks, is also added to Symlinks.
        /// </summary>
        public interface IFileDownloader
        {
            string GetDiskFile(RevisionInfo revInfo);
        }

        /// <summary>
        /// Stays null until a non-zero-changeset tree is built; the zero-changeset path leaves the
        /// previous value in place.
        /// </summary>
        public List<string> Symlinks { get { return mSymlinks; } }

        public static ForeignTreeBuilder BuildForTesting(GitXlinkTranslator xlinkTranslator)
        {
            // Uses no revision storage or downloader and -1 as the zero root revision.
            return new ForeignTreeBuilder(null, xlinkTranslator, null, -1, "testing");
        }

        public static ForeignTreeBuilder BuildForGitSync(
            GitRevisionStorage readonlyRevisionStorage,
            GitXlinkTranslator xlinkTranslator,
            IFileDownloader downloader,
            long zeroRootRev,
            string repName)
        {
            return new ForeignTreeBuilder(readonlyRevisionStorage, xlinkTranslator, downloader, zeroRootRev, repName);
        }

        public static ForeignTreeBuilder BuildForGitServer(
            GitRevisionStorage readonlyRevisionStorage,
            GitXlinkTranslator xlinkTranslator,
            IFileDownloader downloader,
            long zeroRootRev,
            string repName)
        {
            ForeignTreeBuilder result = new ForeignTreeBuilder(readonlyRevisionStorage,
                xlinkTranslator, downloader, zeroRootRev, repName);
            // Set after construction, so the shared constructor stays the same; with this flag the
            // processed-revision cache is neither read nor written.
            result.mbGitServerMode = true;
            return result;
        }

        ForeignTreeBuilder(
            GitRevisionStorage readonlyRevisionStorage,
            GitXlinkTranslator xlinkTranslator,
            IFileDownloader downloader,
            long zeroRootRev,
            string repName)
        {
            mReadonlyRevisionStorage = readonlyRevisionStorage;
            mXlinkTranslator = xlinkTranslator;
            mDownloader = downloader;
            mZeroRootRev = zeroRootRev;
            mRepName = repName;
        }

        /// <summary>
        /// A root matching the zero root revision gets a single empty-named directory node without
        /// children; any other root is walked first and then converted.
        /// </summary>
        public TreeForeignNode BuildForeignTree(TreeNode tree)
        {
            if (IsZeroCsetTree(tree))
                return BuildForeignTreeForZeroCset(tree);

            PartialTreeWalkSummary summary = new PartialTreeWalkSummary();

            WalkPartialTree(tree, summary);

            // Assigned before the build because it is the same list object that BuildForeignNode
            // appends to, so it ends up holding every symlink path added during
            // DoBuildForeignTree.
            mSymlinks = summary.SymlinkList;
            return DoBuildForeignTree(tree, summary);
        }

        void WalkPartialTree(TreeNode node, PartialTreeWalkSummary summary)
        {
            if (ReferenceTreeNode.IsReference(node))
            {
                summary.References.Add(ReferenceTreeNode.GetRevisionId(node));
                return;
            }

            if (!node.IsDirectory())
                return;

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                WalkPartialTree(child, summary);
            }
        }

        /// <summary>
        /// Depth-first conversion without recursion: two stacks are pushed and popped together, so
        /// each popped source node is paired with the foreign node that will receive its children.
        /// </summary>
        TreeForeignNode DoBuildForeignTree(TreeNode tree, PartialTreeWalkSummary summary)
        {
            Stack<TreeNode> nodesStack = new Stack<TreeNode>();
            Stack<TreeForeignNode> foreignNodesStack = new Stack<TreeForeignNode>();

            TreeForeignNode startForeignNode = BuildForeignNode(tree, summary);

            // A root that is a reference, or that has no children, is represented by its single
            // node.
            if (ReferenceTreeNode.IsReference(tree) ||
                !tree.HasChildren)
            {
                return startForeignNode;
            }

            nodesStack.Push(tree);
            foreignNodesStack.Push(startForeignNode);

            while (nodesStack.Count > 0)
            {
                TreeNode node = nodesStack.Pop();
                TreeForeignNode foreignParent = foreignNodesStack.Pop();

                foreach (TreeNode child in node.Children)
                {
                    if (XlinkTreeNode.IsXlinkNode(child))
                    {
                        // Every xlink is resolved against the root's changeset, whatever its
                        // depth; a null result from the translator drops the xlink from the
                        // output.
                        TreeForeignXlink xlink = BuildForeignXlinkNode(child, tree.RevInfo.Changeset);
                        if (xlink != null)
                            foreignParent.AddChild(xlink);

                        continue;
                    }

                    TreeForeignNode foreignChild = BuildForeignNode(child, summary);

                    if (foreignChild == null)
                        continue;

                    foreignParent.AddChild(foreignChild);

                    // References and childless nodes are not pushed, so the content under a
                    // reference is never visited.
                    if (foreignChild.IsReference || !child.HasChildren)
                        continue;

                    nodesStack.Push(child);
                    foreignNodesStack.Push(foreignChild);
                }
            }

            return startForeignNode;
        }

        TreeForeignXlink BuildForeignXlinkNode(TreeNode targetChild, long cset)
        {
            if (mXlinkTranslator == null)
                return null;

            return mXlinkTranslator.GetForeignXlinkNode(
                XlinkTreeNode.GetXlink(targetChild), mRepName, cset);
        }

        /// <summary>
        /// Reference nodes and already-processed revisions become reference nodes that carry the
        /// stored foreign revision; anything else is marked as processed and built, with files
        /// downloaded to disk.
        /// </summary>
        TreeForeignNode BuildForeignNode(TreeNode node, PartialTreeWalkSummary summary)
        {
            TreeForeignNode.Mode foreignMode;

            if (ReferenceTreeNode.IsReference(node))
            {
                long revId = ReferenceTreeNode.GetRevisionId(node);
                string foreignRevision = mReadonlyRevisionStorage.GetForeignRevision(revId);

                SetAsAlreadyProcessed(revId);

                return new TreeForeignNode(foreignRevision, node.Name,
                    GetForeignMode(node), true);
            }

            // For example, if revision 42 appears in two places, the first occurrence is built and
            // the second becomes a reference to the foreign revision stored for 42.
            if (IsAlreadyProcessed(node.RevInfo.Id))
            {
                string foreignRevision = mReadonlyRevisionStorage.GetForeignRevision(node.RevInfo.Id);

                return new TreeForeignNode(foreignRevision, node.Name,
                    GetForeignMode(node), true);
            }

            // Marked before the node is built, so any later node with the same revision id takes
            // the reference branch above.
            SetAsAlreadyProcessed(node.RevInfo.Id);

            foreignMode = GetForeignMode(node);

            if (!node.IsDirectory())
            {
                string diskFilePath = mDownloader.GetDiskFile(node.RevInfo);

                if (foreignMode == TreeForeignNode.Mode.Symlink)
                    summary.SymlinkList.Add(diskFilePath);

                return new TreeForeignBlob(node.Name, foreignMode, diskFilePath);
            }

            // Directories start with no foreign revision; DoBuildForeignTree fills in their
            // children.
            return new TreeForeignNode(null, node.Name, foreignMode, false);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: directory, symlink, executable,
        /// group-writable, link, then plain file. For example, a file that is both executable and
        /// group-writable maps to ExecutableFile.
        /// </summary>
        internal static TreeForeignNode.Mode GetForeignMode(TreeNode node)
        {
            if (node.IsDirectory())
                return TreeForeignNode.Mode.Directory;

            // Reference nodes carry their revision type on the node itself and are not read from
            // RevInfo.
            EnumRevisionType revType = ReferenceTreeNode.IsReference(node) ?
                ReferenceTreeNode.GetRevisionType(node) : node.RevInfo.Type;

            if (revType == EnumRevisionType.enSymLink)
                return TreeForeignNode.Mode.Symlink;

            if (FSProtectionConverter.IsExecutable(node.ItemFSProtection))
                return TreeForeignNode.Mode.ExecutableFile;

            if (FSProtectionConverter.IsGroupWritable(node.ItemFSProtection))
                return TreeForeignNode.Mode.NonExecutableGroupWritableFile;

            if (FSProtectionConverter.IsLink(node.ItemFSProtection))
                return TreeForeignNode.Mode.Link;

            return TreeForeignNode.Mode.NonExecutableFile;
        }

        bool IsZeroCsetTree(TreeNode tree)
        {
            // A reference root is compared by the revision id it points to, not by its own
            // RevInfo.
            long nodeId = ReferenceTreeNode.IsReference(tree) ?
                ReferenceTreeNode.GetRevisionId(tree) :
                tree.RevInfo.Id;

            return nodeId == mZeroRootRev;
        }

        TreeForeignNode BuildForeignTreeForZeroCset(TreeNode tree)
        {
            string foreignRevision = mReadonlyRevisionStorage.GetForeignRevision(mZeroRootRev);
            string name = string.Empty;
            TreeForeignNode.Mode foreignMode = TreeForeignNode.Mode.Directory;

            // A reference node is returned only when a foreign revision is already stored;
            // otherwise the root is treated as new, even if it was processed before.
            if ((ReferenceTreeNode.IsReference(tree) ||
                  IsAlreadyProcessed(mZeroRootRev)) &&
                 !ForeignRevision.IsNullOrEmpty(foreignRevision))
            {
                return new TreeForeignNode(
                    foreignRevision, name, foreignMode, true);
            }

            // Subsequent zero-changeset roots on this instance can then take the reference branch
            // once storage holds a foreign revision for them.
            SetAsAlreadyProcessed(mZeroRootRev);
            return new TreeForeignNode(null, name, foreignMode, false);
        }

        bool IsAlreadyProcessed(long revId)
        {
            //We cannot apply trees in git, we always need to fully build it.
            if (mbGitServerMode)
                return false;

            // In normal mode, mRevsCache works as a set of revision ids; it is never cleared, so
            // it grows for the lifetime of the instance.
            return mRevsCache.ContainsKey(revId);
        }

        void SetAsAlreadyProcessed(long revId)
        {
            if (mbGitServerMode)
                return;
            
            mRevsCache[revId] = null;
        }
       
        /// <summary>
        /// Filled by WalkPartialTree (References) and by BuildForeignNode (SymlinkList) during a
        /// single BuildForeignTree call.
        /// </summary>
        class PartialTreeWalkSummary
        {
            internal List<long> References = new List<long>();
            internal List<string> SymlinkList = new List<string>();
        }

        List<string> mSymlinks;

        GitXlinkTranslator mXlinkTranslator;
        IFileDownloader mDownloader;
        GitRevisionStorage mReadonlyRevisionStorage;
        /// <summary>
        /// Values are always null; only the keys count.
        /// </summary>
        Dictionary<long, object> mRevsCache = new Dictionary<long, object>();

        long mZeroRootRev;
        bool mbGitServerMode = false;
        string mRepName;
    }
}
