/*
 * Removes checked-in changes from the workspace changed tree by walking the checked-in changes
 * tree and, for each node, its workspace changed counterpart and the matching checkin result node.
 * The walk handles children before their parent, so each workspace node is judged only after its
 * children have been removed. Workspace nodes left without children are dropped, or reset to
 * normal at the root of the call. When the whole tree has been processed, leftover structure nodes
 * are pruned. Callers read IsCleanAllNeeded after RemoveChanges to learn whether the whole changed
 * tree can be discarded.
 */
using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;

namespace Codice.CM.WorkspaceServer.Tree.Changes
{
    public class ChangesRemover
    {
        public ChangesRemover(TreeChangedNode changedTree)
        {
            mTreeChangedNode = changedTree;
        }

        internal void RemoveChanges(
            string cmBasePath,
            TreeChangedNode ciChanges,
            TreeNode result)
        {
            // Reset on every call so the flag reflects only this removal.
            mbCleanAll = false;

            RemoveChangesFromTree(
                GetNodeForPath(cmBasePath),
                ciChanges,
                result,
                true);

            // Pruning needs the whole tree, so it runs only when the removal started at the root
            // path.
            if (cmBasePath != "/")
                return;

            CleanUselessNodes(mTreeChangedNode);
        }

        internal bool IsCleanAllNeeded()
        {
            return mbCleanAll;
        }

        void RemoveChangesFromTree(
            TreeChangedNode wkChangedNode,
            TreeChangedNode ciChangedNode,
            TreeNode ciResultNode,
            bool bIsRootChange)
        {
            ChangesRemoverChecker.CheckNotNullChangedNodes(
                wkChangedNode, ciChangedNode, ciResultNode);

            // Children are processed first so that, below, HasChildren on the workspace node
            // counts only the changes that survived.
            if (ciChangedNode.HasChildren)
            {
                foreach (TreeChangedNode child in ciChangedNode.Children)
                {
                    RemoveChangesFromTree(
                        GetWorkspaceChangedChild(wkChangedNode, child),
                        child,
                        GetResultChild(ciResultNode, child),
                        false);
                }
            }

            // A checked-in change without a workspace counterpart leaves nothing to remove at this
            // level.
            if (IsMissingTransformedNodeParent(wkChangedNode))
                return;

            // A childless workspace node has three outcomes: the tree root means everything can be
            // cleaned; a nested node is detached from its parent; the node at the base path stays
            // but is set to normal with the result revision.
            if (!wkChangedNode.HasChildren)
            {
                if (wkChangedNode.Parent == null)
                {
                    mbCleanAll = true;
                    return;
                }

                if (!bIsRootChange)
                {
                    wkChangedNode.Parent.RemoveChild(wkChangedNode);
                    return;
                }

                ProcessCheckoutIfNeeded(wkChangedNode, ciResultNode);
                return;
            }

            // Deleted and moved-source nodes have no result node, which the checker verifies; they
            // are left in place.
            if (IsMoveSourceOrDelete(wkChangedNode))
            {
                ChangesRemoverChecker.CheckNullResultNode(
                    wkChangedNode, ciChangedNode, ciResultNode);
                return;
            }

            if (ciResultNode == null)
                return;

            ProcessCheckoutIfNeeded(wkChangedNode, ciResultNode);
        }

        void ProcessCheckoutIfNeeded(
            TreeChangedNode wkChangedNode,
            TreeNode resultNode)
        {
            // Evaluated before the node is reset to normal, so the decision sees the node's state
            // before the reset.
            bool bCheckoutNeeded = IsChangedDirectoryCheckoutNeeded.IsNeeded(wkChangedNode);

            SetWorkspaceChangedNodeToNormal.Set(wkChangedNode);

            wkChangedNode.UpdateRevisionInfo(resultNode.RevInfo);
            wkChangedNode.CheckedOut = bCheckoutNeeded;

            if (!bCheckoutNeeded)
                return;

            // When the item must stay checked out, the result node also receives a checkout
            // revision on the same branch.
            resultNode.UpdateRevisionInfo(TreeOperations.CheckoutRevision(
                resultNode.RevInfo, resultNode.RevInfo.BranchId));
        }

        /// <summary>
        /// After structure-only nodes are cleaned, a root that is neither checked out nor has
        /// children holds no changes, so everything can be cleaned.
        /// </summary>
        void CleanUselessNodes(TreeChangedNode changesTree)
        {
            if (mbCleanAll)
                return;

            ChangedTreeCleaner<TreeChangedNode>.CleanStructureNodes(changesTree);

            if (changesTree.CheckedOut || changesTree.HasChildren)
                return;

            mbCleanAll = true;
        }

        TreeNode GetResultChild(
            TreeNode parent,
            TreeChangedNode node)
        {
            // Deleted and moved-source items have no counterpart in the result tree; the others
            // are matched by name.
            if (node.Deleted || node.MovedSrc)
                return null;

            if (parent == null || !parent.HasChildren)
                return null;

            return parent.GetChildByName(node.Name);
        }

        bool IsMoveSourceOrDelete(TreeChangedNode wkChangedNode)
        {
            return wkChangedNode.Deleted || wkChangedNode.MovedSrc;
        }

        bool IsMissingTransformedNodeParent(TreeChangedNode wkChangedNode)
        {
            return wkChangedNode == null;
        }

        TreeChangedNode GetWorkspaceChangedChild(
            TreeChangedNode wkNode, TreeChangedNode ciChild)
        {
            // Writable, non-deleted xlinks are matched by ItemId among xlinked, non-deleted
            // workspace children; all other nodes are matched by FindChangedNode equality.
            if (IsCheckedInXlinkTarget(ciChild))
                return GetCheckedInXlinkChangedChild(wkNode, ciChild);

            return FindChangedNode.GetChildByEquality<TreeChangedNode>(wkNode, ciChild);
        }

        bool IsCheckedInXlinkTarget(TreeChangedNode ciChild)
        {
            return ciChild.Xlinked && ciChild.Xlink.Writable && !ciChild.Deleted;
        }

        TreeChangedNode GetCheckedInXlinkChangedChild(
            TreeChangedNode wkNode, TreeChangedNode ciChild)
        {
            if (wkNode == null || !wkNode.HasChildren)
                return null;

            foreach (TreeChangedNode child in wkNode.Children)
            {
                if (!child.Xlinked)
                    continue;

                if (child.Deleted)
                    continue;

                if (child.ItemId.Equals(ciChild.ItemId))
                    return child;
            }
            return null;
        }

        TreeChangedNode GetNodeForPath(string cmPath)
        {
            return TreeWalker.GetNodeForPath(cmPath, mTreeChangedNode) as TreeChangedNode;
        }

        /// <summary>
        /// Root of the whole workspace changed tree; base paths are resolved against it.
        /// </summary>
        TreeChangedNode mTreeChangedNode;
        bool mbCleanAll = false;
    }
}
