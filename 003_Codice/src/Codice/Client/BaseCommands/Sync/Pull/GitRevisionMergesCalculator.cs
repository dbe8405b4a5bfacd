/*
 * Records, for each pending merge link, which revisions of a changed tree came from that link's
 * source changeset. Each loaded source tree and the parent tree are flattened into lookups by item
 * id. The changed tree is then walked breadth-first. Copied or replaced nodes are credited to the
 * first source holding their exact revision. Checked-out files are credited to every source that
 * holds the item at a revision that is neither the parent's nor the node's. The collected lists
 * are copied onto the links only when non-empty.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.Client.BaseCommands.Import;

namespace Codice.Client.BaseCommands.Sync.Pull
{
    public static class GitRevisionMergesCalculator
    {
        public static void CalculateRevisionMerges(
           TreeChangedNode chgTree,
           TreeNode parentTree,
           PendingMergeLink[] merges,
           ITreeLoader plasticCsetTreeLoader)
        {
            // With nothing to compare, every link keeps whatever RevisionMerges it already had.
            if (chgTree == null || merges == null || merges.Length == 0)
                return;

            // Links whose source tree fails to load get no MergeInfo, so they are never credited.
            IList<MergeInfo> mergesInfo = FillMergesInfo(
               merges, plasticCsetTreeLoader);

            CalculateRevisionMerges(chgTree,
               TreeContent.Build(parentTree), mergesInfo);

            // Must run after the walk, since the lists are only complete once every node has been
            // visited.
            FillRevisionMerges(mergesInfo);
        }

        static void FillRevisionMerges(IList<MergeInfo> merges)
        {
            foreach (MergeInfo mergeInfo in merges)
            {
                // An empty list leaves the link's existing RevisionMerges untouched rather than
                // setting an empty array.
                if (mergeInfo.RevisionMerges.Count == 0)
                    continue;

                mergeInfo.MergeLink.RevisionMerges =
                    mergeInfo.RevisionMerges.ToArray();
            }
        }

        static void CalculateRevisionMerges(
            TreeChangedNode chgTree,
            TreeContent parentContent,
            IList<MergeInfo> merges)
        {
            Queue<TreeChangedNode> nodesToVisit = new Queue<TreeChangedNode>();
            nodesToVisit.Enqueue(chgTree);
            while (nodesToVisit.Count > 0)
            {
                TreeChangedNode chgNode = nodesToVisit.Dequeue();
                // Skipping here also drops the subtree, because the children of a deleted or
                // moved-source node are never enqueued.
                if (chgNode.Deleted ||
                    chgNode.MovedSrc)
                    continue;

                CalculateRevisionMerge(chgNode, parentContent, merges);

                if (!chgNode.HasChildren)
                    continue;

                foreach (TreeChangedNode child in chgNode.Children)
                    nodesToVisit.Enqueue(child);
            }
        }

        static void CalculateRevisionMerge(TreeChangedNode chgNode,
            TreeContent parentContent,
            IList<MergeInfo> merges)
        {
            // Added or xlinked nodes, and nodes without revision info, have nothing to match
            // against the sources; their children are still visited by the caller.
            if (chgNode.Added || chgNode.Xlinked || chgNode.RevInfo == null)
                return;

            // A node can be both copied and replaced, so both checks run and may add two changes.
            if (chgNode.SimpleCopied)
                CalculateCopiedRevisionMerge(
                    chgNode, merges);

            if (chgNode.Replaced)
                CalculateReplacedRevisionMerge(
                    chgNode, merges);

            // Directories can only be credited as copied or replaced, never as merged.
            if (chgNode.IsDirectory())
                return;

            if (!chgNode.CheckedOut)
                return;

            CalculatedMergedRevisionMerge(
                chgNode, parentContent, merges);
        }

        static void CalculateCopiedRevisionMerge(
            TreeChangedNode chgNode,
            IList<MergeInfo> merges)
        {
            CalculateModifiedOnSourceRevisionMerge(
                chgNode, merges, MergeChangeType.Copied);
        }

        static void CalculateReplacedRevisionMerge(
            TreeChangedNode chgNode,
            IList<MergeInfo> merges)
        {
            CalculateModifiedOnSourceRevisionMerge(
                chgNode, merges, MergeChangeType.Replaced);
        }

        static void CalculateModifiedOnSourceRevisionMerge(
            TreeChangedNode chgNode,
            IList<MergeInfo> merges,
            MergeChangeType type)
        {
            foreach (MergeInfo mergeInfo in merges)
            {
                // Matching needs the same item id and the same revision id in that source tree.
                if (!mergeInfo.Content.ContainsRevision(chgNode.RevInfo))
                    continue;

                mergeInfo.RevisionMerges.Add(new MergeChange(
                    chgNode.RevInfo.ItemId, chgNode.RevInfo.Id, type));

                // Only the first matching source, in link order, gets the change.
                return;
            }
        }

        static void CalculatedMergedRevisionMerge(
            TreeChangedNode chgNode,
            TreeContent parentContent,
            IList<MergeInfo> merges)
        {
            // This is null when the item is absent from the parent tree, and ContainsRevision then
            // returns false, so no source is excluded on that account.
            RevisionInfo parentRevInfo = parentContent.GetLoadedRevisionForItem(
                 chgNode.RevInfo.ItemId);

            foreach (MergeInfo mergeInfo in merges)
            {
                // A source that still has the parent's revision did not change the item.
                if (mergeInfo.Content.ContainsRevision(parentRevInfo))
                    continue;

                // A source that holds exactly the node's revision is handled as a copy or replace,
                // not as a merge.
                if (mergeInfo.Content.ContainsRevision(chgNode.RevInfo))
                    continue;

                // The recorded revision is the source's own revision of the item, not the node's.
                // For example, if the parent has item 7 at revision 10, the node has revision 12,
                // and a source has revision 11, then the change records revision 11.
                RevisionInfo chgRevInfo = mergeInfo.Content.GetLoadedRevisionForItem(
                    chgNode.RevInfo.ItemId);

                if (chgRevInfo == null)
                    continue;

                mergeInfo.RevisionMerges.Add(new MergeChange(
                    chgRevInfo.ItemId,
                    chgRevInfo.Id,
                    MergeChangeType.Merged));
            }
        }

        static IList<MergeInfo> FillMergesInfo(
            PendingMergeLink[] merges, ITreeLoader plasticCsetTreeLoader)
        {
            IList<MergeInfo> mergesInfo = new List<MergeInfo>(merges.Length);

            foreach (PendingMergeLink pendingMergeLink in merges)
            {
                TreeNode tree = plasticCsetTreeLoader.LoadTree(
                    pendingMergeLink.SourceChangesetId);

                if (tree == null)
                    continue;

                mergesInfo.Add(
                    new MergeInfo(
                        pendingMergeLink,
                        TreeContent.Build(tree)));
            }

            return mergesInfo;
        }

        /// <summary>
        /// Pairs one link with its flattened source tree and accumulates the changes credited to
        /// that source during the walk.
        /// </summary>
        class MergeInfo
        {
            internal readonly PendingMergeLink MergeLink;
            internal readonly TreeContent Content;
            internal readonly List<MergeChange> RevisionMerges =
                new List<MergeChange>();

            internal MergeInfo(
                PendingMergeLink mergeLink,
                TreeContent content)
            {
                MergeLink = mergeLink;
                Content = content;
            }
        }

        /// <summary>
        /// Indexes the nodes of a tree by item id so that revision lookups do not require walking
        /// the tree again.
        /// </summary>
        class TreeContent
        {
            TreeContent()
            {
            }

            internal static TreeContent Build(TreeNode tree)
            {
                TreeContent result = new TreeContent();
                result.Fill(tree);
                return result;
            }

            internal RevisionInfo GetLoadedRevisionForItem(long itemId)
            {
                TreeNode node;

                if (mNodeByItemId.TryGetValue(itemId, out node))
                    return node.RevInfo;

                return null;
            }

            /// <summary>
            /// For example, revInfo with ItemId 5 and Id 30 returns true only if this tree's node
            /// for item 5 also has revision 30.
            /// </summary>
            internal bool ContainsRevision(RevisionInfo revInfo)
            {
                if (revInfo == null)
                    return false;

                TreeNode node;
                if (!mNodeByItemId.TryGetValue(revInfo.ItemId, out node))
                    return false;

                return revInfo.Id == node.RevInfo.Id;
            }

            void Fill(TreeNode tree)
            {
                Queue<TreeNode> nodesToVisit = new Queue<TreeNode>();
                nodesToVisit.Enqueue(tree);
                while (nodesToVisit.Count > 0)
                {
                    TreeNode node = nodesToVisit.Dequeue();

                    // Dictionary.Add throws on a repeated key, so each item id must appear at most
                    // once in the tree; nodes without RevInfo are left out but their children are
                    // still indexed.
                    if (node.RevInfo != null)
                        mNodeByItemId.Add(node.RevInfo.ItemId, node);

                    if (!node.HasChildren)
                        continue;

                    foreach (TreeNode child in node.Children)
                        nodesToVisit.Enqueue(child);
                }
            }

            readonly Dictionary<long, TreeNode> mNodeByItemId =
                new Dictionary<long, TreeNode>();
        }
    }
}
