/*
 * Holds an editable copy of a changeset tree, to which an import's moves, deletes, adds and copies
 * are applied in memory. Nodes are cloned on demand. Any method that changes a path first walks it
 * through GetNodeToModify, which replaces each node not yet cloned with a copy registered in
 * mClonedNodesCache by item id. IsItemLoaded builds a set of loaded item ids lazily, and Copy and
 * Delete keep it current. CheckTreeContent compares the result against another tree and throws
 * when they differ.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Import
{
    public class ServerTree
    {
        /// <summary>
        /// Builds the tree with the nodes cloned and ready to apply the changes from the import.
        /// </summary>
        /// <param name="root">The root node</param>
        public ServerTree(TreeNode root)
        {
            // Only the root is cloned here; its children are set from the original through
            // SetChildren with the clone flag on. Deeper nodes are cloned the first time a path
            // through them is modified.
            mTreeRoot = BuildClonedNode(root);
        }

        internal TreeNode Root { get { return mTreeRoot; } }

        /// <summary>
        /// Read-only lookup: unlike GetNodeToModify it clones nothing, so the node it returns may
        /// not yet be a copy. Token zero is the empty text before the leading separator.
        /// </summary>
        public TreeNode Find(string cmpath)
        {
            if (cmpath == CmPath.CmPathSeparator)
                return mTreeRoot;

            TreeNode node = mTreeRoot;
            string[] tokens = cmpath.Split(CmPath.CmPathSeparatorAsChar);

            for (int i = 1; i < tokens.Length; i++)
            {
                node = node.GetChildByName(tokens[i]);

                if (node == null)
                    return null;
            }
            return node;
        }

        /// <summary>
        /// Detaches the source node from its parent, then attaches a clone of it, renamed to the
        /// destination name, under the destination parent. Both parents are reached through
        /// GetNodeToModify. Each missing parent or node is logged with the changeset mark and ends
        /// the move at that point.
        /// </summary>
        internal void Move(string src, string dst, string csetMark)
        {
            string srcParentPath = WorkspacePath.GetParentDirectory(src, CmPath.CmPathSeparatorAsChar);
            string dstParentPath = WorkspacePath.GetParentDirectory(dst, CmPath.CmPathSeparatorAsChar);

            TreeNode originalParentNode = GetNodeToModify(srcParentPath);

            if (originalParentNode == null)
            {
                mLog.WarnFormat(
                    "Error trying to move [{0}] to [{1}] in server tree: the parent of src path wasn't found. mark: {2}",
                    src, dst, csetMark);
                return;
            }

            string srcName = WorkspacePath.GetName(
                srcParentPath, src, CmPath.CmPathSeparatorAsChar);

            TreeNode child = originalParentNode.GetChildByName(srcName);

            if (child == null)
            {
                mLog.WarnFormat(
                    "Error trying to move [{0}] to [{1}] in server tree: the node wasn't found. mark: {2}",
                    src, dst, csetMark);
                return;
            }

            // Remove from the original parent...
            originalParentNode.RemoveChild(child);

            TreeNode dstParentNode = GetNodeToModify(dstParentPath);

            if (dstParentNode == null)
            {
                mLog.WarnFormat(
                    "Error trying to move [{0}] to [{1}] in server tree: the parent of dst path wasn't found. mark: {2}",
                    src, dst, csetMark);
                return;
            }

            // ...and add it to the new parent

            string dstName = WorkspacePath.GetName(
                dstParentPath, dst, CmPath.CmPathSeparatorAsChar);

            // If this item id was cloned before, the cached clone object is reused and renamed;
            // otherwise a new clone is created and registered.
            child = BuildClonedNode(child);
            child.Name = dstName;
            dstParentNode.AddChild(child);
        }

        /// <summary>
        /// Removes the node from its parent, logging and returning if either is missing. When the
        /// loaded-id set exists, the ids of the removed node and of descendants reached through
        /// nodes with revision info are dropped from it.
        /// </summary>
        internal void Delete(string path)
        {
            string parentPath = WorkspacePath.GetParentDirectory(path, CmPath.CmPathSeparatorAsChar);
            TreeNode parentNode = GetNodeToModify(parentPath);

            if (parentNode == null)
            {
                mLog.WarnFormat(
                    "Error trying to remove [{0}] from server tree: the parent path wasn't found", path);
                return;
            }

            string name = WorkspacePath.GetName(
                parentPath, path, CmPath.CmPathSeparatorAsChar);

            TreeNode child = parentNode.GetChildByName(name);

            if (child == null)
            {
                mLog.WarnFormat(
                    "Error trying to remove [{0}] from server tree: the node wasn't found", path);
                return;
            }

            parentNode.RemoveChild(child);

            if (mLoadedItemIdsCache == null)
                return;

            RemoveFromLoadedItemCache(child, mLoadedItemIdsCache);
        }

        /// <summary>
        /// Names the AddInfo after the last segment of cmpath, then builds a whole subtree from it
        /// and its nested children and attaches that under the parent.
        /// </summary>
        internal void Add(string cmpath, AddInfo addInfo)
        {
            string parentPath = WorkspacePath.GetParentDirectory(cmpath);
            TreeNode parentNode = GetNodeToModify(parentPath);

            if (parentNode == null)
            {
                mLog.WarnFormat("Error trying to add [{0}] in server tree: the parent path wasn't found", cmpath);
                return;
            }

            addInfo.Name = WorkspacePath.GetName(parentPath, cmpath);

            parentNode.AddChild(AddTreeNode(addInfo));
        }

        /// <summary>
        /// Creates a node under the parent when the path is new; otherwise it updates the existing
        /// node's revision and protection in place. For "/src/a.cs", both "/src" and the item are
        /// reached through GetNodeToModify, so both end up as clones.
        /// </summary>
        internal void Copy(string cmpath, RevisionInfo revInfo, int fsprot)
        {
            string parentPath = WorkspacePath.GetParentDirectory(cmpath);
            TreeNode parentNode = GetNodeToModify(parentPath);

            if (parentNode == null)
            {
                mLog.WarnFormat(
                    "Error trying to add [{0}] in server tree: the parent path wasn't found", cmpath);
                return;
            }

            string name = WorkspacePath.GetName(parentPath, cmpath);

            TreeNode existingItemNode = GetNodeToModify(cmpath);

            if (existingItemNode == null)
            {
                TreeNode item = new TreeNode(name, revInfo, fsprot);
                parentNode.AddChild(item);
            }
            else
            {
                existingItemNode.RevInfo = revInfo;
                existingItemNode.ItemFSProtection = fsprot;
            }

            // The loaded-id set is only maintained once IsItemLoaded has built it; before that
            // there is nothing to update.
            if (mLoadedItemIdsCache == null)
                return;

            mLoadedItemIdsCache.Add(revInfo.ItemId);
        }

        /// <summary>
        /// The first call walks the whole tree to collect item ids; later calls read the set that
        /// Copy and Delete keep current.
        /// </summary>
        internal bool IsItemLoaded(long itemId)
        {
            if (mLoadedItemIdsCache == null)
                mLoadedItemIdsCache = BuildLoadedItemCache(mTreeRoot);

            return mLoadedItemIdsCache.Contains(itemId);
        }

        internal void CheckTreeContent(TreeNode tree)
        {
            DoCheckContent(CmPath.CmPathSeparator, mTreeRoot, tree);
        }

        /// <summary>
        /// Checks depth first that both trees have the same child count at each folder and that
        /// every server child exists locally by name. Any difference prints both child lists for
        /// that folder and throws, so the recursion only continues with a found local child.
        /// </summary>
        void DoCheckContent(
            string path,
            TreeNode localNode,
            TreeNode serverNode)
        {
            if (localNode.ChildrenCount != serverNode.ChildrenCount)
            {
                NotifyDifferences(path, localNode, serverNode);
            }

            if (!serverNode.HasChildren)
                return;

            foreach (TreeNode serverChild in serverNode.Children)
            {
                TreeNode local = localNode.GetChildByName(serverChild.Name);

                if (local == null)
                {
                    Console.WriteLine("The node {0} is missing in the local tree", CombineCmPath(path, serverChild.Name));
                    NotifyDifferences(path, localNode, serverNode);
                }

                DoCheckContent(CombineCmPath(path, local.Name), local, serverChild);
            }
        }

        /// <summary>
        /// Always throws after printing, which is how DoCheckContent stops at the first mismatch.
        /// </summary>
        void NotifyDifferences(
            string path,
            TreeNode localNode,
            TreeNode serverNode)
        {
            PrintChildren("Local tree", path, localNode);
            PrintChildren("Server tree", path, serverNode);

            throw new System.Exception("The cached and server trees are different");
        }

        void PrintChildren(string treeName, string path, TreeNode node)
        {
            Console.WriteLine(treeName + ":");

            if (!node.HasChildren)
                return;

            foreach(TreeNode child in node.Children)
            {
                Console.WriteLine("\t" + CombineCmPath(path, child.Name));
            }
        }

        string CombineCmPath(string folder, string item)
        {
            return WorkspacePath.CombineCmPath(folder, item);
        }

        /// <summary>
        /// Recursively converts an AddInfo and its children into new TreeNodes with the same name,
        /// revision and protection.
        /// </summary>
        TreeNode AddTreeNode(AddInfo node)
        {
            TreeNode itemNode = new TreeNode(
                node.Name, node.RevInfo, node.ItemFSProtection);

            if (node.Children == null || node.Children.Count == 0)
                return itemNode;

            foreach(AddInfo child in node.Children)
            {
                itemNode.AddChild(AddTreeNode(child));
            }

            return itemNode;
        }

        /// <summary>
        /// For "/src/a.cs" the tokens are "", "src" and "a.cs". Each child on the way whose item id
        /// is not yet in mClonedNodesCache is cloned and swapped into its parent by item id. The
        /// returned node and all its ancestors are therefore this tree's own copies. Returns null
        /// as soon as a segment is missing.
        /// </summary>
        public TreeNode GetNodeToModify(string path)
        {
            if (path == CmPath.CmPathSeparator)
                return mTreeRoot;

            string[] tokens = path.Split(CmPath.CmPathSeparatorAsChar);

            TreeNode node = mTreeRoot;

            for (int i = 1; i < tokens.Length; i++)
            {
                TreeNode child = node.GetChildByName(tokens[i]);

                if (child == null)
                    return null;

                if (!mClonedNodesCache.ContainsKey(child.ItemId))
                {
                    child = BuildClonedNode(child);
                    TreeFastImportNode.ReplaceChildByItemId(node, child, child.ItemId);
                }

                node = child;
            }
            return node;
        }

        /// <summary>
        /// Returns the registered clone for this item id, or creates and registers a new one. It
        /// then resets the clone's children from the source node's list with the clone flag set. A
        /// childless source leaves the result's children as they are.
        /// </summary>
        internal TreeNode BuildClonedNode(TreeNode node)
        {
            TreeNode result;
            bool bCloneList = mClonedNodesCache.ContainsKey(node.ItemId);

            if (bCloneList)
            {
                result = mClonedNodesCache[node.ItemId];
            }
            else
            {
                result = InstanceNode(node);

                mClonedNodesCache.Add(node.ItemId, result);
            }

            if (!node.HasChildren)
                return result;

            TreeFastImportNode.SetChildren(result, node, true);

            return result;
        }

        /// <summary>
        /// Xlink nodes become a wrapped node without revision info plus the link; other nodes copy
        /// name, revision and protection. Children are not copied here.
        /// </summary>
        TreeNode InstanceNode(TreeNode node)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                return new XlinkTreeNode(
                    new TreeNode(node.Name, null, node.ItemFSProtection),
                    XlinkTreeNode.GetXlink(node));
            }

            return new TreeNode(node.Name, node.RevInfo, node.ItemFSProtection);
        }

        /// <summary>
        /// Iterative depth-first walk with a stack. The root's item id is added unconditionally, so
        /// the root must have revision info. Children without it are skipped along with their
        /// subtrees.
        /// </summary>
        static HashSet<long> BuildLoadedItemCache(TreeNode treeRoot)
        {
            HashSet<long> cache = new HashSet<long>();
            cache.Add(treeRoot.RevInfo.ItemId);

            if (treeRoot.ChildrenCount == 0)
                return cache;

            Stack<TreeNode> pendingNodesQueue = new Stack<TreeNode>();
            pendingNodesQueue.Push(treeRoot);

            while (pendingNodesQueue.Count > 0)
            {
                TreeNode parent = pendingNodesQueue.Pop();

                foreach (TreeNode child in parent.Children)
                {
                    if (child.RevInfo == null)
                        continue;

                    cache.Add(child.RevInfo.ItemId);

                    if (child.ChildrenCount == 0)
                        continue;

                    pendingNodesQueue.Push(child);
                }
            }

            return cache;
        }

        /// <summary>
        /// Mirrors BuildLoadedItemCache over one subtree, removing ids instead of adding them; a
        /// node without revision info stops the removal at that node.
        /// </summary>
        static void RemoveFromLoadedItemCache(TreeNode node, HashSet<long> cache)
        {
            if (node.RevInfo == null)
                return;

            cache.Remove(node.RevInfo.ItemId);

            if (node.ChildrenCount == 0)
                return;

            Stack<TreeNode> pendingNodesQueue = new Stack<TreeNode>();
            pendingNodesQueue.Push(node);

            while (pendingNodesQueue.Count > 0)
            {
                node = pendingNodesQueue.Pop();

                foreach (TreeNode child in node.Children)
                {
                    if (child.RevInfo == null)
                        continue;

                    cache.Remove(child.RevInfo.ItemId);

                    if (child.ChildrenCount == 0)
                        continue;

                    pendingNodesQueue.Push(child);
                }
            }
        }

        /// <summary>
        /// Clones keyed by item id; a node counts as owned by this tree once its id is here.
        /// </summary>
        Dictionary<object, TreeNode> mClonedNodesCache = new Dictionary<object, TreeNode>();
        /// <summary>
        /// Null until IsItemLoaded first runs.
        /// </summary>
        HashSet<long> mLoadedItemIdsCache;
        readonly TreeNode mTreeRoot;

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("import");
    }
}
