/*
 * Turns a list of client diffs between an old and a new node tree into created, deleted, updated
 * and renamed events sent to an IMarkFilesAsDirtyOperations sink. Update first groups the diffs by
 * mount point, keeping the order in which each mount is first seen. It then walks the mounts in
 * that order and builds an item-id index of each mount's subtree. Xlinks found in that index are
 * recorded so a later xlink mount can find its own subtree. Deleted and moved directories are
 * expanded over their old-tree children, so every descendant gets its own event before its parent.
 * Each path is made workspace-relative before it reaches the sink, and Flush runs once at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.Client.Commands;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable
{
    public static class MarkFilesAsDirty
    {
        /// <summary>
        /// Sink for the change events; every path it receives has already been converted by
        /// GetLocalRelativePath. Update calls Flush once, after the last mark call.
        /// </summary>
        public interface IMarkFilesAsDirtyOperations
        {
            void MarkAsCreatedPath(string relativePath, bool isDir);
            void MarkAsDeletedPath(string relativePath, bool isDir);
            void MarkAsUpdatedPath(string relativePath, bool isDir);
            void MarkAsRenamedPath(string oldPath, string newPath, bool isDir);
            void Flush();
        }

        /// <summary>
        /// Precondition: a non-root mount must come after the mount that contains its xlink in the
        /// grouped order. The xlink's subtree is registered only while that parent mount is
        /// processed, so otherwise the lookup below throws KeyNotFoundException.
        /// </summary>
        internal static void Update(
            Node oldTree,
            Node newTree,
            List<ClientDiff> differences,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            // Filled together by ClassifyDiffsByMountPoint, so every mount in the list has an
            // entry in the dictionary.
            List<MountPointWithPath> mounts = new List<MountPointWithPath>();
            Dictionary<MountPointId, List<Difference>> diffsIndexedByMount =
                new Dictionary<MountPointId, List<Difference>>();

            ClassifyDiffsByMountPoint(differences, mounts, diffsIndexedByMount);

            // Maps the mount id of each xlink seen so far to that xlink's node in the old tree; it
            // supplies the subtree for later non-root mounts.
            Dictionary<MountPointId, Node> xlinksItemId =
                new Dictionary<MountPointId, Node>();

            foreach (MountPointWithPath mount in mounts)
            {
                // The root mount indexes the whole old tree, while an xlink mount indexes only the
                // node registered for it by an earlier iteration.
                Node mountTree = mount.IsRoot
                    ? oldTree
                    : xlinksItemId[mount.Id];

                MountNodesIndexedByItemId.Index indexById =
                    MountNodesIndexedByItemId.Build(mountTree);

                foreach (KeyValuePair<Guid, Node> xlink in indexById.Xlinks)
                {
                    // The key combines the xlink GUID with the id of the mount that contains it,
                    // so the same xlink under two mounts gives two keys. Add throws if the same
                    // key is built twice.
                    xlinksItemId.Add(
                        MountPointId.BuildForXlink(xlink.Key, mount.Id),
                        xlink.Value);
                }

                // Always present, because each mount in the list was added together with its diff
                // list.
                List<Difference> diffs = diffsIndexedByMount[mount.Id];
                List<Difference> deletedDiffs = GetDeletedDiffs(diffs);
                List<Difference> changedDiffs = GetChangedDiffs(diffs);

                foreach (Difference difference in diffs)
                {
                    switch(difference.Status)
                    {
                        case Difference.DiffNodeStatus.ADDED:
                            // An added item exists only in the new tree, so it is found by path
                            // there; the item-id index covers only the old tree.
                            Node newNodeToAdd = FindNode(newTree, difference.Path);

                            MarkAsCreatedPath(
                                difference.Path,
                                newNodeToAdd,
                                markFilesAsDirtyOperations);
                            break;

                        case Difference.DiffNodeStatus.DELETED:
                            if (difference.IsDirectory)
                            {
                                // A changed xlink is indexed by its GUID in Xlinks, any other
                                // directory by its long item id in Items, so ItemId is cast to
                                // whichever key type that index uses.
                                Node nodeToUpdate =
                                    (difference is DiffXlinkChanged) ?
                                        indexById.Xlinks[(Guid)difference.ItemId] :
                                        indexById.Items[(long)difference.ItemId];

                                UpdateDeletedDirectory(
                                    nodeToUpdate,
                                    difference.Path,
                                    markFilesAsDirtyOperations);
                                break;
                            }

                            // Reached only for non-directories, since the directory case breaks
                            // above, so the flag passed here is false.
                            MarkAsDeletedPath(
                                difference.Path,
                                difference.IsDirectory,
                                markFilesAsDirtyOperations);
                            break;

                        case Difference.DiffNodeStatus.Moved:
                            DiffMoved diffMoved = (DiffMoved)difference;

                            // Moved items are looked up by item id in the old tree; a moved
                            // xlink is not in Items, so it is looked for in the Xlinks index by
                            // the item id of its revision.
                            long movedItemId = (long)difference.ItemId;
                            // If the id is in neither Items nor the Xlinks revision ids, First
                            // throws InvalidOperationException.
                            Node nodeMoved = indexById.Items.TryGetValue(movedItemId, out Node movedItem) ?
                                movedItem :
                                indexById.Xlinks.Values.First(
                                    x => x.ControlledInfo.RevInfo.ItemId == movedItemId);

                            // A moved directory becomes one rename per descendant plus one for
                            // itself, instead of a single rename.
                            if (difference.IsDirectory)
                            {
                                UpdateMovedDirectory(
                                    deletedDiffs,
                                    changedDiffs,
                                    nodeMoved,
                                    diffMoved.SrcPath,
                                    diffMoved.DstPath,
                                    markFilesAsDirtyOperations);
                                break;
                            }

                            MarkAsRenamedPath(
                                diffMoved.SrcPath,
                                diffMoved.DstPath,
                                nodeMoved,
                                markFilesAsDirtyOperations);
                            break;

                        case Difference.DiffNodeStatus.CHANGED:
                            // Like ADDED, the node is looked up by path in the new tree, so the
                            // reported directory flag reflects its current kind.
                            Node newNodeToUpdate = FindNode(newTree, difference.Path);

                            MarkAsUpdatedPath(
                                difference.Path,
                                newNodeToUpdate,
                                markFilesAsDirtyOperations);
                            break;
                    }
                }
            }

            // Reached only if no exception escaped the loop; a thrown lookup skips the flush.
            markFilesAsDirtyOperations.Flush();
        }

        /// <summary>
        /// Reads the directory flag from the node, so the caller must pass a node found in the
        /// tree.
        /// </summary>
        internal static void MarkAsCreatedPath(
            string cmPath,
            Node node,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            string localPath = GetLocalRelativePath(cmPath);

            markFilesAsDirtyOperations.MarkAsCreatedPath(
                localPath,
                node.IsDirectory());
        }

        /// <summary>
        /// Takes the flag as a bool rather than a node, because callers report paths that no longer
        /// exist in the new tree.
        /// </summary>
        internal static void MarkAsDeletedPath(
            string cmPath,
            bool isDirectory,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            string localPath = GetLocalRelativePath(cmPath);

            markFilesAsDirtyOperations.MarkAsDeletedPath(localPath, isDirectory);
        }

        static void MarkAsUpdatedPath(
            string cmPath,
            Node node,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            string localPath = GetLocalRelativePath(cmPath);

            markFilesAsDirtyOperations.MarkAsUpdatedPath(
                localPath,
                node.IsDirectory());
        }

        internal static void MarkAsRenamedPath(
            string cmOldPath,
            string cmNewPath,
            Node node,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            string oldPath = GetLocalRelativePath(cmOldPath);
            string newPath = GetLocalRelativePath(cmNewPath);

            markFilesAsDirtyOperations.MarkAsRenamedPath(
                oldPath,
                newPath,
                node.IsDirectory());
        }

        /// <summary>
        /// Works depth-first over the old-tree node: files first, then subdirectories recursively,
        /// then the directory itself. Uncontrolled children are neither reported nor descended
        /// into. For example, deleting src holding a.txt and a directory lib with b.txt reports
        /// a.txt, b.txt, lib and then src, in the order that GetChildrenCopy returns the children.
        /// </summary>
        static void UpdateDeletedDirectory(
            Node node,
            string cmPath,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            List<Node> children = node.GetChildrenCopy();

            // A childless directory, whether the list is null or empty, yields only its own delete
            // event.
            if (children == null || children.Count == 0)
            {
                MarkAsDeletedPath(
                    cmPath,
                    true,
                    markFilesAsDirtyOperations);
                return;
            }

            foreach (Node child in children)
            {
                if (!child.IsControlled())
                    continue;

                if (!child.IsDirectory())
                {
                    MarkAsDeletedPath(
                        Path.Combine(cmPath, child.Name),
                        false,
                        markFilesAsDirtyOperations);
                    continue;
                }

                UpdateDeletedDirectory(
                    child,
                    Path.Combine(cmPath, child.Name),
                    markFilesAsDirtyOperations);
            }

            // The directory is reported after all its contents, so the sink sees children before
            // the parent.
            MarkAsDeletedPath(
                cmPath,
                true,
                markFilesAsDirtyOperations);
        }

        /// <summary>
        /// Mirrors UpdateDeletedDirectory with renames: each controlled descendant is renamed from
        /// its source path to its destination path, and the directory's own rename comes last.
        /// Uncontrolled children go to UpdatePrivateUnderMoved instead. Example: moving /a to /b
        /// with a controlled file x reports /a/x to /b/x, then /a to /b.
        /// </summary>
        static void UpdateMovedDirectory(
            List<Difference> deletedDiffs,
            List<Difference> changedDiffs,
            Node node,
            string srcCmPath,
            string dstCmPath,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            List<Node> children = node.GetChildrenCopy();

            if (children == null || children.Count == 0)
            {
                MarkAsRenamedPath(srcCmPath, dstCmPath,
                    node,
                    markFilesAsDirtyOperations);
                return;
            }

            foreach (Node child in children)
            {
                if (!child.IsControlled())
                {
                    UpdatePrivateUnderMoved(srcCmPath, dstCmPath, child,
                        markFilesAsDirtyOperations);
                    continue;
                }

                // Child paths are built with "/" to stay in repository form; GetLocalRelativePath
                // converts them later.
                string childSrcCmPath = srcCmPath + "/" + child.Name;

                string childDstCmPath = dstCmPath + "/" + child.Name;

                if (!child.IsDirectory())
                {
                    MarkAsRenamedPath(
                        childSrcCmPath, childDstCmPath, child,
                        markFilesAsDirtyOperations);
                    continue;
                }

                UpdateMovedDirectory(
                    deletedDiffs,
                    changedDiffs,
                    child,
                    childSrcCmPath,
                    childDstCmPath,
                    markFilesAsDirtyOperations);
            }

            MarkAsRenamedPath(
                srcCmPath, dstCmPath, node,
                markFilesAsDirtyOperations);
        }

        /// <summary>
        /// Directories get their name appended here before recursing. Files receive the parent
        /// paths, because UpdatePrivateFileUnderMoved appends the name itself. Either way the name
        /// is added exactly once.
        /// </summary>
        static void UpdatePrivateUnderMoved(
            string srcCmPath,
            string dstCmPath,
            Node node,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            if (node.IsDirectory())
            {
                UpdatePrivateDirectoryUnderMoved(
                    srcCmPath + "/" + node.Name,
                    dstCmPath + "/" + node.Name,
                    node,
                    markFilesAsDirtyOperations);
                return;
            }

            UpdatePrivateFileUnderMoved(
                srcCmPath,
                dstCmPath,
                node,
                markFilesAsDirtyOperations);
        }

        /// <summary>
        /// Private files inside are renamed to the destination, but private directories are not
        /// renamed. Each private directory is marked deleted at its source path after its contents.
        /// A null child list and an empty one end the same way, with a single delete of srcCmPath.
        /// </summary>
        static void UpdatePrivateDirectoryUnderMoved(
            string srcCmPath,
            string dstCmPath,
            Node node,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            List<Node> children = node.GetChildrenCopy();

            if (children == null)
            {
                MarkAsDeletedPath(
                    srcCmPath,
                    true,
                    markFilesAsDirtyOperations);
                return;
            }

            foreach (Node child in children)
            {
                if (!child.IsDirectory())
                {
                    UpdatePrivateFileUnderMoved(
                        srcCmPath,
                        dstCmPath,
                        child,
                        markFilesAsDirtyOperations);
                    continue;
                }

                UpdatePrivateDirectoryUnderMoved(
                    srcCmPath + "/" + child.Name,
                    dstCmPath + "/" + child.Name,
                    child,
                    markFilesAsDirtyOperations);
            }

            MarkAsDeletedPath(
                srcCmPath,
                true,
                markFilesAsDirtyOperations);
        }

        /// <summary>
        /// Appends the file name to both parent paths and reports a rename for the file.
        /// </summary>
        static void UpdatePrivateFileUnderMoved(
            string srcCmPath,
            string dstCmPath,
            Node node,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            MarkAsRenamedPath(
                Path.Combine(srcCmPath, node.Name),
                Path.Combine(dstCmPath, node.Name),
                node,
                markFilesAsDirtyOperations);
        }

        /// <summary>
        /// Each mount is added to the list once, on its first diff. Diffs keep their input order
        /// within each mount.
        /// </summary>
        static void ClassifyDiffsByMountPoint(
            List<ClientDiff> differences,
            List<MountPointWithPath> mounts,
            Dictionary<MountPointId, List<Difference>> diffsIndexedByMount)
        {
            foreach (ClientDiff diff in differences)
            {
                List<Difference> diffsOfMount;

                if (!diffsIndexedByMount.TryGetValue(diff.Mount.Id, out diffsOfMount))
                {
                    mounts.Add(diff.Mount);

                    diffsOfMount = new List<Difference>();

                    diffsIndexedByMount.Add(diff.Mount.Id, diffsOfMount);
                }

                diffsOfMount.Add(diff.Diff);
            }
        }

        /// <summary>
        /// Keeps only DELETED diffs, in their original order; an empty input gives an empty list.
        /// </summary>
        static List<Difference> GetDeletedDiffs(List<Difference> differences)
        {
            List<Difference> result = new List<Difference>();
            foreach (Difference diff in differences)
            {
                if (diff.Status != Difference.DiffNodeStatus.DELETED)
                    continue;

                result.Add(diff);
            }

            return result;
        }

        /// <summary>
        /// Keeps only CHANGED diffs, in their original order.
        /// </summary>
        static List<Difference> GetChangedDiffs(List<Difference> differences)
        {
            List<Difference> result = new List<Difference>();
            foreach (Difference diff in differences)
            {
                if (diff.Status != Difference.DiffNodeStatus.CHANGED)
                    continue;

                result.Add(diff);
            }

            return result;
        }

        /// <summary>
        /// Converts the repository path before walking, so the walk uses the same separator form as
        /// the tree node names. The node is searched from whichever root is passed.
        /// </summary>
        static Node FindNode(Node oldTree, string path)
        {
            path = ConvertToWindowsPath.FromCmPath(path);
            return WalkTree.Find(oldTree, path);
        }

        /// <summary>
        /// Strips one leading separator so the result is relative to the workspace root. For
        /// example, on Windows a converted "\src\a.txt" becomes "src\a.txt". An empty path is
        /// returned unchanged.
        /// </summary>
        static string GetLocalRelativePath(string path)
        {
            path = ConvertToWindowsPath.FromCmPath(path);

            if (path.StartsWith(Path.DirectorySeparatorChar.ToString()))
                return path.Substring(1);

            return path;
        }
    }
}
