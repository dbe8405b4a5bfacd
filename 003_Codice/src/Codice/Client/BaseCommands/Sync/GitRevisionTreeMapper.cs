/*
 * Records, for each Plastic revision id in a pulled tree, the Git object hash of the matching
 * node. It walks the Plastic TreeNode and the foreign Git tree side by side, matching children by
 * name. MapTrees maps the root and then recurses through MapNodes, and every pair goes through
 * MapRevision and DoMapRevision. DoMapRevision saves the pair to GitRevisionStorage and also
 * remembers the id and hash in two sets that last as long as the mapper, so later trees skip pairs
 * already saved. When a foreign directory is a reference with no loaded children, the retriever
 * loads its content on demand. Each public mapping call ends with one FlushCaches on the storage.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.Foreign;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitRevisionTreeMapper : GitChangesetPuller.ICommitTreeMapper
    {
        public GitRevisionTreeMapper(GitRevisionStorage revisionStorage)
        {
            mRevisionStorage = revisionStorage;
        }

        /// <summary>
        /// Picks the Git revision for a child in three steps. If a Git child of that name exists,
        /// its own revision is used. Otherwise, if the child path (for example "/src/a.cs") is a
        /// key in reusedToAddedRevs, the foreign revision already stored for that mapped revision
        /// id is used. Otherwise it returns null, which MapRevision then discards.
        /// </summary>
        public static string GetRevisionMapping(
            TreeForeignNode foreignChild,
            string childPath,
            Dictionary<string, long> reusedToAddedRevs,
            GitRevisionStorage revisionStorage)
        {
            if (foreignChild != null)
                return foreignChild.Revision;

            if (reusedToAddedRevs == null)
                return null;

            long childRevId;

            if (!reusedToAddedRevs.TryGetValue(childPath, out childRevId))
                return null;

            return revisionStorage.GetForeignRevision(childRevId);
        }

        /// <summary>
        /// The commit argument is not used; mapping depends only on the trees.
        /// </summary>
        void GitChangesetPuller.ICommitTreeMapper.MapTrees(
            string commit,
            TreeNode tree,
            TreeForeignNode foreignTree,
            Dictionary<string, long> reusedToAddedRevs,
            GitReferencesTreeRetriever gitReferencesTreeRetriever)
        {
            MapTrees(
                tree, foreignTree, reusedToAddedRevs, gitReferencesTreeRetriever);
        }

        public void MapTrees(
            TreeNode tree,
            TreeForeignNode foreignTree,
            Dictionary<string, long> reusedToAddedRevs,
            GitReferencesTreeRetriever gitReferencesTreeRetriever)
        {
            // Null trees and reference nodes are skipped entirely, so nothing is mapped and the
            // caches are not flushed.
            if (tree == null || ReferenceTreeNode.IsReference(tree))
                return;

            // The root is logged under "/" while the walk starts from an empty path, so child
            // paths read "/name".
            MapRevision(tree.RevInfo.Id, foreignTree.Revision, "/");

            MapNodes(
                string.Empty, tree, foreignTree,
                reusedToAddedRevs, gitReferencesTreeRetriever);

            // Flushes once after the whole walk rather than once per mapping.
            mRevisionStorage.FlushCaches();
        }

        /// <summary>
        /// Maps every given id to the same emptyTree hash, bypassing the empty-revision check in
        /// MapRevision. An empty list returns before flushing.
        /// </summary>
        public void MapEmptyDirectories(List<long> revIds, string emptyTree)
        {
            if (revIds.Count == 0)
                return;

            foreach (long revId in revIds)
                DoMapRevision(revId, emptyTree);

            mRevisionStorage.FlushCaches();
        }

        void MapNodes(
            string path,
            TreeNode tree,
            TreeForeignNode foreignTree,
            Dictionary<string, long> reusedToAddedRevs,
            GitReferencesTreeRetriever gitReferencesTreeRetriever)
        {
            if (tree.ChildrenCount == 0)
                return;

            foreach (TreeNode child in tree.Children)
            {
                if (ReferenceTreeNode.IsReference(child))
                    continue;

                if (XlinkTreeNode.IsXlinkNode(child))
                    continue;

                // Skips a child whose revision id was already mapped, unless its Git counterpart's
                // hash has not been mapped yet.
                if (AlreadyExistsMapping(child, foreignTree, path))
                    continue;

                // When the current foreign directory is a reference with no children, its content
                // is loaded only if this child's revision has no stored mapping. The loaded tree
                // replaces foreignTree for the rest of this loop. If nothing is found, foreignTree
                // becomes null and the remaining children can only be resolved through
                // reusedToAddedRevs.
                if (gitReferencesTreeRetriever != null &&
                    IsGitDirReferenceWithoutContent(foreignTree))
                {
                    if (!IsRevisionAlreadyMapped(child.RevInfo, mRevisionStorage))
                    {
                        TreeForeignNode referenceTree = foreignTree;
                        foreignTree =
                            gitReferencesTreeRetriever.
                                GetGitDirectoryReferenceWithContent(referenceTree);
                        if (foreignTree == null)
                            mLog.DebugFormat("The foreign tree of {0} - {1} was not found.", referenceTree.Revision, path);
                    }
                }

                TreeForeignNode foreignChild = foreignTree == null ? null :
                    foreignTree.GetChildByName(child.Name);

                // Example: path "" and child "src" give "/src", and its child "a.cs" then gives
                // "/src/a.cs"; these are the keys looked up in reusedToAddedRevs.
                string childPath = path + "/" + child.Name;
                string foreignRevisionForChild = GetRevisionMapping(
                    foreignChild, childPath, reusedToAddedRevs, mRevisionStorage);

                MapRevision(child.RevInfo.Id, foreignRevisionForChild, childPath);

                // Recurses even when foreignChild is null; deeper children then rely on
                // reusedToAddedRevs alone.
                if (!child.HasChildren)
                    continue;

                MapNodes(
                    childPath,
                    child,
                    foreignChild,
                    reusedToAddedRevs,
                    gitReferencesTreeRetriever);
            }
        }

        void MapRevision(long revId, string revision, string path)
        {
            // A null or empty Git revision is only logged, never stored.
            if (ForeignRevision.IsNullOrEmpty(revision))
            {
                mLog.DebugFormat(
                    "Mapping {0}:{1} - {2} discarded - no git revision found.",
                    revId, revision, path);
                return;
            }

            DoMapRevision(revId, revision);

            mLog.DebugFormat("Mapping {0}:{1} - {2} saved.", revId, revision, path);
        }

        void DoMapRevision(long revId, string revision)
        {
            // Both sets are filled before saving and persist across calls, which is what
            // AlreadyExistsMapping checks against.
            mRevIdsMapped.Add(revId);
            mGitShasMapped.Add(revision);
            mRevisionStorage.SaveRevisionMapping(revId, revision);
        }

        /// <summary>
        /// Returns true only if the revision id was already mapped and, when a non-reference
        /// foreign parent has a child of that name, that child's hash was mapped too. Under a
        /// reference parent, foreignChild stays null and the id alone decides.
        /// </summary>
        bool AlreadyExistsMapping(
            TreeNode childNode, TreeForeignNode foreignTree, string path)
        {
            TreeForeignNode foreignChild = null;
            if (foreignTree != null && !foreignTree.IsReference)
                foreignChild = foreignTree.GetChildByName(childNode.Name);

            if (!mRevIdsMapped.Contains(childNode.RevInfo.Id))
                return false;

            if (foreignChild != null &&
                !mGitShasMapped.Contains(foreignChild.Revision))
                return false;

            mLog.DebugFormat(
                "Mapping {0}:{1} - {2} already exists.",
                childNode.RevInfo.Id,
                foreignChild == null ? string.Empty : foreignChild.Revision,
                path + "/" + childNode.Name);
            return true;
        }

        /// <summary>
        /// Checks the persisted storage rather than the in-memory sets, so mappings saved by
        /// earlier calls also count.
        /// </summary>
        static bool IsRevisionAlreadyMapped(RevisionInfo revInfo, GitRevisionStorage revisionStorage)
        {
            return revInfo != null &&
                revisionStorage.GetForeignRevision(revInfo.Id) != ForeignRevision.NO_REVISION;
        }

        /// <summary>
        /// A reference directory with no children is one whose content has not been loaded yet.
        /// </summary>
        static bool IsGitDirReferenceWithoutContent(TreeForeignNode foreignTree)
        {
            return foreignTree != null &&
                foreignTree.IsReference &&
                foreignTree.ChildrenCount == 0;
        }

        static readonly ILog mLog = LogManager.GetLogger("sync");

        readonly GitRevisionStorage mRevisionStorage;
        /// <summary>
        /// Revision ids and Git hashes mapped through this instance, used to skip repeated pairs
        /// when several trees are mapped.
        /// </summary>
        readonly HashSet<long> mRevIdsMapped = new HashSet<long>();
        readonly HashSet<string> mGitShasMapped = new HashSet<string>();
    }
}
