/*
 * Splits a changeset tree into one head path and a set of sub-branch paths for the branch explorer
 * layout. Build first picks the head path. It is the root-to-leaf chain of the first leaf flagged
 * IsHead, or, if no leaf has that flag, of the deepest leaf. Build then walks each root
 * depth-first, starts a new sub-branch at every fork, and numbers each sub-branch from one shared
 * counter. Finally it writes that number into every changeset and sorts the paths with
 * ChangesetPathDateComparer. Build must run before either getter, because both return fields that
 * it fills.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerTree
{
    internal class ChangesetPathBuilder
    {
        internal ChangesetPathBuilder(BrExCsetTree tree)
        {
            mTree = tree;
        }

        internal void Build()
        {
            // The head must be computed before the sub-branches. CalculateSubranchPaths starts
            // from the head's root, and ChangesetTreeNodeComparer uses the head to decide which
            // child continues a branch.
            mHead = CalculateHeadPath();
            mSubBranchPaths = CalculateSubranchPaths();
            mSubBranchPaths.Sort(new ChangesetPathDateComparer());
        }

        internal BrExChangesetPath GetHeadPath()
        {
            return mHead.Path;
        }

        internal List<BrExChangesetPath> GetSubBranchPaths()
        {
            return mSubBranchPaths;
        }

        HeadSubBranch CalculateHeadPath()
        {
            foreach (ExplorerChangesetTreeNode leaf in mTree.GetLeafs())
            {
                if (!leaf.Changeset.IsHead)
                    continue;

                return CalculateHeadPathFromLeaf(leaf);
            }

            // No leaf is marked as head, so the leaf with the most ancestors is used. On a tie the
            // first such leaf wins, because the test below is strictly greater.
            ExplorerChangesetTreeNode longestPathToRoot = GetLongestLeafPath();
            return CalculateHeadPathFromLeaf(longestPathToRoot);
        }

        ExplorerChangesetTreeNode GetLongestLeafPath()
        {
            // Stays null when the tree has no leaves.
            ExplorerChangesetTreeNode longestLeaf = null;
            int lengthOfLongestPath = 0;
            foreach (ExplorerChangesetTreeNode leaf in mTree.GetLeafs())
            {
                int lengthOfLeafPath = GetPathLenghtFromLead(leaf);
                if (lengthOfLeafPath <= lengthOfLongestPath)
                    continue;

                lengthOfLongestPath = lengthOfLeafPath;
                longestLeaf = leaf;
            }

            return longestLeaf;
        }

        HeadSubBranch CalculateHeadPathFromLeaf(ExplorerChangesetTreeNode leaf)
        {
            List<BrExChangeset> changesets = new List<BrExChangeset>();
            // Follows parent links from the leaf up to a root, then reverses the list so it runs
            // root first and leaf last.
            for (ExplorerChangesetTreeNode node = leaf; node != null; node = node.Parent)
            {
                changesets.Add(node.Changeset);
            }

            changesets.Reverse();
            return new HeadSubBranch(changesets);
        }

        int GetPathLenghtFromLead(ExplorerChangesetTreeNode leaf)
        {
            // Counts nodes, not edges: a root with no parent gives 1, and a leaf two levels below
            // a root gives 3.
            int length = 1;
            while (leaf.Parent != null)
            {
                length += 1;
                leaf = leaf.Parent;
            }
            return length;
        }

        List<BrExChangesetPath> CalculateSubranchPaths()
        {
            List<SubBranch> subBranches = new List<SubBranch>();
            // The head's root is walked with depth 0, and WalkSubBrachesFromRoot does not return a
            // depth-0 root sub-branch. So the chain that follows the head path is left out, and
            // only the forks off it become sub-branches.
            ExplorerChangesetTreeNode rootBranch = mTree.GetTreeNode(
                mHead.Path.Root.Guid);

            List<SubBranch> subBranchesFromRoot = WalkSubBrachesFromRoot(rootBranch, 0);
            subBranches.AddRange(subBranchesFromRoot);

            foreach (ExplorerChangesetTreeNode root in mTree.GetRoots())
            {
                subBranchesFromRoot.Clear();
                if (root == rootBranch)
                    continue;

                // Every other root opens its own top-level sub-branch. If nothing has been
                // collected yet, it gets depth 1 and the counter is reset to 1; otherwise it takes
                // the next number from the shared counter.
                int depth = subBranches.Count == 0 ? (mCurrentDepth = 1) : GetNextDepth();

                subBranchesFromRoot = WalkSubBrachesFromRoot(root, depth);
                subBranches.AddRange(subBranchesFromRoot);
            }

            return ConvertSubBranchesInChangesetPaths(subBranches);
        }

        List<SubBranch> WalkSubBrachesFromRoot(
            ExplorerChangesetTreeNode root,
            int depth)
        {
            List<SubBranch> subBranches = new List<SubBranch>();
            Stack<SubBranch> subBranchStack = new Stack<SubBranch>();

            // The sub-branch being walked grows in place: it is popped, gains one node, and is
            // pushed back, until it reaches a node with no children.
            SubBranch rootSubBranch = new SubBranch(root, depth);
            subBranchStack.Push(rootSubBranch);

            if (depth != 0)
                subBranches.Add(rootSubBranch);
            
            while (subBranchStack.Count > 0)
            {
                SubBranch subBranch = subBranchStack.Pop();
                ExplorerChangesetTreeNode node = subBranch.GetHeadNode();
                // Sub-branches created at a fork carry depth -1 and are numbered only when popped.
                // Numbers therefore follow the depth-first pop order, not the order in which
                // sub-branches were created.
                if (subBranch.Depth == -1)
                    subBranch.Depth = GetNextDepth();

                int childrenCount = node.ChildrenCount;
                if (childrenCount == 0)
                    continue;
                
                if (childrenCount == 1)
                {
                    subBranch.Nodes.Add(node.Children[0]);
                    subBranchStack.Push(subBranch);
                    continue;
                }
                
                // At a fork the children are sorted so a head-path node comes last and the rest go
                // by timestamp, then Id. The last child continues the current sub-branch, and each
                // earlier child opens a new one. Example: A at 10:00, B at 11:00 and head node H
                // sort to A, B, H. A and B become new sub-branches and H extends the current one.
                // The current one is pushed last, so it is walked first, and B is numbered before
                // A.
                List<ExplorerChangesetTreeNode> sortedChildren = GetChildrenSortedByDate(node.Children);
                for (int i = 0; i < childrenCount - 1; i++)
                {
                    SubBranch newSubBranch = new SubBranch(sortedChildren[i], -1);
                    subBranches.Add(newSubBranch);
                    subBranchStack.Push(newSubBranch);
                }
                
                subBranch.Nodes.Add(sortedChildren[childrenCount - 1]);
                subBranchStack.Push(subBranch);
            }
            
            return subBranches;
        }

        List<ExplorerChangesetTreeNode> GetChildrenSortedByDate(IList<ExplorerChangesetTreeNode> children)
        {
            List<ExplorerChangesetTreeNode> sortedChildren = new List<ExplorerChangesetTreeNode>(children);
            // Sorts a copy, so the tree node's own children list keeps its order.
            sortedChildren.Sort(new ChangesetTreeNodeComparer(mHead));

            return sortedChildren;
        }

        List<BrExChangesetPath> ConvertSubBranchesInChangesetPaths(List<SubBranch> subbranches)
        {
            List<BrExChangesetPath> subBranches = new List<BrExChangesetPath>();
            foreach (SubBranch subBranch in subbranches)
            {
                List<BrExChangeset> changesetBranch = new List<BrExChangeset>();
                foreach (ExplorerChangesetTreeNode node in subBranch.Nodes)
                {
                    changesetBranch.Add(node.Changeset);

                    // We are modifying the changeset info here because
                    // otherwise we should recreate the tree again just
                    // to count the depth (time consuming).
                    BrExChangeset.BrExTreeCsetFiller.SetSubBranchDepth(node.Changeset, subBranch.Depth);
                }

                BrExChangesetPath subBranchPath = new BrExChangesetPath(changesetBranch);
                // The connection changeset is the parent of the sub-branch's first node, so it is
                // null for a sub-branch that starts at a root.
                subBranchPath.ConnectionChangeset = subBranch.GetParentChangeset();
                subBranches.Add(subBranchPath);
            }
            return subBranches;
        }

        int GetNextDepth()
        {
            // Increments before returning, so starting from 0 the first number handed out is 1.
            mCurrentDepth += 1;
            return mCurrentDepth;
        }

        /// <summary>
        /// A run of nodes in which each node is the only child, or the last sorted child, of the
        /// one before it. The walk continues from the last node.
        /// </summary>
        class SubBranch
        {
            internal SubBranch(ExplorerChangesetTreeNode node, int depth)
            {
                Nodes = new List<ExplorerChangesetTreeNode>();
                Nodes.Add(node);
                Depth = depth;
            }

            internal ExplorerChangesetTreeNode GetHeadNode()
            {
                return Nodes[Nodes.Count - 1];
            }

            internal BrExChangeset GetParentChangeset()
            {
                return Nodes[0].Parent == null
                    ? null: Nodes[0].Parent.Changeset;
            }

            internal List<ExplorerChangesetTreeNode> Nodes;
            internal int Depth;
        }

        /// <summary>
        /// Holds the head path plus a Guid dictionary, so the comparer can test head membership
        /// with one lookup.
        /// </summary>
        class HeadSubBranch
        {
            internal HeadSubBranch(List<BrExChangeset> changesets)
            {
                mChangesetPath = new BrExChangesetPath(changesets);
                foreach (BrExChangeset changeset in changesets)
                    mHeadGuids.Add(changeset.Guid, null);
            }

            internal BrExChangesetPath Path { get { return mChangesetPath; } }

            internal bool IsHead(Guid guid)
            {
                return mHeadGuids.ContainsKey(guid);
            }

            BrExChangesetPath mChangesetPath;
            Dictionary<Guid, object> mHeadGuids = new Dictionary<Guid, object>();
        }

        class ChangesetTreeNodeComparer : IComparer<ExplorerChangesetTreeNode>
        {
            internal ChangesetTreeNodeComparer(HeadSubBranch head)
            {
                mHeadSubranch = head;
            }

            /// <summary>
            /// A head node sorts after any other node, so at a fork the head-path child ends up
            /// last and continues the current sub-branch. Other nodes compare by timestamp, then
            /// Id.
            /// </summary>
            int IComparer<ExplorerChangesetTreeNode>.Compare(ExplorerChangesetTreeNode x, ExplorerChangesetTreeNode y)
            {
                if (x == y)
                    return 0;

                if (mHeadSubranch.IsHead(x.Changeset.Guid))
                    return 1;

                if (mHeadSubranch.IsHead(y.Changeset.Guid))
                    return -1;

                BrExChangeset csetX = x.Changeset;
                BrExChangeset csetY = y.Changeset;
                if (csetX.TimeStamp != csetY.TimeStamp)
                    return DateTime.Compare(csetX.TimeStamp, csetY.TimeStamp);

                if (csetX.Guid == csetY.Guid)
                    return 0;

                // Equal timestamps with different Guids fall back to Id order; for example, Ids 7
                // and 9 put 7 first.
                return csetX.Id < csetY.Id ? -1 : 1;
            }

            HeadSubBranch mHeadSubranch;
        }

        BrExCsetTree mTree;
        List<BrExChangesetPath> mSubBranchPaths;

        HeadSubBranch mHead;
        /// <summary>
        /// Depth counter shared by all roots. GetNextDepth advances it, and it is reset to 1 when
        /// the first extra root is reached with nothing collected yet.
        /// </summary>
        int mCurrentDepth = 0;
    }
}
