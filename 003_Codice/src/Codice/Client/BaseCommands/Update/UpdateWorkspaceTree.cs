/*
 * Keeps the in-memory workspace tree in step with an update and mirrors the changes to workspace
 * metadata through the shared tree handler. The constructor indexes the tree by mount and item id
 * in MountPointItemCache. Nodes are then found by path or by mount item, created or refreshed from
 * repository tree nodes, and renamed or moved. Unvisited nodes are finally deleted through
 * UpdateDeleter. WorkspaceTreeNodePathResolver rebuilds a node's path by joining names up to the
 * root, whose name holds the full base path.
 */
using System.IO;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.Client.Common.Xlinks;

using Codice.CM.Common;
using Codice.CM.Common.Mount;

using UXlink=Codice.Client.Commands.Xlinks.ClientXlink;

namespace Codice.Client.BaseCommands.Update
{
    class UpdateWorkspaceTree
    {
        internal UpdateWorkspaceTree(
            UpdateCommonData updateData,
            WorkspaceTreeNode root,
            UpdateDeleter deleter)
        {
            mUpdateData = updateData;
            mRoot = root;
            mDeleter = deleter;

            mCache = new MountPointItemCache(updateData);
            // Indexing needs the base mount, so the shared data must already have its tree content
            // and workspace info.
            mCache.BuildIndex(mRoot, true, updateData.GetBaseUpdateMount().Id);
        }

        internal WorkspaceTreeNode GetNodeForPath(string path)
        {
            if(mRoot == null)
                return null;

            // The root's name is a full path, so the root prefix is stripped and the rest is
            // walked: for root C:\wk and path C:\wk\src\a.cs the walk gets src\a.cs.
            if (PathHelper.IsSamePath(path, mRoot.Name))
                return mRoot;

            if (!PathHelper.IsContainedOn(path, mRoot.Name))
                return null;

            // A root ending in a separator, such as C:\, is stripped by its length alone;
            // otherwise one more character removes the separator, so no leading separator remains.
            if (PathHelper.EndsWithSeparator(mRoot.Name, Path.DirectorySeparatorChar))
                path = path.Substring(mRoot.Name.Length);
            else
                path = path.Substring(mRoot.Name.Length + 1);

            return GetNodeForPath(mRoot, path);
        }

        internal WorkspaceTreeNode GetNodeForPath(
            WorkspaceTreeNode parent,
            string path)
        {
            int ini = StatTimer.GetTime();

            try
            {
                // One segment is handled per call: src\a.cs looks up child src, then recurses with
                // a.cs, which is looked up directly. A missing segment gives null, and each level
                // adds its own time to the timer.
                int idx = path.IndexOf(Path.DirectorySeparatorChar);
                if (idx == -1)
                    return WorkspaceNodeOperations.GetChild(parent, path);

                string item = path.Substring(0, idx);

                WorkspaceTreeNode node = WorkspaceNodeOperations.GetChild(parent, item);
                if (node == null)
                        return null;

                path = path.Substring(idx + 1);

                return GetNodeForPath(node, path);
            }
            finally
            {
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerGetContentForPath, ini);
            }
        }

        internal WorkspaceTreeNode FindNodeForMountRepItem(MountPoint mount, long itemId)
        {
            int ini = StatTimer.GetTime();

            try
            {
                WorkspaceTreeNode node = mCache.GetMountPointItemNode(mount.Id, itemId);
                if (node == null)
                    return null;

                // An item id can match in the cache while the node belongs to another repository;
                // such a node is not returned.
                if (!node.RepSpec.Equals(mount.RepSpec))
                    return null;

                return node;
            }
            finally
            {
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerGetWkRevForItem, ini);
            }
        }

        internal void UpdateNodePath(WorkspaceTreeNode node, string newPath, string oldPath)
        {
            // The metadata move is issued only when the in-memory path actually changed.
            if (!ChangeNodePath(node, newPath, oldPath))
                return;

            MoveOnWk(oldPath, newPath);
        }

        internal WorkspaceTreeNode UpdateWorkspaceNode(
            UpdateNode node,
            FileLocalInfo localInfo)
        {
            WorkspaceTreeNode wkNode = UpdateWorkspaceNodeInUpdateTreeOnly(node, localInfo);
            if (wkNode == null)
                return null;
            // The in-memory tree is updated first, and the resulting node is then saved under
            // node.Path.
            UpdateWorkspaceNodeInWorkspace(node.Path, wkNode);
            return wkNode;
        }

        internal void UpdateNodeName(WorkspaceTreeNode node, string newName, string parentPath)
        {
            string oldName = node.Name;
            // The node is renamed in memory, then the metadata entry moves from parentPath plus
            // the old name to parentPath plus the new name.
            WorkspaceTreeNode.Raw.SetName(node, newName);

            string oldPath = Path.Combine(parentPath, oldName);
            string newPath = Path.Combine(parentPath, newName);
            MoveOnWk(oldPath, newPath);
        }

        internal void CheckDuplicateItems()
        {
            mCache.CheckDuplicateItems(mRoot, mUpdateData.GetBaseUpdateMount().Id);
        }

        internal void DeleteOldWkrevs()
        {
            if(mRoot == null)
                return;

            mDeleter.DeleteWorkspaceRevisions(mRoot);
        }

        internal WorkspaceTreeNode UpdateWorkspaceNodeInUpdateTreeOnly(UpdateNode node, FileLocalInfo localInfo)
        {
            // A missing workspace node means the item is new to the workspace.
            if(node.WkNode == null)
                return UpdateNewNodeInTree(node, localInfo);

            return UpdateExistingNodeInTree(node, localInfo);
        }

        internal static WorkspaceTreeNode BuildNode(
            RepositorySpec repSpec,
            Codice.CM.Common.Tree.TreeNode node,
            FileLocalInfo localInfo,
            string itemName)
        {
            // Xlink tree nodes become xlink workspace nodes carrying the client form of the xlink;
            // all other nodes become standard ones.
            if (Codice.CM.Common.Tree.XlinkTreeNode.IsXlinkNode(node))
            {
                UXlink clientXlink = XlinkResolver.Get().
                    ConvertXlinkToClientXlink(
                        Codice.CM.Common.Tree.XlinkTreeNode.GetXlink(node),
                            repSpec);

                return WorkspaceNodeBuilder.CreateXlinkNode(repSpec, node.RevInfo,
                    localInfo, itemName, node.ItemFSProtection,
                    clientXlink);
            }

            return WorkspaceNodeBuilder.CreateStandardNode(
                repSpec, node.RevInfo, localInfo, itemName, node.ItemFSProtection);
        }

        void UpdateWorkspaceNodeInWorkspace(
            string path, WorkspaceTreeNode wkNode)
        {
            int ini = StatTimer.GetTime();

            // We don't need the node name (we are just saving the wk info)
            // so we can use the name to send the file path instead of creating an additional copy
            string oldName = wkNode.Name;
            WorkspaceTreeNode.Raw.SetName(wkNode, path);
            mUpdateData.TreeHandler.UpdateNode(
                mUpdateData.WkInfo,
                wkNode);
            // The name must be restored because paths are rebuilt by joining node names, so a full
            // path left here would give wrong paths for this node and everything below it.
            WorkspaceTreeNode.Raw.SetName(wkNode, oldName);

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerUpdWkInfo, ini);
        }

        WorkspaceTreeNode UpdateExistingNodeInTree(
            UpdateNode node,
            FileLocalInfo localInfo)
        {
            // When the item id changed, the cache entry under the old id is dropped, and the node
            // is indexed again under the new id below.
            bool bItemIdChanged = node.WkNode.RevInfo.ItemId != node.TreeNode.RevInfo.ItemId;

            if (bItemIdChanged)
                mCache.RemoveMountPointItem(node.Mount.Id, node.WkNode.RevInfo.ItemId);

            WorkspaceTreeNode resultWkNode = node.WkNode;

            // When either side is an xlink, the node is rebuilt and swapped in, because xlink and
            // standard nodes are built differently. Otherwise the existing node is updated in
            // place and keeps its children.
            if (InvolveNonStandardNodes(node))
            {
                WorkspaceTreeNode newWkNode = CreateWkTreeNode(
                    node.Mount.RepSpec, node.TreeNode, localInfo, node.TreeNode.Name);

                ReplaceWkTreeNode(node.WkNode, newWkNode);

                resultWkNode = newWkNode;
                mCache.SetMountPointItem(node.Mount.Id, resultWkNode.RevInfo.ItemId, resultWkNode, false);
            }
            else
            {
                WorkspaceTreeNode.Raw.SetRepSpecRevisionFsProtAndLocalInfo(resultWkNode,
                    node.Mount.RepSpec, node.TreeNode.RevInfo, localInfo, node.TreeNode.ItemFSProtection);

                if (bItemIdChanged)
                    mCache.SetMountPointItem(node.Mount.Id, resultWkNode.RevInfo.ItemId, resultWkNode, false);
            }

            string currentPath = WorkspaceTreeNodePathResolver.GetNodePath(resultWkNode);
            // If the item now lives at another path, it is moved in the in-memory tree only; no
            // metadata move is issued here.
            if (!PathHelper.IsSamePath(currentPath, node.Path))
            {
                ChangeNodePath(resultWkNode, node.Path,
                    WorkspaceTreeNodePathResolver.GetNodeFullPath(resultWkNode));
            }

            return resultWkNode;
        }

        bool InvolveNonStandardNodes(UpdateNode node)
        {
            if (Codice.CM.Common.Tree.XlinkTreeNode.IsXlinkNode(node.TreeNode) ||
                XlinkWorkspaceTreeNode.IsXlinkWkNode(node.WkNode))
            {
                return true;
            }

            return false;
        }

        WorkspaceTreeNode UpdateNewNodeInTree(
            UpdateNode node,
            FileLocalInfo localInfo)
        {
            WorkspaceTreeNode wkNode;

            // The node becomes the root only when there is no root yet and its path equals the
            // base update path by exact, case-sensitive comparison. Its name is then the full
            // path.
            if (mRoot == null && mUpdateData.BaseUpdatePath.Equals(node.Path))
            {
                wkNode = CreateWkTreeNode(
                    node.Mount.RepSpec, node.TreeNode, localInfo, node.Path);

                mRoot = wkNode;
            }
            else
            {
                string parentPath = Path.GetDirectoryName(node.Path);
                string itemNameToAdd = Path.GetFileName(node.Path);

                // When the parent directory is not in the tree, AddChildNode returns null and the
                // item is not added.
                WorkspaceTreeNode parentNode = GetNodeForPath(parentPath);

                wkNode = CreateWkTreeNode(
                    node.Mount.RepSpec, node.TreeNode, localInfo, itemNameToAdd);

                wkNode = AddChildNode(node.Mount, parentNode, wkNode);
            }

            if (wkNode == null)
                return null;

            wkNode.bVisited = true;
            return wkNode;
        }

        WorkspaceTreeNode AddChildNode(
            MountPoint mountPoint, WorkspaceTreeNode parentNode, WorkspaceTreeNode node)
        {
            if (parentNode == null)
                return null;

            WorkspaceNodeOperations.AddChild(parentNode, node);
            // The new subtree is indexed under its mount id so that mount item lookups can find
            // it.
            mCache.BuildIndex(node, false, mountPoint.Id);

            return node;
        }

        WorkspaceTreeNode CreateWkTreeNode(
            RepositorySpec repSpec,
            Codice.CM.Common.Tree.TreeNode node,
            FileLocalInfo localInfo,
            string itemName)
        {
            WorkspaceTreeNode wkNode = BuildNode(repSpec, node, localInfo, itemName);

            // The visited mark keeps UpdateDeleter from removing the node. Directories get a child
            // list so that items can be added below them.
            wkNode.bVisited = true;
            if (node.RevInfo != null
                && node.RevInfo.Type == EnumRevisionType.enDirectory)
                wkNode.InitChildren();

            return wkNode;
        }

        void MoveOnWk(string oldPath, string newPath)
        {
            int ini = StatTimer.GetTime();
            mUpdateData.TreeHandler.Move(
                mUpdateData.WkInfo, oldPath, newPath);
            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerUpdateWkContent, ini);
        }

        void ReplaceWkTreeNode(
            WorkspaceTreeNode oldWkNode,
            WorkspaceTreeNode newWkNode)
        {
            // Children move to the new node before the swap, so the subtree survives the
            // replacement.
            WorkspaceNodeOperations.MoveChildren(oldWkNode, newWkNode);

            WorkspaceTreeNode oldWkParentNode = oldWkNode.Parent;
            if (oldWkParentNode == null)
            {
                // A replaced root takes the old name, which holds the full base path, instead of
                // the item name it was built with.
                WorkspaceTreeNode.Raw.SetName(newWkNode, oldWkNode.Name);
                mRoot = newWkNode;
                return;
            }

            WorkspaceNodeOperations.ReplaceChild(
                oldWkNode, newWkNode);
        }

        bool ChangeNodePath(WorkspaceTreeNode node, string newPath, string oldPath)
        {
            // Identical paths need no change, and returning false makes UpdateNodePath skip the
            // metadata move.
            if (newPath.Equals(oldPath))
                return false;

            // Moving a directory into its own subtree is refused: C:\wk\a to C:\wk\a\b throws,
            // while C:\wk\ab does not, because the separator is appended first.
            if (newPath.StartsWith(oldPath + Path.DirectorySeparatorChar))
            {
                throw new CmException("CMD_CANT_MOVE_DST_IS_SUBFOLDER_SRC",
                    oldPath, newPath);
            }

            string parentPath = Path.GetDirectoryName(newPath);
            string oldParentPath = Path.GetDirectoryName(oldPath);
            string nodeName = Path.GetFileName(newPath);

            // A move within the same parent is a plain rename of the node.
            if (parentPath.Equals(oldParentPath))
            {
                WorkspaceTreeNode.Raw.SetName(node, nodeName);
                return true;
            }

            WorkspaceTreeNode newParentNode = GetNodeForPath(parentPath);

            // A target parent missing from the tree is checked by CmAssert with CMD_CANT_MOVE
            // before any move is made.
            CmAssert.CheckCmNull(newParentNode, "CMD_CANT_MOVE", oldPath, newPath);

            WorkspaceNodeOperations.Move(node, newParentNode, nodeName);
            return true;
        }

        /// <summary>
        /// Stays null until a root is given or created, and changes when the root node is rebuilt.
        /// </summary>
        WorkspaceTreeNode mRoot;

        readonly UpdateCommonData mUpdateData;
        readonly MountPointItemCache mCache;
        readonly UpdateDeleter mDeleter;
    }

    static class WorkspaceTreeNodePathResolver
    {
        internal static string GetNodeFullPath(WorkspaceTreeNode node)
        {
            // Accepts null, unlike GetNodePath, which needs a node.
            if (node == null)
                return null;

            return GetNodePath(node);
        }

        internal static string GetNodePath(WorkspaceTreeNode node)
        {
            // The root's name is already a full path, so the recursion stops there: C:\wk, src and
            // a.cs join to C:\wk\src\a.cs.
            if (node.Parent == null)
                return node.Name;

            return Path.Combine(GetNodePath(node.Parent), node.Name);
        }
    }
}
