/*
 * Compares a loaded tree against a target tree and records, per mount, what a revert must do. A
 * non-directory target is handled directly; otherwise directories are walked breadth-first through
 * a queue of PendingDirInfo entries. ProcessDirChildren matches each target child to a loaded
 * child by item id and name, then hands it to ProcessXlinkChild or ProcessStandardChild, which may
 * enqueue more directories. Loaded children left unmatched become deletions. A changed writable
 * xlink opens a new MountRevertInfo in the shared result list, and its tree is walked by the same
 * loop; xlink data comes through IXlinkResolver.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common.Checkin.Partial;

namespace Codice.Client.BaseCommands.Revert
{
    public static class RevertInfoCalculator
    {
        /// <summary>
        /// The result always holds at least one entry, and the first is the record for mount. A
        /// file target yields that record with the single item in Copied. Two childless directories
        /// yield just the empty record.
        /// </summary>
        public static List<MountRevertInfo> GetRevertInfo(
            string wkPath,
            MountPointWithPath mount,
            string path,
            TreeNode loadedTree,
            TreeNode targetTree,
            FsReader fsReader,
            IXlinkResolver xlinkResolver)
        {
            List<MountRevertInfo> reverts = new List<MountRevertInfo>();

            MountRevertInfo mountRevertInfo = new MountRevertInfo(mount);
            reverts.Add(mountRevertInfo);

            if (targetTree.RevInfo.Type != EnumRevisionType.enDirectory)
            {
                FsNode fsNode = fsReader.GetFsNodeFromPath(path);
                mountRevertInfo.Copied.Add(
                    BuildRevertItemInfo(mount.RepSpec, path, targetTree));
                return reverts;
            }

            if (!targetTree.HasChildren && !loadedTree.HasChildren)
                return reverts;

            // A queue instead of recursion keeps the walk breadth-first and lets nested xlink
            // trees be processed in the same loop.
            Queue<PendingDirInfo> pendings = new Queue<PendingDirInfo>();

            pendings.Enqueue(
                new PendingDirInfo(
                    path, loadedTree, targetTree, mountRevertInfo));

            while (pendings.Count > 0)
            {
                PendingDirInfo dirInfo = pendings.Dequeue();

                ProcessDirChildren(
                    wkPath, dirInfo, pendings, reverts,
                    fsReader, xlinkResolver);
            }

            return reverts;
        }

        /// <summary>
        /// Builds a workspace node from a clone of the target revision with BranchId set to -1,
        /// plus the path and the target's filesystem protection.
        /// </summary>
        static WorkspaceTreeNode BuildRevertItemInfo(
            RepositorySpec repSpec, string path, TreeNode targetTree)
        {
            RevisionInfo revInfo = RevisionInfoCloner.CloneRevision(
                targetTree.RevInfo);

            revInfo.BranchId = -1;

            return WorkspaceNodeBuilder.CreateStandardNode(
                repSpec, revInfo, null, path, targetTree.ItemFSProtection);
        }

        static void ProcessDirChildren(
            string wkPath,
            PendingDirInfo dirInfo,
            Queue<PendingDirInfo> pendings,
            List<MountRevertInfo> reverts,
            FsReader fsReader,
            IXlinkResolver xlinkResolver)
        {
            // A childless target directory means every loaded child is deleted. With no loaded
            // node there is nothing to delete either.
            if (!dirInfo.TargetNode.HasChildren)
            {
                if (dirInfo.LoadedNode == null)
                    return;

                AddDeletedChildren(
                    dirInfo.Path,
                    dirInfo.LoadedNode.Children,
                    dirInfo.RevertInfo.DeletedItemPaths);

                return;
            }

            // Matched entries are removed from this index as target children are visited. Whatever
            // remains after the loop is exactly the loaded children with no counterpart, and those
            // become deletions.
            Dictionary<object, TreeNode> indexedLoadedChildren =
                GetIndexedLoadedNodesByItemId(dirInfo.LoadedNode);

            Dictionary<string, FsNode> indexedFsChildren =
                fsReader.GetNodesHashed(dirInfo.Path);

            foreach (TreeNode targetChild in dirInfo.TargetNode.Children)
            {
                // A match needs both the item id and the name to agree. A renamed item (same id,
                // new name) stays in the index, so it is reported as deleted at its old name and
                // added as new at the target name.
                TreeNode loadedChild = FindLoadedNodeWithSameItemIdAndName(
                    targetChild, indexedLoadedChildren);

                if (loadedChild != null)
                    indexedLoadedChildren.Remove(targetChild.ItemId);

                string childPath = Path.Combine(
                    dirInfo.Path, targetChild.Name);

                // Checked for every target child, xlinks included, before the type-specific
                // handling.
                if (AreFsProtectionChanged(targetChild, loadedChild))
                {
                    dirInfo.RevertInfo.FsProtectionsPaths.Add(childPath);
                    dirInfo.RevertInfo.FsProtections.Add(targetChild.ItemFSProtection);
                }

                if (XlinkTreeNode.IsXlinkNode(targetChild))
                {
                    ProcessXlinkChild(
                        wkPath,
                        childPath, targetChild, loadedChild,
                        dirInfo.RevertInfo, pendings, reverts,
                        indexedFsChildren, xlinkResolver);

                    continue;
                }

                ProcessStandardChild(
                    childPath, targetChild, loadedChild,
                    dirInfo.RevertInfo, pendings, indexedFsChildren);
            }

            AddDeletedChildren(
                dirInfo.Path,
                indexedLoadedChildren.Values,
                dirInfo.RevertInfo.DeletedItemPaths);
        }

        static TreeNode FindLoadedNodeWithSameItemIdAndName(
            TreeNode targetNode,
            Dictionary<object, TreeNode> loadedNodesIndexedByItemId)
        {
            TreeNode foundNodeWithSameItemId;

            if (!loadedNodesIndexedByItemId.TryGetValue(
                    targetNode.ItemId, out foundNodeWithSameItemId))
                return null;

            return PathHelper.IsSameName(targetNode.Name, foundNodeWithSameItemId.Name) ?
                foundNodeWithSameItemId : null;
        }

        /// <summary>
        /// With no loaded counterpart, -1 is the only target protection that is not recorded.
        /// Example: a new child with protection -1 returns false, and one with 5 returns true.
        /// </summary>
        static bool AreFsProtectionChanged(TreeNode targetChild, TreeNode loadedChild)
        {
            if (loadedChild == null)
                return targetChild.ItemFSProtection != -1;

            return loadedChild.ItemFSProtection != targetChild.ItemFSProtection;
        }

        static void ProcessXlinkChild(
            string wkPath,
            string childPath,
            TreeNode targetChild,
            TreeNode loadedChild,
            MountRevertInfo mountRevertInfo,
            Queue<PendingDirInfo> pendings,
            List<MountRevertInfo> reverts,
            Dictionary<string, FsNode> indexedFsChildren,
            IXlinkResolver xlinkResolver)
        {
            // A loaded non-xlink in the place of a target xlink is deleted first, and the xlink is
            // then handled as new.
            if (loadedChild != null && !XlinkTreeNode.IsXlinkNode(loadedChild))
            {
                mountRevertInfo.DeletedItemPaths.Add(childPath);
                loadedChild = null;
            }

            Xlink targetXlink = XlinkTreeNode.GetXlink(targetChild);
            Xlink loadedXlink = loadedChild == null ? null : XlinkTreeNode.GetXlink(loadedChild);

            // When XlinkChangedChecker finds the target unchanged, nothing is recorded for this
            // xlink and its tree is not walked.
            if (!XlinkChangedChecker.IsTargetChanged(loadedXlink, targetXlink))
                return;

            ClientXlink targetClientXlink = xlinkResolver.GetClientXlink(
                    targetXlink, mountRevertInfo.Mount.RepSpec);

            RevertXlinkInfo revertXlinkInfo = new RevertXlinkInfo(
                childPath, targetClientXlink, targetChild.ItemFSProtection);

            // A read-only xlink is recorded as new or edited, but its contents are never walked.
            if (!targetClientXlink.Writable)
            {
                if (loadedChild == null)
                    mountRevertInfo.NewReadonlyXlinks.Add(revertXlinkInfo);
                else
                    mountRevertInfo.EditReadonlyXlinks.Add(revertXlinkInfo);

                return;
            }

            RepositoryInfo targetChildRepInfo = xlinkResolver.GetRepositoryInfo(targetClientXlink);

            TreeNode loadedChildXlinkTree = null;

            // The loaded xlink tree is fetched only to compare against. Left null, the child walk
            // treats everything under the xlink as new.
            if (loadedChild != null)
            {
                ClientXlink loadedClientXlink =
                    xlinkResolver.GetClientXlink(
                        loadedXlink, mountRevertInfo.Mount.RepSpec);

                // A read-only loaded xlink is not traversed, so there is no loaded tree to compare.
                loadedChildXlinkTree = loadedClientXlink.Writable ?
                    xlinkResolver.GetXlinkTree(
                        xlinkResolver.GetRepositoryInfo(loadedClientXlink), loadedClientXlink) : null;
            }

            TreeNode targetChildXlinkTree = xlinkResolver.GetXlinkTree(targetChildRepInfo, targetClientXlink);

            // The child mount id combines the xlink GUID with the parent mount id. Its path is
            // childPath converted by WorkspacePath.ClientToCM against wkPath.
            MountPointWithPath mountPointWithPath = new MountPointWithPath(
                MountPointId.BuildForXlink(targetXlink.GUID, mountRevertInfo.Mount.Id),
                targetClientXlink.RepSpec, WorkspacePath.ClientToCM(childPath, wkPath));

            MountRevertInfo childMountRevertInfo = new MountRevertInfo(mountPointWithPath);

            // The record is appended to the shared list and its directory pair is queued, so the
            // same loop fills it later.
            reverts.Add(childMountRevertInfo);

            pendings.Enqueue(
                new PendingDirInfo(
                    childPath, loadedChildXlinkTree, targetChildXlinkTree,
                    childMountRevertInfo));

            if (loadedChild != null)
            {
                mountRevertInfo.EditWritableXlinks.Add(revertXlinkInfo);
                return;
            }

            mountRevertInfo.NewWritableXlinks.Add(revertXlinkInfo);
        }

        static void ProcessStandardChild(
            string childPath,
            TreeNode targetChild,
            TreeNode loadedChild,
            MountRevertInfo mountRevertInfo,
            Queue<PendingDirInfo> pendings,
            Dictionary<string, FsNode> indexedFsChildren)
        {
            // A loaded xlink replaced by a standard item is deleted, and the item is then treated
            // as new.
            if (loadedChild != null && XlinkTreeNode.IsXlinkNode(loadedChild))
            {
                mountRevertInfo.DeletedItemPaths.Add(childPath);
                loadedChild = null;
            }

            // A matched item with the same revision id needs nothing, and for a directory its
            // whole subtree is skipped as well.
            if (loadedChild != null &&
                loadedChild.RevInfo.Id == targetChild.RevInfo.Id)
                return;

            // New items and changed non-directories are copied. A matched directory with a new
            // revision id is not copied itself; it only goes on to the queue so its children get
            // compared.
            if (loadedChild == null ||
                targetChild.RevInfo.Type != EnumRevisionType.enDirectory)
            {
                mountRevertInfo.Copied.Add(
                    BuildRevertItemInfo(
                        mountRevertInfo.Mount.RepSpec, childPath, targetChild));
            }

            if (targetChild.RevInfo.Type != EnumRevisionType.enDirectory)
                return;

            // There is nothing below to compare when both sides have no children.
            if (!targetChild.HasChildren &&
                (loadedChild == null || !loadedChild.HasChildren))
                return;

            pendings.Enqueue(
                new PendingDirInfo(
                    childPath, loadedChild, targetChild, mountRevertInfo));
        }

        /// <summary>
        /// Takes a non-generic IEnumerable, so both a loaded node's children and the leftover
        /// dictionary values can be passed in.
        /// </summary>
        static void AddDeletedChildren(
            string dirPath,
            IEnumerable loadedChildrenToDelete,
            List<string> deletedItemPaths)
        {
            foreach (TreeNode loadedChild in loadedChildrenToDelete)
                deletedItemPaths.Add(
                    Path.Combine(dirPath, loadedChild.Name));
        }

        /// <summary>
        /// Builds an index keyed by item id; Dictionary.Add throws if two loaded children share an
        /// id. A null or childless node gives an empty index, so every target child in a new
        /// directory goes unmatched.
        /// </summary>
        static Dictionary<object, TreeNode> GetIndexedLoadedNodesByItemId(
            TreeNode loadedNode)
        {
            if (loadedNode == null || !loadedNode.HasChildren)
                return new Dictionary<object, TreeNode>(0);

            Dictionary<object, TreeNode> result =
                new Dictionary<object, TreeNode>(loadedNode.ChildrenCount);

            foreach (TreeNode child in loadedNode.Children)
                result.Add(child.ItemId, child);

            return result;
        }

        /// <summary>
        /// Separates the xlink lookups from the walk: converting an xlink relative to its parent
        /// repository, resolving repository info, and loading an xlink's tree.
        /// </summary>
        public interface IXlinkResolver
        {
            ClientXlink GetClientXlink(
                Xlink xlink, RepositorySpec parentRepSpec);

            RepositoryInfo GetRepositoryInfo(ClientXlink clientXlink);

            TreeNode GetXlinkTree(RepositoryInfo repInfo, ClientXlink clientXlink);
        }
    }
}
