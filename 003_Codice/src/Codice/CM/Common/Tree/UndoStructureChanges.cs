/*
 * Undoes a checkout on a changed node and prunes the chain of ancestors that no longer carry a
 * change. FromCmPath finds the node by path, builds a full ParentNodeCache and hands over to
 * FromChgNode. FromChgNode climbs toward the root, undoing checkouts that are no longer justified
 * and removing childless, unchanged nodes from their parents. It stops at the first node that
 * still holds a change.
 */
using System;
using Codice.LogWrapper;

namespace Codice.CM.Common.Tree
{
    public static class UndoStructureChanges
    {
        public static void FromCmPath<T>(
            string cmPath,
            T chgTree,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt,
            StringComparison pathComparison)
            where T : WorkspaceTreeChangedNode
        {
            T chgNode;

            if (chgTree == null)
                return;

            chgNode = FindChangedNode.FindNodeForPath(
                cmPath, chgTree, pathComparison);

            if (chgNode == null)
                return;

            FromChgNode(
                chgNode,
                ParentNodeCache<T>.BuildFromTree(chgTree),
                getWorkspaceXlink,
                updateWkNodeRevAndFsProt);
        }

        /// <summary>
        /// Example: undoing a checked-out file leaves it checked out, since files always stay
        /// checked out. An unchanged, checked-out directory whose only child was just removed gets
        /// its revision and protection restored. It is then marked not checked out and removed, and
        /// its parent is examined next.
        /// </summary>
        public static void FromChgNode<T>(
            T chgNode,
            ParentNodeCache<T> parentCache,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt)
            where T : WorkspaceTreeChangedNode
        {
            T currentNode = chgNode;
            T parentNode;

            while (currentNode != null)
            {
                // Added nodes stop the walk: nothing above them is touched.
                if (currentNode.Added)
                    return;

                // The workspace revision and protection are restored through the interface before
                // the flag is cleared.
                if (currentNode.CheckedOut && !NeedLeftAsCheckout(
                    currentNode, parentCache, getWorkspaceXlink))
                {
                    updateWkNodeRevAndFsProt.Update(GetNodePath.GetFullCmPath(
                            currentNode, parentCache),
                        currentNode.RevInfo,
                        currentNode.ItemFSProtection);

                    currentNode.CheckedOut = false;
                }

                // A node that still holds some other change stays, and so do all its ancestors.
                if (!currentNode.Normal)
                    return;

                // The root has no parent, so the walk ends there.
                if (!parentCache.TryGetParent(currentNode, out parentNode))
                    return;

                // Removing the node before moving up means the parent's checkout test sees one
                // child fewer.
                if (!currentNode.HasChildren && !currentNode.CheckedOut)
                    parentNode.RemoveChild(currentNode);

                currentNode = parentNode;
            }
        }

        /// <summary>
        /// Returns true to keep the checkout in these cases: an edited xlink, any non-directory, a
        /// replaced file-system protection, or a directory that still has added, deleted, moved or
        /// copied children.
        /// </summary>
        static bool NeedLeftAsCheckout<T>(T chgNode,
            ParentNodeCache<T> parentCache,
            IGetWorkspaceXlink getWorkspaceXlink)
            where T : WorkspaceTreeChangedNode
        {
            if (IsEditedXlink(chgNode, parentCache, getWorkspaceXlink))
                return true;

            if (!chgNode.IsDirectory())
                return true;

            if (chgNode.IsReplacedFsProtection)
                return true;

            return IsChangedDirectoryCheckoutNeeded.IsNeeded(chgNode);
        }

        /// <summary>
        /// Compares the node's recorded xlink with the one the workspace reports for the node's
        /// path; a node with no path or no current xlink counts as not edited.
        /// </summary>
        static bool IsEditedXlink<T>(
            T chgNode,
            ParentNodeCache<T> parentCache,
            IGetWorkspaceXlink getWorkspaceXlink)
            where T : WorkspaceTreeChangedNode
        {
            string xlinkCmPath;
            Xlink currentXlink;

            if (!chgNode.Xlinked)
                return false;

            xlinkCmPath = GetNodePath.GetFullCmPath(chgNode, parentCache);

            if (string.IsNullOrEmpty(xlinkCmPath))
                return false;

            currentXlink = getWorkspaceXlink.ForCmPath(xlinkCmPath);

            if (currentXlink == null)
                return false;

            return XlinkChangedChecker.IsChanged(chgNode.Xlink, currentXlink);
        }
    }
}
