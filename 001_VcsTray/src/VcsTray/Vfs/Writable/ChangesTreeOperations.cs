/*
 * Gives the shared TreeOperations logic its two trees: the changes tree held by WorkspaceContent
 * and the Node tree it mirrors. The changes tree is created lazily from the root node with Normal
 * status, and cleaning drops it so that the next access rebuilds it. Lookups into the node tree
 * accept any object and treat non-Node input as having no children.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable
{
    /// <summary>
    /// Records the drive's pending changes (adds, moves, deletes, checkouts) in the changes tree
    /// of its workspace content, walking the node tree where the changes tree has no node yet.
    /// </summary>
    internal class ChangesTreeOperations : TreeOperations
    {
        internal ChangesTreeOperations(WorkspaceContent content)
        {
            mContent = content;
        }

        /// <summary>
        /// The changed node at the path, or null when nothing under it changed.
        /// </summary>
        internal TreeChangedNode FindChangedOnPath(string cmPath)
        {
            // With no changes tree, nothing has been recorded yet, so every path answers null.
            if (!mContent.HasChangesTree())
                return null;

            return GetChangesTree(cmPath);
        }

        public override void CleanChanges()
        {
            // Dropping the tree discards every recorded change; the next GetCurrentChangesTree
            // call builds a fresh root.
            mContent.InitializeChangesTree(null);
        }

        protected internal override TreeChangedNode GetCurrentChangesTree()
        {
            // The tree is built on first access: the root node is wrapped as an unchanged (Normal)
            // changed node.
            if (!mContent.HasChangesTree())
                mContent.InitializeChangesTree(
                    BuildTreeChangedNodeFromTreeNode(mContent.GetTree()));

            return mContent.GetChangesTree();
        }

        protected override TreeChangedNode ProcessTreeForNode(string cmpath)
        {
            return ProcessTreeForNode(GetCurrentChangesTree(), mContent.GetTree(), cmpath);
        }

        protected override List<TreeChangedNode> ProcessTreeForChildren(
            string parentCmPath, HashSet<string> childrenNames)
        {
            return ProcessTreeForChildren(
                GetCurrentChangesTree(), mContent.GetTree(), parentCmPath, childrenNames);
        }

        protected override object GetTreeChildByName(string name, object node)
        {
            // Anything that is not a Node, null included, has no children here.
            Node treeNode = node as Node;

            if (treeNode == null)
                return null;

            return treeNode.GetChildByName(name);
        }

        protected override Dictionary<string, object> GetTreeChildrenByNames(
            HashSet<string> names, object node)
        {
            Node treeNode = node as Node;

            Dictionary<string, object> result = treeNode == null ?
                null : treeNode.GetChildrenByName(names);

            // Callers always get a dictionary, which is empty when the node is not a Node or the
            // lookup gave null.
            return result ?? new Dictionary<string, object>();
        }

        protected override TreeChangedNode BuildTreeChangedNodeFromTreeNode(object treeNode)
        {
            // The cast throws for anything but a Node; a private node gets a null revision.
            Node node = (Node)treeNode;
            Node.Controlled controlled = node.ControlledInfo;

            TreeChangedNode result = new TreeChangedNode(
                node.Name,
                controlled == null ? null : controlled.RevInfo,
                TreeNodeStatus.Normal);

            // Only a controlled node can carry an xlink, which the changed node keeps.
            if (controlled != null && controlled.Xlink != null)
                result.Xlink = controlled.Xlink;

            return result;
        }

        readonly WorkspaceContent mContent;
    }
}
