/*
 * Builds an IResultFinder that maps item ids to the revisions, FS protections and xlink targets
 * produced by a checkin. FillCiResultTree walks the result tree breadth-first and stores entries
 * for items that the changes finder reports as changed or that are reused directories. Changed
 * xlink nodes also get a resolved xlink. Moved files that were not checked out are then dropped.
 * BuildFinder finally moves the entries of added nodes from the server item id to the local one,
 * locating each added node in the result tree by path.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Checkin.Partial
{
    public static class CheckinResultFinderBuilder<T> where T : ChangedNode
    {
        public interface ISolveXlink
        {
            Xlink GetXlink(Xlink xlink, RepositorySpec parentRepSpec);
        }

        public interface ISolveNodeCmPath
        {
            string GetCmPath(T node);
        }

        public static IResultFinder BuildFinder(
            MountPointId mountId,
            RepositorySpec mountRepSpec,
            TreeNode resultCiTree,
            T headChgTree,
            ISolveXlink solveXlink,
            IChangesFinder chgFinder,
            ISolveNodeCmPath solveNodeCmPath,
            HashSet<long> reusedDirItemIds)
        {
            // Translation runs after the fill, so it re-keys entries that already exist.
            IResultFinder finder = BuildFinderWithoutAddedTranslation(
                mountId, mountRepSpec, resultCiTree, headChgTree,
                solveXlink, chgFinder, reusedDirItemIds);

            TranslateAddedNodes(resultCiTree, headChgTree, finder, solveNodeCmPath);

            return finder;
        }

        public static List<T> GetAddedNodes(T headChgTree)
        {
            return GetChangedNodesBasedOnStatus(headChgTree, TreeNodeStatus.Added);
        }

        public static IResultFinder BuildFinderWithoutAddedTranslation(
            MountPointId mountId,
            RepositorySpec mountRepSpec,
            TreeNode resultCiTree,
            T headChgTree,
            ISolveXlink solveXlink,
            IChangesFinder chgFinder,
            HashSet<long> reusedDirItemIds)
        {
            IResultFinder finder = new ResultFinder();

            // Without a result tree the finder stays empty and no moved-destination pruning
            // happens.
            if (resultCiTree == null)
                return finder;

            FillCiResultTree(
                mountId, mountRepSpec, resultCiTree,
                solveXlink, finder, chgFinder, reusedDirItemIds);

            List<T> movedDstChgs = GetChangedNodesBasedOnStatus(
                headChgTree, TreeNodeStatus.MovedDst);

            foreach (T movedDstChg in movedDstChgs)
            {
                // Checked-out files and directories keep their entries. Only moved files that were
                // not checked out lose them.
                if (movedDstChg.CheckedOut || movedDstChg.IsDirectory())
                    continue;

                // Gluon does not create a new revision nor changes the FS protection
                // for moved not checked out files
                finder.RemoveResultRevision(movedDstChg.RevInfo.ItemId);
                finder.RemoveResultFsProtection(movedDstChg.RevInfo.ItemId);
            }

            return finder;
        }

        public static List<T> TranslateAddedNodes(
            TreeNode resultCiTree, T headChgTree, IResultFinder finder,
            ISolveNodeCmPath solveCmPath)
        {
            List<T> addedChgs = GetAddedNodes(headChgTree);

            foreach(T addedChg in addedChgs)
                TranslateAddedItemId(addedChg, resultCiTree, finder, solveCmPath);

            return addedChgs;
        }

        /// <summary>
        /// The server revision for the added path replaces the entry under its server item id and
        /// is stored under the local item id. The FS protection is moved to the local item id too.
        /// </summary>
        static void TranslateAddedItemId(T addedChg,
            TreeNode resultCiTree, IResultFinder finder, ISolveNodeCmPath solveCmPath)
        {
            string path = solveCmPath.GetCmPath(addedChg);
            // The caller's path resolver must produce a path that exists in the result tree.
            // Otherwise NotSupportedException stops the build.
            TreeNode workspaceNode = TreeWalker.GetNodeForPath(path, resultCiTree);

            if (workspaceNode == null)
                throw new System.NotSupportedException(
                    string.Format("The result node cannot be found for {0}", path));

            // Example: the result node has server id 900 and the added node local id 12. The
            // revision and protection stored under 900 are removed and stored again under 12.
            finder.RemoveResultRevision(workspaceNode.RevInfo.ItemId);
            finder.UpdateResultRevision(addedChg.RevInfo.ItemId, workspaceNode.RevInfo);
            finder.RemoveResultFsProtection(workspaceNode.RevInfo.ItemId);
            finder.UpdateResultFsProtection(
                addedChg.RevInfo.ItemId, workspaceNode.ItemFSProtection);
        }

        /// <summary>
        /// Breadth-first search that includes the top node itself. It skips xlinked nodes together
        /// with their subtrees, so only nodes of this mount are returned. A null tree gives an
        /// empty list.
        /// </summary>
        static List<T> GetChangedNodesBasedOnStatus(T headChgTree, TreeNodeStatus targetStatus)
        {
            List<T> result = new List<T>();

            if (headChgTree == null)
                return result;

            Queue<T> queue = new Queue<T>();
            queue.Enqueue(headChgTree);

            while (queue.Count > 0)
            {
                T chg = queue.Dequeue();

                if (chg.Xlinked)
                    continue;

                if (chg.Status == targetStatus)
                    result.Add(chg);

                if (!chg.HasChildren)
                    continue;

                foreach (T childChgNode in chg.Children)
                    queue.Enqueue(childChgNode);
            }

            return result;
        }

        static void FillCiResultTree(
            MountPointId mountId,
            RepositorySpec mountRepSpec,
            TreeNode resultCiTree,
            ISolveXlink solveXlink,
            IResultFinder finder,
            IChangesFinder chgFinder,
            HashSet<long> reusedDirItemIds)
        {
            Queue<TreeNode> queue = new Queue<TreeNode>();
            queue.Enqueue(resultCiTree);

            while (queue.Count > 0)
            {
                TreeNode node = queue.Dequeue();

                // Nodes without revision info are skipped here. Reused directories are recorded
                // even when not reported as changed.
                if (node.RevInfo != null &&
                    (chgFinder.IsItemChanged(mountId, node.RevInfo.ItemId)||
                     reusedDirItemIds.Contains(node.RevInfo.ItemId)))
                {
                    finder.UpdateResultRevision(node.RevInfo.ItemId, node.RevInfo);
                    finder.UpdateResultFsProtection(node.RevInfo.ItemId, node.ItemFSProtection);
                }

                // The xlink check uses the node's own ItemId, not its revision's. The target is
                // resolved against the mount's repository spec and stored by xlink GUID.
                if (XlinkTreeNode.IsXlinkNode(node) && chgFinder.IsItemChanged(mountId, node.ItemId))
                {
                    Xlink xlink = XlinkTreeNode.GetXlink(node);
                    finder.UpdateXlinkResult(xlink.GUID, solveXlink.GetXlink(xlink, mountRepSpec));
                    finder.UpdateXlinkResultFsProtection(xlink.GUID, node.ItemFSProtection);
                }

                if (!node.HasChildren)
                    continue;

                // Children of xlink nodes are walked too.
                foreach (TreeNode child in node.Children)
                    queue.Enqueue(child);
            }
        }
    }
}
