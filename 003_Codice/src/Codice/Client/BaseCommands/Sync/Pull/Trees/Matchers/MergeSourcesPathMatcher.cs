/*
 * Walks the change tree breadth-first alongside the merge source trees, pairing each change node
 * with the merge source nodes at the same path. A pair matches on child name and a compatible node
 * type. Each pair may be rewritten to reuse existing Plastic history. A changed file becomes a
 * replace of the merge source revision with the same item and git revision. An added xlink becomes
 * a copied xlink. Another added node becomes a copy of a merge source revision whose item is not
 * yet loaded. Rewrites go through PlasticNodeConverter, which keeps the shared maps in step.
 * Copied items are recorded in the loaded items checker. A subtree is descended only while some
 * merge source has a matching child.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.Client.Commands.Tree;
using PathHelper = Codice.Client.Common.PathHelper;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MergeSourcesPathMatcher
    {
        internal static void MatchMergeSourcesByPath(
            TreeChangedNode chgTree,
            IList<TreeNode> mergesSourceTrees,
            PlasticNodeConverter nodeConverter,
            PlasticLoadedItemsChecker loadedItemsChecker,
            GitSameRevisionChecker sameRevisionChecker,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode)
        {
            // The root of the change tree is paired with the full list of merge source roots.
            MergeSourcePendingChg rootPending = new MergeSourcePendingChg(chgTree, mergesSourceTrees);

            Queue<MergeSourcePendingChg> pendings = new Queue<MergeSourcePendingChg>();
            pendings.Enqueue(rootPending);

            // Breadth-first order processes a parent before its children. Because copies are
            // recorded as loaded, a shallower added node claims a merge source item before deeper
            // ones.
            while (pendings.Count > 0)
            {
                MergeSourcePendingChg pending = pendings.Dequeue();

                ProcessChangeMergeSources(
                    pending, nodeConverter, loadedItemsChecker,
                    sameRevisionChecker, gitRevisionByChgNode);

                EnqueueMergeSourcesChildren(pending, pendings);
            }
        }

        static void ProcessChangeMergeSources(
            MergeSourcePendingChg pending,
            PlasticNodeConverter nodeConverter,
            PlasticLoadedItemsChecker loadedItemsChecker,
            GitSameRevisionChecker sameRevisionChecker,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode)
        {
            // Only normal and added nodes are rewritten, but children of every node are still
            // enqueued below.
            if (!pending.ChgNode.Normal && !pending.ChgNode.Added)
                return;

            string gitRevision;

            // A normal node can only become a replace when it is a plain file whose git revision
            // is known; directories and xlinks keep their normal state.
            if (pending.ChgNode.Normal)
            {
                if (pending.ChgNode.IsDirectory())
                    return;

                if (pending.ChgNode.Xlinked)
                    return;

                if (!gitRevisionByChgNode.TryGetValue(pending.ChgNode, out gitRevision))
                    return;

                TreeNode nodeForChange = GetNodeForChanged(
                    pending.MergeSources, pending.ChgNode, gitRevision,
                    sameRevisionChecker);

                if (nodeForChange == null)
                    return;

                nodeConverter.ConvertChangedToReplaced(
                        pending.ChgNode, nodeForChange.RevInfo);
                return;
            }

            // Added xlinks are matched by repository and changeset rather than by git revision.
            if (pending.ChgNode.Xlinked)
            {
                // an added xlink
                Codice.CM.Common.Tree.XlinkTreeNode nodeForAdded = 
                    GetNodeForAddedXlink(pending.MergeSources, pending.ChgNode);
                if (nodeForAdded == null)
                    return;

                nodeConverter.ConvertAddedXlinkToCopiedXlink(
                    pending.ChgNode, nodeForAdded.Xlink);
                return;
            }

            // An added node without a known git revision can still be copied: a null revision
            // never matches exactly, so the first available candidate is used.
            if (!gitRevisionByChgNode.TryGetValue(pending.ChgNode, out gitRevision))
                gitRevision = null;

            TreeNode nodeForPend = GetNodeForAdded(
                pending.MergeSources, pending.ChgNode, gitRevision,
                loadedItemsChecker, sameRevisionChecker);

            if (nodeForPend == null)
                return;

            nodeConverter.ConvertAddedToCopied(
                pending.ChgNode, gitRevision, nodeForPend.RevInfo);

            // Recording the item as loaded keeps later added nodes from copying a merge source of
            // the same item.
            loadedItemsChecker.AddLoadedItem(pending.ChgNode.RevInfo);
        }

        static void EnqueueMergeSourcesChildren(
            MergeSourcePendingChg pending,
            Queue<MergeSourcePendingChg> pendings)
        {
            if (!pending.ChgNode.HasChildren)
                return;

            foreach (TreeChangedNode chg in pending.ChgNode.Children)
            {
                // Deleted nodes and move sources have no counterpart to copy from, so their
                // subtrees are not descended.
                if (chg.Deleted || chg.MovedSrc)
                    continue;

                IList<TreeNode> mergeSourcesForChild =
                    GetMergeSourcesForChild(pending.MergeSources, chg);

                // Null means no merge source has a compatible child of this name, so the whole
                // subtree is left as it is.
                if (mergeSourcesForChild == null)
                    continue;

                pendings.Enqueue(new MergeSourcePendingChg(chg, mergeSourcesForChild));
            }
        }

        /// <summary>
        /// A queue entry pairing a change node with the merge source nodes found at the same path.
        /// </summary>
        class MergeSourcePendingChg
        {
            internal TreeChangedNode ChgNode;
            internal IList<TreeNode> MergeSources;

            internal MergeSourcePendingChg(
                TreeChangedNode chg, IList<TreeNode> mergeSources)
            {
                ChgNode = chg;
                MergeSources = mergeSources;
            }
        }

        static IList<TreeNode> GetMergeSourcesForChild(
            IList<TreeNode> parentMergeSources,
            TreeChangedNode chgChild)
        {
            if (chgChild.Deleted || chgChild.MovedSrc)
                return null;

            if (parentMergeSources == null || parentMergeSources.Count == 0)
                return null;

            IList<TreeNode> childMergeSources = new List<TreeNode>();

            foreach (TreeNode mergeSource in parentMergeSources)
            {
                // Each merge source is narrowed to its child with the same name, so the lists stay
                // aligned by path at every depth.
                TreeNode childMerge = mergeSource.GetChildByName(chgChild.Name);

                if (childMerge == null)
                    continue;

                if (!GitNodeTypeComparer.AreCompatibleNodeTypes(childMerge, chgChild))
                    continue;

                childMergeSources.Add(childMerge);
            }

            // An empty result is returned as null, which callers treat as "stop descending".
            if (childMergeSources.Count == 0)
                return null;

            return childMergeSources;
        }

        static TreeNode GetNodeForAdded(
            IList<TreeNode> mergeSourceNodes,
            TreeChangedNode addedChg,
            string addedGitRevision,
            PlasticLoadedItemsChecker loadedItemChecker,
            GitSameRevisionChecker sameRevisionChecker)
        {
            if (mergeSourceNodes == null || mergeSourceNodes.Count == 0)
                return null;

            IList<TreeNode> candidates = new List<TreeNode>();

            foreach (TreeNode mergeSourceNode in mergeSourceNodes)
            {
                // Nodes without revision info cannot be copied from.
                if (mergeSourceNode.RevInfo == null)
                    continue;

                // A merge source whose item is already in the result is skipped, so one Plastic
                // item is not copied into two places.
                if (loadedItemChecker.IsItemAlreadyLoaded(mergeSourceNode.RevInfo))
                    continue;

                // An exact revision match wins at once, even over earlier candidates. Example:
                // sources A (other revision) and B (same revision) give B. If no source matches
                // exactly, the first candidate, A, is used.
                if (sameRevisionChecker.IsSameRevision(
                    addedGitRevision, mergeSourceNode.RevInfo))
                    return mergeSourceNode;

                candidates.Add(mergeSourceNode);
            }

            if (candidates.Count == 0)
                return null;

            // If there are multiple candidates, we use the first one
            return candidates[0];
        }

        static Codice.CM.Common.Tree.XlinkTreeNode GetNodeForAddedXlink(
            IList<TreeNode> mergeSourceNodes,
            TreeChangedNode addedChg)
        {
            if (mergeSourceNodes == null || mergeSourceNodes.Count == 0)
                return null;

            IList<Codice.CM.Common.Tree.XlinkTreeNode> candidates = new List<Codice.CM.Common.Tree.XlinkTreeNode>();

            foreach (TreeNode mergeSourceNode in mergeSourceNodes)
            {
                // Every merge source here is cast to an xlink node; any other node type makes the
                // cast throw InvalidCastException.
                Codice.CM.Common.Tree.XlinkTreeNode xlinkNode =
                    (Codice.CM.Common.Tree.XlinkTreeNode)mergeSourceNode;

                if (!ArePointingToSameRepository(xlinkNode.Xlink, addedChg.Xlink))
                    continue;

                // The same repository and the same changeset is an exact match and is taken
                // immediately; otherwise the first same-repository xlink is used.
                if (xlinkNode.Xlink.ChangesetGuid == addedChg.Xlink.ChangesetGuid)
                    return xlinkNode;

                candidates.Add(xlinkNode);
            }

            if (candidates.Count == 0)
                return null;

            // If there are multiple candidates, we use the first one
            return candidates[0];
        }

        static TreeNode GetNodeForChanged(
            IList<TreeNode> mergeSourceNodes,
            TreeChangedNode changedChg,
            string changedGitRevision,
            GitSameRevisionChecker sameRevisionChecker)
        {
            if (mergeSourceNodes == null || mergeSourceNodes.Count == 0)
                return null;

            if (changedChg.Xlinked)
                return null;

            if (changedChg.IsDirectory())
                return null;

            foreach (TreeNode mergeSourceNode in mergeSourceNodes)
            {
                // For a change, only a merge source of the same item and the same git revision
                // qualifies; unlike added nodes, there is no first-candidate fallback.
                if (mergeSourceNode.RevInfo.ItemId != changedChg.RevInfo.ItemId)
                    continue;

                if (sameRevisionChecker.IsSameRevision(changedGitRevision,
                    mergeSourceNode.RevInfo))
                    return mergeSourceNode;
            }

            return null;
        }

        /// <summary>
        /// Both relative-repository flags and both relative-server flags must agree. Names are
        /// compared only for absolute repositories, and servers only for absolute servers, ignoring
        /// case. Example: both with relative repository and absolute server, on "Srv:8087" and
        /// "srv:8087", gives true.
        /// </summary>
        static bool ArePointingToSameRepository(Codice.CM.Common.Tree.Xlink xlink1, Codice.CM.Common.Tree.Xlink xlink2)
        {
            if (xlink1.RelativeRepository != xlink2.RelativeRepository)
                return false;

            if (xlink1.RelativeServer != xlink2.RelativeServer)
                return false;

            if (!xlink1.RelativeRepository && xlink1.RepSpec.Name != xlink2.RepSpec.Name)
                return false;

            if (xlink1.RelativeServer)
                return true;

            return xlink1.RepSpec.Server.Equals(xlink2.RepSpec.Server,
                System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
