/*
 * Indexes a loaded tree by mount point and item id and records each node's parent, so that nodes
 * can be found by id and given paths relative to their mount. Build walks the tree once,
 * breadth-first. Each xlink node starts a new mount, whose id comes from the xlink GUID and the
 * enclosing mount, and its descendants are indexed under that mount. Path building stops at xlink
 * nodes and at the root.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Update.Partial
{
    internal class TreeNodeCache
    {
        // nodesCache is a Dictionary<MountPointId, Dictionary<long, TreeNode>> where the
        // external dictionary index is mount id and the internal index is item id
        readonly Dictionary<MountPointId, Dictionary<long, TreeNode>> mNodesCache =
            new Dictionary<MountPointId, Dictionary<long, TreeNode>>();

        readonly ParentNodeCache<TreeNode> mParentsCache = new ParentNodeCache<TreeNode>();

        internal static TreeNodeCache Build(
            MountPointId mountId,
            TreeNode tree)
        {
            TreeNodeCache result = new TreeNodeCache();

            WalkTreeToCacheNodes(mountId, tree, result.mNodesCache, result.mParentsCache);

            return result;
        }

        /// <summary>
        /// Prepends names while climbing parents until it reaches an xlink node or a parentless
        /// node; neither of those adds its own name. For example, root → "src" → "a.cs" gives
        /// "/src/a.cs". An xlink node or the root alone gives "/".
        /// </summary>
        internal string GetMountRelativeCmPath(TreeNode node)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
                return "/";

            TreeNode parent;
            if (!mParentsCache.TryGetParent(node, out parent))
                return "/";

            string result = "/" + node.Name;
            while (parent != null)
            {
                node = parent;
                if (XlinkTreeNode.IsXlinkNode(node) ||
                    !mParentsCache.TryGetParent(node, out parent))
                {
                    break;
                }

                result = "/" + node.Name + result;
            }

            return result;
        }

        internal bool TryGetParent(TreeNode node, out TreeNode parent)
        {
            return mParentsCache.TryGetParent(node, out parent);
        }

        /// <summary>
        /// An unknown mount returns false with a null node.
        /// </summary>
        internal bool TryGetNode(MountPointId mountId, long itemId, out TreeNode node)
        {
            Dictionary<long, TreeNode> itemsCacheForMount;
            if (!mNodesCache.TryGetValue(mountId, out itemsCacheForMount))
            {
                node = null;
                return false;
            }

            return itemsCacheForMount.TryGetValue(itemId, out node);
        }

        static void WalkTreeToCacheNodes(
            MountPointId mountId,
            TreeNode tree,
            Dictionary<MountPointId, Dictionary<long, TreeNode>> nodesCache,
            ParentNodeCache<TreeNode> parentsCache)
        {
            // A null tree leaves both caches empty, without even an entry for mountId.
            if (tree == null)
                return;

            Dictionary<long, TreeNode> currentCache = new Dictionary<long, TreeNode>();
            // Dictionary.Add throws if the mount id is already present, and the same holds for
            // xlink mounts below.
            nodesCache.Add(mountId, currentCache);

            // Nodes without RevInfo are not indexed by id but are still walked.
            if (tree.RevInfo != null)
                currentCache[tree.RevInfo.ItemId] = tree;

            if (!tree.HasChildren)
                return;

            Queue<NodeWithMountId<TreeNode>> pendingToProcess =
                new Queue<NodeWithMountId<TreeNode>>();

            pendingToProcess.Enqueue(new NodeWithMountId<TreeNode>(mountId, tree));

            while (pendingToProcess.Count > 0)
            {
                NodeWithMountId<TreeNode> processing = pendingToProcess.Dequeue();

                // Switches to the cache of the mount the dequeued node belongs to.
                currentCache = nodesCache[processing.MountId];

                foreach (TreeNode child in processing.Node.Children)
                {
                    // Parents are recorded for every child, xlink nodes included, so path climbing
                    // can reach an xlink.
                    parentsCache.SetNodeParent(child, processing.Node);

                    if (!XlinkTreeNode.IsXlinkNode(child))
                    {
                        if (child.RevInfo != null)
                            currentCache[child.RevInfo.ItemId] = child;

                        if (!child.HasChildren)
                            continue;

                        pendingToProcess.Enqueue(
                            new NodeWithMountId<TreeNode>(processing.MountId, child));

                        continue;
                    }

                    MountPointId xlinkMountId = MountPointId.BuildForXlink(
                        ((XlinkTreeNode)child).Xlink.GUID,
                        processing.MountId);

                    Dictionary<long, TreeNode> xlinkCache = new Dictionary<long, TreeNode>();
                    nodesCache.Add(xlinkMountId, xlinkCache);

                    // The xlink node is indexed in its own mount's cache, not the enclosing one.
                    if (child.RevInfo != null)
                        xlinkCache[child.RevInfo.ItemId] = child;

                    if (!child.HasChildren)
                        continue;

                    pendingToProcess.Enqueue(
                        new NodeWithMountId<TreeNode>(xlinkMountId, child));
                }
            }
        }
    }
}
