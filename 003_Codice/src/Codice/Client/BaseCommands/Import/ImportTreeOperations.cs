/*
 * Keeps an import's pending changes as a tree of TreeChangedNode objects laid over a base TreeNode
 * tree supplied through SetServerTree. Copy, Replace, AddXlink and EditXlink ask the inherited
 * ProcessTreeForNode helper, given both trees, for the change node of a path. They then set its
 * status, revision, protection or link data. The overrides further down let that helper look up
 * and convert base-tree nodes. SetServerTree must run before the change root is first built, since
 * that root takes the base root's name and revision. CleanChanges starts a fresh change tree from
 * the same base root.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree;

namespace Codice.Client.BaseCommands.Import
{
    public class ImportTreeOperations : TreeOperations
    {
        public ImportTreeOperations()
        {
        }

        public override void CleanChanges()
        {
            mRootChangesNode = null;
            mRootChangesNode = new TreeChangedNode(
                mTreeRoot.Name, mTreeRoot.RevInfo, TreeNodeStatus.Normal);
        }

        /// <summary>
        /// Builds the change root lazily on first use, as an untouched Normal copy of the base
        /// root; later calls return the same node until CleanChanges replaces it.
        /// </summary>
        protected internal override TreeChangedNode GetCurrentChangesTree()
        {
            if (mRootChangesNode == null)
            {
                mRootChangesNode = new TreeChangedNode(
                    mTreeRoot.Name, mTreeRoot.RevInfo, TreeNodeStatus.Normal);
            }

            return mRootChangesNode;
        }

        public TreeChangedNode GetInternalChangesTree()
        {
            return GetCurrentChangesTree();
        }

        public TreeNode GetInternalTree()
        {
            return mTreeRoot;
        }

        public void SetServerTree(TreeNode serverTree)
        {
            mTreeRoot = serverTree;
        }

        /// <summary>
        /// Walks only the change tree, so it returns null for any path whose nodes no operation has
        /// created yet. Splitting "/src/a.cs" gives "", "src" and "a.cs", so the walk skips token
        /// zero. "/" is matched first because its split would look up an empty name. The change
        /// root must already exist here.
        /// </summary>
        internal TreeChangedNode FindInChanged(string cmpath)
        {
            if (cmpath == CmPath.CmPathSeparator)
                return mRootChangesNode;

            TreeChangedNode node = mRootChangesNode;
            string[] tokens = cmpath.Split(CmPath.CmPathSeparatorAsChar);

            for (int i = 1; i < tokens.Length; i++)
            {
                node = node.GetChildByName(tokens[i]) as TreeChangedNode;

                if (node == null)
                    return null;
            }

            return node;
        }

        /// <summary>
        /// Records check-in data for a node already present in the change tree; a missing path is
        /// only logged. CheckinData is created on first use, so any other fields already on it are
        /// kept.
        /// </summary>
        public void SetNewIdSizeAndHash(string cmpath, long newId, long size, HashInfo hash)
        {
            TreeChangedNode node = FindInChanged(cmpath);

            if (node == null)
            {
                mLog.WarnFormat("Cannot set the size/hash for the item {0}.", cmpath);
                return;
            }

            if (node.CheckinData == null)
                node.CheckinData = new CheckinItemData();

            node.CheckinData.Hash = hash;
            node.CheckinData.NewId = newId;
            node.CheckinData.Size = size;
        }

        /// <summary>
        /// Returns true when any node on the path, from the first level down to the item itself, is
        /// deleted or a move source. For "/a/b/c" with "a" deleted, the check stops at "a" and
        /// returns true; if "b" has no change node, the result is false. The change root must
        /// already exist.
        /// </summary>
        internal bool IsUnderMovedSrcOrDeleted(string cmpath)
        {
            if (cmpath == CmPath.CmPathSeparator)
                return false;

            TreeChangedNode node = mRootChangesNode;
            string[] tokens = cmpath.Split(CmPath.CmPathSeparatorAsChar);

            for (int i = 1; i < tokens.Length; i++)
            {
                node = GetRawChild(node, tokens[i]);

                if (node == null)
                    return false;

                if (node.Deleted || node.MovedSrc)
                {
                    return true;
                }
            }
            return false;
        }

        internal void Copy(string path, RevisionInfo revInfo)
        {
            Copy(path, revInfo, -1);
        }

        /// <summary>
        /// The parent folder's change node comes from ProcessTreeForNode, and the new Copied node
        /// is attached with AddChildWithoutChecks. Replace is the variant that reuses an existing
        /// item's node instead of adding one. The shorter overload passes -1 as fsProt.
        /// </summary>
        internal void Copy(string path, RevisionInfo revInfo, int fsProt)
        {
            string workspacePathItemParent = WorkspacePath.GetParentDirectory(path);
            TreeChangedNode parent = ProcessTreeForNode(workspacePathItemParent);

            string workspacePathItemName = WorkspacePath.GetItemName(path);
            TreeChangedNode child = new TreeChangedNode(
                workspacePathItemName, revInfo, TreeNodeStatus.Copied);
            child.ItemFSProtection = fsProt;

            parent.AddChildWithoutChecks(child);
        }

        /// <summary>
        /// Reuses the item's own change node rather than adding one: it is marked Copied and given
        /// the new revision and protection.
        /// </summary>
        internal void Replace(string path, RevisionInfo revInfo, int fsProt)
        {
            TreeChangedNode parent = ProcessTreeForNode(path);

            parent.Status = TreeNodeStatus.Copied;
            parent.UpdateRevisionInfo(revInfo);
            parent.ItemFSProtection = fsProt;
        }

        /// <summary>
        /// Link nodes are created as Added with no revision info, carry the Xlink itself and are
        /// flagged as checked out.
        /// </summary>
        internal void AddXlink(string path, Xlink xlink)
        {
            string workspacePathItemParent = WorkspacePath.GetParentDirectory(path);
            TreeChangedNode parent = ProcessTreeForNode(workspacePathItemParent);

            string workspacePathItemName = WorkspacePath.GetItemName(path);

            TreeChangedNode xlinkNode = new TreeChangedNode(
                        workspacePathItemName, null, TreeNodeStatus.Added);

            xlinkNode.Xlink = xlink;
            xlinkNode.CheckedOut = true;

            parent.AddChildWithoutChecks(xlinkNode);
        }

        internal void EditXlink(string path, Xlink xlink)
        {
            TreeChangedNode xlinkNode = ProcessTreeForNode(path);

            xlinkNode.Xlink = xlink;
            xlinkNode.CheckedOut = true;
        }

        /// <summary>
        /// Casts every child to TreeChangedNode, so it suits only change-tree nodes; returns the
        /// first child whose name equals childName exactly, or null.
        /// </summary>
        TreeChangedNode GetRawChild(TreeNode node, string childName)
        {
            if (!node.HasChildren)
                return null;

            foreach (TreeChangedNode child in node.Children)
            {
                if (child.Name == childName)
                    return child;
            }

            return null;
        }

        internal void PrintChangesTree()
        {
            Print(CmPath.CmPathSeparator, mRootChangesNode, 0);
        }

        void Print(string path, TreeChangedNode node, int indentLevel)
        {
            if (node.Children == null)
                return;

            foreach (TreeChangedNode child in node.Children)
                Print(WorkspacePath.CombineCmPath(path, child.Name), child, indentLevel + 1);
        }

        /// <summary>
        /// Hands the current change tree, created if needed, and the base root to the inherited
        /// helper.
        /// </summary>
        protected override TreeChangedNode ProcessTreeForNode(string cmpath)
        {
            return ProcessTreeForNode(GetCurrentChangesTree(), mTreeRoot, cmpath);
        }

        protected override List<TreeChangedNode> ProcessTreeForChildren(
            string parentCmPath, HashSet<string> childrenNames)
        {
            return ProcessTreeForChildren(
                GetCurrentChangesTree(), mTreeRoot, parentCmPath, childrenNames);
        }

        /// <summary>
        /// Lets the inherited helpers read the base tree through plain object references; anything
        /// that is not a TreeNode, or has no children, yields null.
        /// </summary>
        protected override object GetTreeChildByName(string name, object node)
        {
            TreeNode treeNode = node as TreeNode;

            if (treeNode == null || treeNode.Children == null)
                return null;

            return treeNode.GetChildByName(name);
        }

        /// <summary>
        /// Returns only the children whose names appear in names, keyed with the path comparer; a
        /// non-TreeNode or childless node gives an empty dictionary.
        /// </summary>
        protected override Dictionary<string, object> GetTreeChildrenByNames(
            HashSet<string> names, object node)
        {
            TreeNode treeNode = node as TreeNode;

            Dictionary<string, object> results = new Dictionary<string, object>(
                PathHelper.GetPathComparer());

            if (treeNode == null || !treeNode.HasChildren)
                return results;

            foreach (TreeNode child in treeNode.Children)
            {
                if (!names.Contains(child.Name))
                    continue;

                results.Add(child.Name, child);
            }

            return results;
        }

        protected override TreeChangedNode BuildTreeChangedNodeFromTreeNode(object treeNode)
        {
            TreeNode node = treeNode as TreeNode;
            CmAssert.AssertIsNotNull(node);

            // New change nodes start as Normal, meaning untouched and mirroring the base. Link
            // data is copied because an xlink node carries no revision to identify it.
            TreeChangedNode result = new TreeChangedNode(
                node.Name, node.RevInfo, TreeNodeStatus.Normal);

            if (XlinkTreeNode.IsXlinkNode(node))
                result.Xlink = XlinkTreeNode.GetXlink(node);

            return result;
        }

        /// <summary>
        /// Base tree the change tree is laid over; set only by SetServerTree.
        /// </summary>
        TreeNode mTreeRoot;
        /// <summary>
        /// Root of the pending changes; null until GetCurrentChangesTree or CleanChanges creates
        /// it.
        /// </summary>
        TreeChangedNode mRootChangesNode = null;

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("import");
    }
}
