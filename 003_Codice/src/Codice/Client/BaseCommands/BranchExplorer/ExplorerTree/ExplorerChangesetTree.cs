/*
 * Builds an in-memory tree from a flat collection of changesets by linking each changeset to the
 * node of its ParentId. A node whose parent is not in the collection becomes a root, and every
 * node without children is recorded as a leaf. The constructor fills the roots, the leaves and the
 * node lookup once, and the getters return those same lists.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerTree
{
    public class BrExCsetTree
    {
        public BrExCsetTree(
            ICollection<BrExChangeset> changesets)
        {
            if (changesets == null)
            {
                throw new ArgumentNullException("changesets");
            }

            mChangesets = changesets;
            mRoots = new List<ExplorerChangesetTreeNode>();
            mLeafs = new List<ExplorerChangesetTreeNode>();

            // Every node is created before any linking, so a parent is found whatever order the
            // changesets come in.
            mTreeCache = CreateTreeCache();

            BuildTree();
        }

        Dictionary<Guid, ExplorerChangesetTreeNode> CreateTreeCache()
        {
            Dictionary<Guid, ExplorerChangesetTreeNode> nodes = new Dictionary<Guid, ExplorerChangesetTreeNode>();
            foreach (BrExChangeset cset in mChangesets)
            {
                // Changesets that share a Guid map to one cache entry; the later one replaces the
                // earlier.
                nodes[cset.Guid] = BuildExplorerChangesetTreeNodeFromInfo(cset);
            }
            return nodes;
        }

        void BuildTree()
        {
            foreach (BrExChangeset cset in mChangesets)
            {
                ExplorerChangesetTreeNode node = mTreeCache[cset.Guid];

                ExplorerChangesetTreeNode parentNode;
                // An empty or unknown ParentId makes the changeset a root, so a partial history
                // can have several roots.
                if (!mTreeCache.TryGetValue(cset.ParentId, out parentNode))
                {
                    mRoots.Add(node);
                    continue;
                }

                node.Parent = parentNode;
                // Children lists are created only for nodes that get a child, so leaves keep a
                // null list, which ChildrenCount reports as 0.
                if (parentNode.Children == null)
                    parentNode.Children = new List<ExplorerChangesetTreeNode>();

                parentNode.Children.Add(node);
            }

            // Leaves are collected only after all links are made, because a node is known to be
            // childless only then.
            foreach (ExplorerChangesetTreeNode node in mTreeCache.Values)
            {
                if (node.Children != null && node.Children.Count != 0)
                    continue;

                mLeafs.Add(node);
            }
        }

        public List<ExplorerChangesetTreeNode> GetRoots()
        {
            return mRoots;
        }

        public List<ExplorerChangesetTreeNode> GetLeafs()
        {
            return mLeafs;
        }

        public ExplorerChangesetTreeNode GetTreeNode(Guid csetGuid)
        {
            if (mTreeCache == null)
                return null;

            // Returns null for a Guid that is not in the collection.
            if (!mTreeCache.ContainsKey(csetGuid))
                return null;

            return mTreeCache[csetGuid];
        }

        static ExplorerChangesetTreeNode BuildExplorerChangesetTreeNodeFromInfo(BrExChangeset cset)
        {
            ExplorerChangesetTreeNode node = new ExplorerChangesetTreeNode();
            node.Changeset = cset;
            return node;
        }

        IEnumerable<BrExChangeset> mChangesets;
        List<ExplorerChangesetTreeNode> mLeafs;
        List<ExplorerChangesetTreeNode> mRoots;
        Dictionary<Guid, ExplorerChangesetTreeNode> mTreeCache;
    }

    public class ExplorerChangesetTreeNode
    {
        public int ChildrenCount
        {
            get { return Children == null ? 0 : Children.Count; }
        }

        public BrExChangeset Changeset;
        public IList<ExplorerChangesetTreeNode> Children;
        public ExplorerChangesetTreeNode Parent;
    }
}
